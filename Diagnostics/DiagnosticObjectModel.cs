using BACnetLibrary;
using Reporters;
using static BACnetLibrary.BACnetEnums;

namespace Diagnostics
{
    /// <summary>
    /// The forms of Log, and MarkDiagnosticSkippingTest that the object-model diagnostics call
    /// </summary>
    public partial class Diagnostic
    {
        /// <summary>
        /// For Log(message, verboseLogOnly): the line goes to the log file, not to the display
        /// </summary>
        public const bool verboseLogOnly = false;

        /// <summary>
        /// Log with the time of day in front of the message when useTimeStamp is set
        /// </summary>
        public static void Log(string message, bool useTimeStamp, bool logDisplay = true)
        {
            // The stamp is "HH:mm:ss.fff " with a trailing space, e.g. "09:05:03.007 Reading", so
            // the text keeps apart from the time.
            Log(useTimeStamp ? System.DateTime.Now.ToString("HH:mm:ss.fff ") + message : message, logDisplay);
        }

        public void MarkDiagnosticSkippingTest(string format, params object[] args)
        {
            // Formats with string.Format, so the placeholders must match args or FormatException
            // is thrown.
            MarkDiagnosticSkippingTest(string.Format(format, args));
        }
    }
}
