namespace BaseLibrary
{
    public class staticsForBaseLib
    {
        /// <summary>
        /// The same flag as BaseLib.shutDownInitiated
        /// </summary>
        public static bool shutDownInitiated
        {
            // Forwards to BaseLib, so both names read and write one value.
            get { return BaseLib.shutDownInitiated; }
            set { BaseLib.shutDownInitiated = value; }
        }

        /// <summary>
        /// Set to make long-running discovery loops and scans give up early
        /// </summary>
        public static volatile bool stopDiagnosticsAndScans;

        /// <summary>
        /// Set with stopDiagnosticsAndScans to make threads waiting for packets give up
        /// </summary>
        public static volatile bool stopWaitingForPackets;
    }

    /// <summary>
    /// Flags octet of a BTA data packet: which profiler counters follow
    /// </summary>
    [System.Flags]
    public enum BTA_PID_DataPacket_Profilers
    {
        /// <summary>
        /// Combined as flags: 0x03 means both the rxData and txData counters follow.
        /// </summary>
        rxData = 0x01,
        txData = 0x02
    }
}
