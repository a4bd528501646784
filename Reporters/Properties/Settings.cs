using System.Configuration;

namespace Reporters.Properties
{
    /// <summary>
    /// Reporters' settings
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the one shared instance, so reads and writes of settings from several
        /// threads go through it one at a time.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// The host that Reports.SendDebugString sends its debug datagrams to (port 502): this machine, so that nothing is sent off it
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("127.0.0.1")]
        public string debugHost
        {
            get { return (string)this["debugHost"]; }
        }
    }
}
