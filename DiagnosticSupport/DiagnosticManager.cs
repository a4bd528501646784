/*
 * Runs a list of diagnostics carried in a DiagnosticControl, either once, endlessly, or
 * repeatedly. Before each diagnostic the step log is reset, and after it the shared stop flag is
 * polled. All three runners take an object parameter so they can serve as thread start routines,
 * and they throw if handed anything that is not a DiagnosticControl. Each runner clears the stop
 * flag on entry; on exit it clears the recent checkpoint and then calls the optional completion
 * callback on the same thread. Only the single pass keeps run and pass counts.
 */
using BaseLibrary;
using BACnetLibrary;
using GUILibrary;
using Diagnostics;

namespace DiagnosticSupport
{
    public class DiagnosticManager
    {

     

        /// <summary>
        /// Backed by a flag in staticsForBaseLib, so setting it from any thread stops the current
        /// runner once the diagnostic in progress returns.
        /// </summary>
        public static bool stopDiagnostics { get => staticsForBaseLib.stopDiagnosticsAndScans; set => staticsForBaseLib.stopDiagnosticsAndScans = value; }
        public static bool diagnosticRunning { get => staticsForBACnetLibrary.diagnosticRunning; set => staticsForBACnetLibrary.diagnosticRunning = value; }
        public static int testsRun;
        public static int testsPassed;
        /// <summary>
        /// Read-only in effect: the setter discards the value.
        /// </summary>
        public static bool diagnosticsRunning { get => staticsForBACnetLibrary.diagnosticsRunning; private set {; } }

        public static void RunDiagnostics(object parameter)
        {
            DiagnosticControl dc = parameter as DiagnosticControl;
            if (dc == null) throw new BaseLibrary.ProgrammingException("m0906");
            testsRun = 0;
            testsPassed = 0;
            stopDiagnostics = false;

            foreach (Diagnostics.Diagnostic d in dc.diagnosticList)
            {
                Diagnostics.Diagnostic.LogStepReset();

                d.RunDiagnostic();
                // Optional diagnostics are not counted as run, but a successful optional one still
                // adds to testsPassed.
                if (!d.diagnosticMarkedOptional) testsRun++;
                if (d.diagnosticMarkedSuccessful) testsPassed++;
                if (stopDiagnostics)
                {
                    break;
                }
            }
            Reporters.Reports.recentCheckpoint = null;
            // The callback runs on this worker thread, not on the UI thread.
            if (dc.onCompletion != null) dc.onCompletion();
        }

        public static void RunDiagnosticsContinuously(object odc)
        {
            DiagnosticControl dc = odc as DiagnosticControl;
            if (dc == null) throw new BaseLibrary.ProgrammingException("m0164");
            stopDiagnostics = false;

            bool stopped = false;
            // Only a stop request ends this loop; with an empty diagnostic list it spins without
            // ever checking the flag.
            while (!stopped)
            {
                foreach (Diagnostics.Diagnostic d in dc.diagnosticList)
                {
                    Diagnostics.Diagnostic.LogStepReset();

                    d.RunDiagnostic();
                    if (stopDiagnostics)
                    {
                        stopped = true;
                        break;
                    }
                }
            }
            Reporters.Reports.recentCheckpoint = null;
            if (dc.onCompletion != null) dc.onCompletion();
        }

        public static void RunDiagnostics100times(object odc)
        {
            DiagnosticControl dc = odc as DiagnosticControl;
            if (dc == null) throw new BaseLibrary.ProgrammingException("m0907");
            stopDiagnostics = false;
            int count = 100;
            bool stopped = false;
            do
            {
                foreach (Diagnostics.Diagnostic d in dc.diagnosticList)
                {
                    Diagnostics.Diagnostic.LogStepReset();

                    d.RunDiagnostic();
                    if (stopDiagnostics)
                    {
                        stopped = true;
                        break;
                    }
                }
            } while (!stopped && count-- > 0);
            Reporters.Reports.recentCheckpoint = null;
            if (dc.onCompletion != null) dc.onCompletion();
        }

    }
}
