using BACnetLibrary;
using GUILibrary;
using Reporters;
using System;
using System.Windows.Forms;
using static BACnetLibrary.BACnetDatatypeCharacterString;

namespace Diagnostics
{
    /// <summary>
    /// Manual diagnostic. It restarts the router, either with a warm-start Reinitialize-Device or
    /// by hand, and then expects an I-Am-Router-To-Network broadcast on the local network.
    /// </summary>
    public class BC_10_2_1_Router_Startup : RouterDiagnostic
    {
        public BC_10_2_1_Router_Startup(TreeNodeBACnetNode deviceTreeNode) : base(deviceTreeNode)
        {
             ConfigureDiagnosticLabels("BC 135.1", "10.2.1", "Check Router sends I-Am-Router-To-Network on startup to near-side network");

            requiresDeviceObject = false;
            approximateDurationSeconds = 130;
            isManualDiagnostic = true;
            requiresRestart = true;
        }

        protected override void Execute()
        {
            ExchangeType response = null;

            // Only a near-side router's local broadcast reaches this host, so any other route
            // marks the diagnostic ignored rather than failed.
            if (!device.bacnetRoute.IsNearSideRouter()) 
            {
                MarkDiagnosticIgnore("tpde00783 - Cannot complete this diagnostic because the router is not directly connected. Local broadcasts cannot be detected.");
                return;
            }

            // Dependency - need a clean Routing Table - BITS-310, as as-received table may be corrupton
            if (DependencyCheckFails("tpde00784", typeof(BITS_00310_Sanity_check_Routing_Tables)))
                return;

            // See if we can just do a Re-Initialize with no password, if so we'll use that
            diagNotification dependencyResult = CheckDependency(typeof(BC_9_27_1_3_A_Reǂinitialize_Warmstart_with_no_Password));
            // Reinitialize is sent only when the no-password warm-start diagnostic passed.
            // Otherwise the operator has to restart the router.
            if (dependencyResult is diagNotificationSuccess)
            {
                // 9.27.1.3 is a test designed to do a no-password reinitialise, we'll do the same in here
                Diagnostic.Log("Sending Restart Command", true);
                BACnetOutPacket outPacket = new BACnetOutPacket(device);
                outPacket.SetDestinationAddress(device);
                outPacket.SetApplicationMessageFunction(BACnetLibrary.APDUConfirmedService.CONFIRMED_SERVICE.REINITIALIZE_DEVICE);
                outPacket.SetReInitalizeState(BACnetLibrary.BACnetEnums.REINITIALIZED_STATE.WARMSTART);
                outPacket.SetPassword(new BACnetDatatypeCharacterString(BACnetEncoding.ANSI_X34, device.bacnetDeviceObject.passwordWarmstart));

                byte invokeId = outPacket.EncodeAndSendConfirmedServicePacket(null);

                // Allows 5 seconds for the acknowledgement. Only an error response stops the
                // diagnostic here.
                RespType restartResponse = WaitForResponse(5000, true, false, false, invokeId);
                if (restartResponse is RespTypeError)
                {
                    MarkDiagnosticFailed("tpde00785 - Error when attempting to restart the device: " + restartResponse.ToString());
                    return;
                }

                // wait for it to restart
                using (PacketQueue pktQueue = new PacketQueue(device.bacnetManager, ToString(), null, (BACnetDevice)device, BACnetLibrary.BACnetMACaddress.GetBroadcastAddress()))
                {
                    // Allows 60 seconds for the router to come back up and announce itself.
                    response = pktQueue.WaitForResponse(60000, true, false, false);
                }
            }
            else
            {
                // it's not capable of restarting via a Reinitialize command, so check for manual test
                if (Diagnostic.skipManualTests)
                {
                    MarkDiagnosticSkippingTest("tpde00786 - Skipping manual tests per user settings");
                    return;
                }

                // A false result ends the diagnostic without marking an outcome here.
                if (!WaitForRouterRestart(out response))
                    return;
            }

            if (response is RespTypeError)
            {
                MarkDiagnosticFailed("tpde00787 - Error while waiting for I-Am-Router-To-Network: " + response.ToString());
                return;
            }

            // did we see it as a local broadcast?
            if (response.bacnetInPacket.npci.dadr != null)
            {
                MarkDiagnosticFailed("tpde00788 - Broadcast is not local, DADR used: " + response.bacnetInPacket.npci.dadr.ToString());
                return;
            }
            Reports.MessageTodo("m1349 - Try and determine if the packet was received addressed to an IP broadcast (rather than directed) address..", new System.DateTime(2015,8,16));

            MarkDiagnosticSuccess("I-Am-Router-To-Network received OK");
        }
    }
}
