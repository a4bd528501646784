/*
 * Checks that a router forwards a remote broadcast to a network it can reach only through another
 * router, using a BTT Transponder on the far side. Execute finds a transponder, has it claim an
 * unused network number and announce that it routes there, then sends a Who-Is addressed as a
 * broadcast on that network from every local channel. After one second it asks the transponder
 * whether a Who-Is arrived, and it passes or fails on the answer.
 */
namespace Diagnostics
{
    using BACnetLibrary;
    using DiagnosticPrivate;
    using DiagnosticSupport;
    using GUILibrary;
    using Reporters;

    public class BC_10_2_4_5_Remote_Broadcast_from_a_Local_Device_to_a_nonǂdirectly_Connected_Network_ǂ_Requires_BTT_Transponder : BC_10_2_2_1_A_Forward_IǂAmǂRouterǂToǂNetwork_ǂ_Requires_BTT_Transponder
    {
        public BC_10_2_4_5_Remote_Broadcast_from_a_Local_Device_to_a_nonǂdirectly_Connected_Network_ǂ_Requires_BTT_Transponder(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            isTransponderTest = true;

            approximateDurationSeconds = 4;
        }

        protected override void Execute()
        {
            Log("Check that we have at least one BTT Transponder on the far side of this router...");
            // With no transponder the test is marked as skipped rather than failed, and nothing is
            // sent.
            BTTforDiagnostics bttDiagnostics = FindUsefulBTT();
            if (bttDiagnostics == null)
            {
                MarkDiagnosticSkippingTest("tpde00219 - Could not find a BTT Transponder anywhere. Set one up to complete this test.");
                return;
            }
            ushort unusedNetworkNumber = FindUnusedNetworkNumber();

            // The transponder must claim the network and announce the route before the broadcast
            // goes out, or the router under test would have no path to that network.
            Log("Instruct the BTT to act as a router to " + unusedNetworkNumber);
            bttDiagnostics.BTTtoActAsRouterToNetwork(unusedNetworkNumber);

            bttDiagnostics.BTTtoSendNetworkMessage(MessageTypeNet.NETWORK_MESSAGE_TYPE.I_AM_ROUTER_TO_NETWORK, unusedNetworkNumber);

            // The destination joins the unused network number with a broadcast MAC, so the packet
            // is a broadcast on that remote network.
            ADR destAddr = new ADR(unusedNetworkNumber, new BACnetMACAddressBroadcast());

            Log("Going to do a Remote Broadcast to BACnet address " + destAddr);

            // One copy is sent per channel, so with several channels the transponder may receive
            // more than one Who-Is.
            foreach (CommChannelBACnet channel in bacnetManager.listOfBACnetChannels)
            {
                BACnetRouteBroadcastRemote bcastRoute = new BACnetRouteBroadcastRemote(channel, unusedNetworkNumber);
                BACnetOutPacket outPacket = new BACnetOutPacket(bcastRoute, new APDUUnconfirmedServiceRequestWhoIs((int)bttDiagnostics.device.bacnetDeviceObject.propObjectID.objectInstance));
                // The destination address is set again on the NPCI after the packet is built, so
                // it is the one sent with the packet.
                outPacket.npci.dadr = destAddr;
                outPacket.EncodeAndSendPacket();
            }

            Log("Give a second for the Who-Is to percolate");
            // The check runs after a fixed one-second wait and is not retried, so a slower path
            // counts as a failure.
            Sleep(1000);
            Log("Confirm we saw the Who-Is at the BTT");
            // ReSharper disable once PossibleNullReferenceException
            bool whoIsSeenAtBTT = bttDiagnostics.ConfirmBTTsaw(APDUUnconfirmedService.UNCONFIRMED_SERVICE.WHO_IS);
            if (!whoIsSeenAtBTT)
            {
                MarkDiagnosticFailed("tpde00220 - BTT did not see the Who-Is");
            }
            else
            {
                MarkDiagnosticSuccess();
            }
        }
    }
}
