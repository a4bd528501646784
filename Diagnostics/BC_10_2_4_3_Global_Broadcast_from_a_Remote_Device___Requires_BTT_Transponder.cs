/*
 * Checks that a global broadcast Who-Is with a remote source address is passed on. Each BACnet
 * channel sends a global broadcast whose NPCI source is device 33 on a fabricated network. The
 * diagnostic passes if the BTT reports a Who-Is one second later. A missing BTT skips the test,
 * and a zero network number throws ExceptionDiagFail.
 */
namespace Diagnostics
{
    using BACnetLibrary;
    using DiagnosticPrivate;
    using DiagnosticSupport;
    using GUILibrary;
    using Reporters;

    public class BC_10_2_4_3_Global_Broadcast_from_a_Remote_Device_ǂ_Requires_BTT_Transponder : BC_10_2_2_1_A_Forward_IǂAmǂRouterǂToǂNetwork_ǂ_Requires_BTT_Transponder
    {
        public BC_10_2_4_3_Global_Broadcast_from_a_Remote_Device_ǂ_Requires_BTT_Transponder(myTreeNode deviceTreeNode) : base(deviceTreeNode)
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
                MarkDiagnosticSkippingTest("tpde00214 - Could not find a BTT Transponder anywhere. Set one up to complete this test.");
                return;
            }
            ushort unusedNetworkNumber = FindUnusedNetworkNumber();
            // Zero is treated as failure to obtain a network number, and the exception ends the
            // diagnostic before any packet is sent.
            if (unusedNetworkNumber == 0)
                throw new ExceptionDiagFail("tpde01086 - Could not establish an unused Network Number");

            ADR remoteNode = new ADR(unusedNetworkNumber, 33);
            Log("Sending Global Who-Is as if it was coming from " + remoteNode);

            // A new packet is built for each channel, so the broadcast leaves on every channel
            // bacnetManager holds, each with the same fabricated source.
            foreach (CommChannelBACnet channel in bacnetManager.listOfBACnetChannels)
            {
                BACnetOutPacket outPacket = new BACnetOutPacket(new BACnetRouteBroadcastGlobal(channel), new APDUUnconfirmedServiceRequestWhoIs(34));
                outPacket.npci.sourceAdr = remoteNode;
                outPacket.EncodeAndSendPacket();
            }

            Log("Give a second for the Who-Is to percolate");
            Sleep(1000);
            Log("Confirm we saw the Who-Is at the BTT");
            bool whoIsSeenAtBTT = bttDiagnostics.ConfirmBTTsaw(APDUUnconfirmedService.UNCONFIRMED_SERVICE.WHO_IS);
            if (!whoIsSeenAtBTT)
            {
                MarkDiagnosticFailed("tpde00216 - BTT did not see the Who-Is");
            }
            else
            {
                MarkDiagnosticSuccess();
            }
        }
    }
}
