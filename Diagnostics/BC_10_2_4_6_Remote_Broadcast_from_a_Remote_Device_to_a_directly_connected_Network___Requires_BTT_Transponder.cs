/*
 * Checks that a remote broadcast which seems to come from a remote device reaches the BTT's
 * directly connected network. A single packet is sent over the router under test's route as a
 * remote broadcast to the BTT's network number. Its NPCI source is device 34 on a fabricated
 * network. The test passes if the BTT reports a Who-Is one second later, and a missing BTT skips
 * it.
 */
namespace Diagnostics
{
    using System;
    using BACnetLibrary;
    using DiagnosticPrivate;
    using DiagnosticSupport;
    using GUILibrary;
    using Reporters;

    public class BC_10_2_4_6_Remote_Broadcast_from_a_Remote_Device_to_a_directly_connected_Network_ǂ_Requires_BTT_Transponder : BC_10_2_2_1_A_Forward_IǂAmǂRouterǂToǂNetwork_ǂ_Requires_BTT_Transponder
    {
        public BC_10_2_4_6_Remote_Broadcast_from_a_Remote_Device_to_a_directly_connected_Network_ǂ_Requires_BTT_Transponder(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            isTransponderTest = true;

            approximateDurationSeconds = 4;
        }

        protected override void Execute()
        {
            Log("Check that we have at least one BTT Transponder on the far side of this router...");
            BTTforDiagnostics bttDiagnostics = FindUsefulBTT();
            if (bttDiagnostics == null)
            {
                MarkDiagnosticSkippingTest("tpde00221 - Could not find a BTT Transponder anywhere. Set one up to complete this test.");
                return;
            }

            Reports.MessageTodo("m1624 - these 'invented' network numbers cause routers to have to find routes. Send I-am-routers in advance to avoid this?", new DateTime(2015, 4, 18));

            // This number is used only as the source network, and no router is told to serve it.
            ushort unusedNetNum = FindUnusedNetworkNumber();

            // The destination is the BTT's own network, read from its route.
            ushort remoteNetNum = bttDiagnostics.bacnetRoute.bacnetAddress.networkNumber;

            Log("Going to do a Remote Broadcast from Network " + unusedNetNum + " to directly connected Network " + remoteNetNum);

            // Unlike the local-device broadcast tests, one packet is sent over
            // bacnetNode.bacnetRoute rather than one per channel.
            BACnetRouteBroadcastRemote bcastRoute = new BACnetRouteBroadcastRemote(bacnetNode.bacnetRoute, remoteNetNum);
            BACnetOutPacket outPacket = new BACnetOutPacket(bcastRoute, new APDUUnconfirmedServiceRequestWhoIs((int)bttDiagnostics.device.bacnetDeviceObject.propObjectID.objectInstance));
            outPacket.npci.sourceAdr = new ADR(unusedNetNum, 34); // this replicates the 'drill in' adr
            outPacket.EncodeAndSendPacket();

            Log("Give a second for the Who-Is to percolate");
            Sleep(1000);
            Log("Confirm we saw the Who-Is at the BTT");
            bool whoIsSeenAtBTT = bttDiagnostics.ConfirmBTTsaw(APDUUnconfirmedService.UNCONFIRMED_SERVICE.WHO_IS);
            if (!whoIsSeenAtBTT)
            {
                MarkDiagnosticFailed("tpde00225 - BTT did not see the Who-Is");
            }
            else
            {
                MarkDiagnosticSuccess();
            }
        }
    }
}
