using System.Configuration;

namespace Properties
{
    /// <summary>
    /// BaseLibrary's application settings, beside the generated user settings in Settings.Designer.cs
    /// </summary>
    internal sealed partial class Settings
    {
        /// <summary>
        /// Where BACnetTrafficAnalyzer.SendBTAPacket sends its packets (port 41797) when no BTA channel is set: this machine,
        /// so that nothing is sent off it
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("127.0.0.1")]
        public string btaAddress
        {
            // Application-scoped, so there is no setter. The value is read from the application's
            // config file, or falls back to the default above.
            get { return (string)this["btaAddress"]; }
        }
    }
}
