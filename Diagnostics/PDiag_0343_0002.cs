/*
 * Unfinished diagnostic: it clears the incoming packet queue and then reports itself as still to
 * be implemented, without sending anything to the device. It supplies its own help link and
 * display text through overrides instead of ConfigureDiagnosticLabels.
 */
using System;
using Reporters;
using BACnetLibrary;
using GUILibrary;
using System.Diagnostics;

namespace Diagnostics
{
    /// <summary>
    /// Placeholder for a diagnostic checking that a malformed network packet elicits no response; not yet implemented.
    /// </summary>

    public class PDiag_0343_0002 : Diagnostic
    {
        string diagnosticNumber = "PDiag_0343_0002";
        string diagnosticDescription = "Malformed (stunted) Network Packet should not elicit a response";

        public PDiag_0343_0002(CommChannelBACnet bnm, myTreeNode device) : base(bnm, device) { }


        /// <summary>
        /// Opens the help page with Process.Start; any failure to launch it is caught and reported
        /// under a fixed code so that it does not propagate.
        /// </summary>
        public override void RunDiagnosticHelp()
        {
            try
            {
                Process.Start(@"http://www.protocol-diagnostics.example/wiki/index.php?title=PDiag_0343_0002");
            }
            catch
            {
                Reports.MessageTodoBecauseSomeoneInTheFieldGotHere("m0770");
            }
        }

        /// <summary>
        /// Produces, for example, "PDiag_0343_0002 - Malformed (stunted) Network Packet should not
        /// elicit a response".
        /// </summary>
        public override string ToString()
        {
            return (diagnosticNumber + " - " + diagnosticDescription);
        }

        protected override void Execute()
        {
            // A TimeoutException is swallowed without marking any result; any other exception is
            // reported as a panic prefixed with the diagnostic number.
            try
            {
                ClearIncomingPacketQueue();

                MarkDiagnosticEKHmustTodo("tpde00439 - Still have to implement this diagnostic");
            }
            catch (System.TimeoutException)
            {
            }
            catch (Exception exception)
            {
                Reports.MessagePanic(diagnosticNumber + " - Diagnostic Exception " + exception.ToString());
            }
        }



    }
}
