// staticsForBACnetLibrary: the program-wide flags the diagnostic framework reads and sets (a diagnostic is running, writes are
// enabled, the "running" label to show, the last regression result, the remaining delay shown to the user), plus
// Wrapper<T> (a reference box for results that a dialog or thread fills in) and UniqueUIntManager.
using System.Threading;
using System.Windows.Forms;
using BaseLibrary;

namespace BACnetLibrary
{
    public enum RegressionResult
    {
        NOTRUN,
        TESTPASS,
        TESTFAIL,
        FAILEXCEPT,
    }

    public static class staticsForBACnetLibrary
    {
        /// <summary>
        /// A single diagnostic is executing
        /// </summary>
        public static volatile bool diagnosticRunning;

        /// <summary>
        /// A list of diagnostics is executing
        /// </summary>
        public static volatile bool diagnosticsRunning;

        /// <summary>
        /// "Enable Write Diagnostics" in Settings: diagnostics that write to the IUT run only when this is set
        /// </summary>
        public static bool writeEnabled;

        /// <summary>
        /// The label shown while a diagnostic runs (may be null)
        /// </summary>
        public static Label labelRunningShadow;

        /// <summary>
        /// The outcome of a regression run: set to TESTFAIL / FAILEXCEPT by any failing diagnostic
        /// </summary>
        public static RegressionResult regressionResult = RegressionResult.NOTRUN;

        /// <summary>
        /// The same flag as BaseLib.shutDownInitiated
        /// </summary>
        public static bool shutDownInitiated
        {
            get { return BaseLib.shutDownInitiated; }
        }

        static long remainingDelayMs;

        /// <summary>
        /// Milliseconds left in the current cancellable delay (Diagnostic.Delay), for display
        /// </summary>
        public static long remainingDelay
        {
            get { return Interlocked.Read(ref remainingDelayMs); }
        }

        public static void RemainingDelay_Set(uint milliseconds)
        {
            Interlocked.Exchange(ref remainingDelayMs, milliseconds);
        }

        public static void RemainingDelay_Decrement(uint milliseconds)
        {
            if (Interlocked.Add(ref remainingDelayMs, -milliseconds) < 0)
            {
                Interlocked.Exchange(ref remainingDelayMs, 0);
            }
        }
    }

    /// <summary>
    /// A box for a value that somebody else (a dialog, another thread) fills in
    /// </summary>
    public class Wrapper<T>
    {
        public T Wrapped;

        public Wrapper(T value)
        {
            Wrapped = value;
        }
    }

    /// <summary>
    /// Hands out numbers that are unique for the life of the program (e.g. COV subscriber process identifiers)
    /// </summary>
    public class UniqueUIntManager
    {
        int last;

        public uint GetUniqueUInt()
        {
            return (uint)Interlocked.Increment(ref last);
        }
    }
}
