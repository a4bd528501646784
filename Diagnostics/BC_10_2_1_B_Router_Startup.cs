/*
 * Manual test that a router announces itself on the far side after it restarts. It needs a BTT
 * Transponder device, the routing-table sanity diagnostic it depends on, and a far-side BTT found
 * through the RouterDiagnostic helpers. It then asks the operator to restart the router within a
 * two-minute dialog. After the dialog closes with OK, it waits four seconds and asks the BTT
 * whether an I-Am-Router-To-Network was seen in the last six seconds. A missing precondition ends
 * the run with a skip or a failure.
 */
using BACnetLibrary;
using DiagnosticPrivate;
using DiagnosticSupport;
using GUILibrary;
using Reporters;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Diagnostics
{
    public class BC_10_2_1_B_Router_Startup : RouterDiagnostic
    {
        private string helpString = "http://docs.example/wiki/index.php?title=BC 10.2.1";
        /// <summary>
        /// Labels the diagnostic and sets its flags. These assignments run after the base
        /// constructor, so they replace whatever it set for the same fields, while
        /// requiresIUTbeRouter stays true from RouterDiagnostic.
        /// </summary>
        public BC_10_2_1_B_Router_Startup(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "10.2.1-B", "Check Router sends I-Am-Router-To-Network to the far-side on startup (Requires BTT Transponder)", helpString);

            requiresDeviceObject = false;
            isTransponderTest = true;
            isManualDiagnostic = true;
            requiresRestart = true;
        }

        /// <summary>
        /// Returns true, excluding the diagnostic, whenever developer mode is off.
        /// </summary>
        public override bool ExcludeThisDiagnostic()
        {
            return !Reports.developerMode;
        }
        protected override void Execute()
        {
            Reports.MessageTodo("m1312 - Add the ability to restart automatically if the device supports cold/warmstart", new DateTime(2015, 8, 1));

            // Checks only that a BTT Transponder exists somewhere, searching by model name with
            // the default network number 0. FindUsefulBTT does the far-side search later.
            BACnetDevice fNode = FindDevice("BTT Transponder");
            if (fNode == null)
            {
                MarkDiagnosticSkippingTest("tpde00900 - Could not find a BTT Transponder anywhere. Set one up to complete this test.");
                return;
            }

            // Dependency - need a clean Routing Table - BITS-310, as as-received table may be corrupton
            if (DependencyCheckFails("tpde00789", typeof(BITS_00310_Sanity_check_Routing_Tables)))
                return;

            // ---- Check start of Test
            List<BACnetDevice> originalFoundDevices = new List<BACnetDevice>();
            bool responseOK = true;
            Reports.MessageTodo("m2491 - reimplement");

            if (!responseOK)
            {
                return;
            }

            // ---- Check the Routing Table has far-side entries
            if (originalFoundDevices.Count == 0)
            {
                MarkDiagnosticFailed("tpde00735 - Routing Table is empty (as no far-side entries)");
                return;
            }

            // FindUsefulBTT records a skip or a failure for most of its null returns. A routing
            // table that reads back empty returns null without one.
            BTTforDiagnostics btt = FindUsefulBTT();
            if (btt == null)
            {
                return;
            }

            // pause init test, wait for restart
            Reports.MessageTodo("m1241 - Add the ability to restart automatically if the device supports cold/warmstart", new DateTime(2015, 8, 1));
            // wrapper to return the response
            Wrapper<ExchangeType> wrappedResponse = new Wrapper<ExchangeType>(null);
            // The queue is disposed when the block ends, after the dialog has closed. The dialog
            // is given the queue, a limit of 2 × 60 × 1000 = 120000 ms and I-Am-Router-To-Network
            // as the message type.
            using (PacketQueue pktQueue = new PacketQueue(device.bacnetManager, ToString(), null, (BACnetDevice)device, null, false))
            {
                Diagnostic.Log("Starting 2 minute manual restart timer", true);
                FormDialogWait formDialogWait = new FormDialogWait(pktQueue, "Restart the Router " + device.ToString(), 2 * 60 * 1000, wrappedResponse, null,
                    BACnetLibrary.MessageTypeNet.NETWORK_MESSAGE_TYPE.I_AM_ROUTER_TO_NETWORK);
                DialogResult dialogResult = formDialogWait.ShowDialog();
                // Any result other than OK ends the test: Cancel counts as a skip, every other
                // result as a failure.
                if (dialogResult != DialogResult.OK)
                {
                    if (dialogResult == DialogResult.Cancel)
                        MarkDiagnosticSkippingTest("User canceled test");
                    else
                        MarkDiagnosticFailed("tpde00881 - Diagnostic Failed");

                    return;
                }
            }

            Reports.MessageTodo("m1306 - Have I figured out how to establish the MACs and NNs", new DateTime(2015, 4, 1));
            Reports.MessageTodo("m1307 - The new Port Object should be able to provide all the above", new DateTime(2015, 6, 1));
            // The pause falls inside the window checked next. That window runs from six seconds
            // before now up to now, so it covers the four-second pause plus about two seconds
            // before it.
            Diagnostic.Sleep(4000);  // give the system a breather
            if (!btt.ConfirmBTTsaw(DateTime.UtcNow.Subtract(new TimeSpan(0, 0, 6)), DateTime.UtcNow, BACnetLibrary.MessageTypeNet.NETWORK_MESSAGE_TYPE.I_AM_ROUTER_TO_NETWORK))
            {
                MarkDiagnosticFailed("tpde00737 - Did not see I-Am-Router-To-Network on the far-side network");
                return;
            }
            MarkDiagnosticSuccess("Far-side I-Am-Router-To-Network received OK");
        }
    }
}
