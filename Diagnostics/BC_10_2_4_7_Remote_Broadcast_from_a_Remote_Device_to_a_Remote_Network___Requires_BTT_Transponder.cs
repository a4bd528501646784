/*
 * Checks that a remote broadcast from a remote device to a remote network gets through. The BTT is
 * told to route a fresh network and to announce it. One remote broadcast Who-Is for that network
 * is then sent through the router under test, with source device 34 on a second fabricated
 * network. The test passes if the BTT reports a Who-Is one second later, and a missing BTT skips
 * it.
 */
namespace Diagnostics
{
    using BACnetLibrary;
    using DiagnosticPrivate;
    using DiagnosticSupport;
    using GUILibrary;
    using Reporters;

    public class BC_10_2_4_7_Remote_Broadcast_from_a_Remote_Device_to_a_Remote_Network_ǂ_Requires_BTT_Transponder : BC_10_2_2_1_A_Forward_IǂAmǂRouterǂToǂNetwork_ǂ_Requires_BTT_Transponder
    {
        public BC_10_2_4_7_Remote_Broadcast_from_a_Remote_Device_to_a_Remote_Network_ǂ_Requires_BTT_Transponder(myTreeNode deviceTreeNode) : base(deviceTreeNode)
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
                MarkDiagnosticSkippingTest("tpde00237 - Could not find a BTT Transponder anywhere. Set one up to complete this test.");
                return;
            }

            // These are two separate numbers: ignoredNetNum appears only as the fabricated source,
            // and remoteNetNum is the destination the BTT serves.
            ushort ignoredNetNum = FindUnusedNetworkNumber();
            ushort remoteNetNum = FindUnusedNetworkNumber();

            Log("Instruct the BTT to act as a router to " + remoteNetNum);
            bttDiagnostics.BTTtoActAsRouterToNetwork(remoteNetNum);
            // The announcement is sent before the broadcast, so the router under test has a route
            // to remoteNetNum when the Who-Is arrives.
            bttDiagnostics.BTTtoSendNetworkMessage(MessageTypeNet.NETWORK_MESSAGE_TYPE.I_AM_ROUTER_TO_NETWORK, remoteNetNum);

            Log("Going to do a Remote Broadcast to remote Network " + remoteNetNum + ", from Network " + ignoredNetNum);

            BACnetRouteBroadcastRemote bcastRoute = new BACnetRouteBroadcastRemote(bacnetNode.bacnetRoute, remoteNetNum);
            // Unlike the tests that pass the BTT device's object instance, this Who-Is uses a
            // fixed argument.
            BACnetOutPacket outPacket = new BACnetOutPacket(bcastRoute, new APDUUnconfirmedServiceRequestWhoIs(55));
            outPacket.npci.sourceAdr = new ADR(ignoredNetNum, 34); // this replicates the 'drill in' adr
            outPacket.EncodeAndSendPacket();

            Log("Give a second for the Who-Is to percolate");
            Sleep(1000);
            Log("Confirm we saw the Who-Is at the BTT");
            bool whoIsSeenAtBTT = bttDiagnostics.ConfirmBTTsaw(APDUUnconfirmedService.UNCONFIRMED_SERVICE.WHO_IS);
            if (!whoIsSeenAtBTT)
            {
                MarkDiagnosticFailed("tpde00226 - BTT did not see the Who-Is");
            }
            else
            {
                MarkDiagnosticSuccess();
            }
        }
    }
}
