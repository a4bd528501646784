using System.Collections.Specialized;
using System.Configuration;

namespace GUILibrary.Properties
{
    /// <summary>
    /// GUILibrary's user settings, kept in the user's user.config across restarts
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// There is one shared instance, and Synchronized makes access to it thread-safe.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// The folder of the last file chosen in a file dialog (FileOperations)
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string lastDirectoryUsed
        {
            // It is an empty string until a folder has been saved.
            get { return (string)this["lastDirectoryUsed"]; }
            set { this["lastDirectoryUsed"] = value; }
        }

        /// <summary>
        /// ListViewNonFlicker column widths and order, one entry per list view Name
        /// </summary>
        [UserScopedSetting]
        public StringCollection listViewColumns
        {
            // This setting has no default value, so it is null until the first SaveSettings, and
            // both readers check for null.
            get { return (StringCollection)this["listViewColumns"]; }
            set { this["listViewColumns"] = value; }
        }
    }
}
