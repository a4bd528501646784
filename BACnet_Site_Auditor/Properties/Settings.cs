using System.Configuration;
using System.Drawing;

namespace BACnet_Site_Auditor.Properties
{
    /// <summary>
    /// The program's user settings, kept in the user's user.config across restarts
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that property reads and writes are serialised across
        /// threads.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Where the main form was; 0, 0 (empty) until it is first saved: the form then opens where Windows puts it
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0, 0")]
        public Point MainFormLocation
        {
            // The string key must match the property name, because the base class looks settings
            // up by that name.
            get { return (Point)this["MainFormLocation"]; }
            set { this["MainFormLocation"] = value; }
        }

        /// <summary>
        /// The main form's size; 0, 0 (empty) until it is first saved: the form then keeps its designed size
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0, 0")]
        public Size MainFormSize
        {
            get { return (Size)this["MainFormSize"]; }
            set { this["MainFormSize"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool autoloadDevices
        {
            get { return (bool)this["autoloadDevices"]; }
            set { this["autoloadDevices"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool autostartMeasurements
        {
            get { return (bool)this["autostartMeasurements"]; }
            set { this["autostartMeasurements"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string saveDatasetDir
        {
            get { return (string)this["saveDatasetDir"]; }
            set { this["saveDatasetDir"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string saveDatasetFile
        {
            get { return (string)this["saveDatasetFile"]; }
            set { this["saveDatasetFile"] = value; }
        }

        /// <summary>
        /// The BBMD and the device that the Simulate I-Am button pretends the I-Am came from: loopback, so that nothing is sent off this machine
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("127.10.10.10:47810")]
        public string simulatedIAmBBMD
        {
            // Application-scoped, so it has no setter: the value comes from the application config
            // or this default, and Save never writes it to user.config.
            get { return (string)this["simulatedIAmBBMD"]; }
        }

        /// <summary>
        /// Same port as the BBMD entry; only the host differs, so the two simulated sources stay
        /// distinct.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("127.10.10.11:47810")]
        public string simulatedIAmDevice
        {
            get { return (string)this["simulatedIAmDevice"]; }
        }

        /// <summary>
        /// The host the Trace Route button traces the route to: this machine (the code named an outside host)
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("127.0.0.1")]
        public string traceRouteHost
        {
            get { return (string)this["traceRouteHost"]; }
        }
    }
}
