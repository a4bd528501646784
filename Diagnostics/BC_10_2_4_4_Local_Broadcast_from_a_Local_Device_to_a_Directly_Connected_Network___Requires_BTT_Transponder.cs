/*
 * Checks that a remote broadcast aimed at the network the BTT sits on reaches it. The network
 * number comes from the BTT's own route, and a remote broadcast Who-Is for that number is sent on
 * each BACnet channel. The test passes if the BTT reports seeing a Who-Is one second later, and a
 * missing BTT skips it.
 */
namespace Diagnostics
{
    using BACnetLibrary;
    using DiagnosticPrivate;
    using DiagnosticSupport;
    using GUILibrary;
    using Reporters;

    public class BC_10_2_4_4_Local_Broadcast_from_a_Local_Device_to_a_Directly_Connected_Network_ǂ_Requires_BTT_Transponder : BC_10_2_2_1_A_Forward_IǂAmǂRouterǂToǂNetwork_ǂ_Requires_BTT_Transponder
    {
        public BC_10_2_4_4_Local_Broadcast_from_a_Local_Device_to_a_Directly_Connected_Network_ǂ_Requires_BTT_Transponder(myTreeNode deviceTreeNode) : base(deviceTreeNode)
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
                MarkDiagnosticSkippingTest("tpde00217 - Could not find a BTT Transponder anywhere. Set one up to complete this test.");
                return;
            }
            // The number is read from the BTT's route, so nothing needs to be announced first.
            ushort remoteNetNum = bttDiagnostics.bacnetRoute.bacnetAddress.networkNumber;

            Log("Going to do a Remote Broadcast to Network " + remoteNetNum);

            foreach (CommChannelBACnet channel in bacnetManager.listOfBACnetChannels)
            {
                BACnetRouteBroadcastRemote bcastRoute = new BACnetRouteBroadcastRemote(channel, remoteNetNum);
                // The Who-Is argument is the BTT device's object instance, cast to int.
                BACnetOutPacket outPacket = new BACnetOutPacket(bcastRoute, new APDUUnconfirmedServiceRequestWhoIs((int)bttDiagnostics.device.bacnetDeviceObject.propObjectID.objectInstance));
                outPacket.EncodeAndSendPacket();
            }

            Log("Give a second for the Who-Is to percolate");
            // One second is allowed before the BTT is polled.
            Sleep(1000);
            Log("Confirm we saw the Who-Is at the BTT");
            // ReSharper disable once PossibleNullReferenceException
            bool whoIsSeenAtBTT = bttDiagnostics.ConfirmBTTsaw(APDUUnconfirmedService.UNCONFIRMED_SERVICE.WHO_IS);
            if (!whoIsSeenAtBTT)
            {
                MarkDiagnosticFailed("tpde00218 - BTT did not see the Who-Is");
            }
            else
            {
                MarkDiagnosticSuccess();
            }
        }
    }
}
