using System.Configuration;

namespace DiagnosticSupport.Properties
{
    /// <summary>
    /// The diagnostic framework's user settings, kept in the user's user.config across restarts
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the one shared instance, so reads and writes from several threads are
        /// serialized.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// "All", or the description of the one OBJECT_TYPE the diagnostics should test (see CandidateBuilder)
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("All")]
        public string focusObjectType
        {
            get { return (string)this["focusObjectType"]; }
            set { this["focusObjectType"] = value; }
        }

        /// <summary>
        /// "All", or the description of the one PROPERTY_ID the diagnostics should test
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("All")]
        public string focusProperty
        {
            get { return (string)this["focusProperty"]; }
            set { this["focusProperty"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool showOnlyRouterTests
        {
            get { return (bool)this["showOnlyRouterTests"]; }
            set { this["showOnlyRouterTests"] = value; }
        }

        /// <summary>
        /// Read as a bool from the string default "False". User-scoped, so each user keeps their
        /// own value.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool stresstests
        {
            get { return (bool)this["stresstests"]; }
            set { this["stresstests"] = value; }
        }
    }
}
