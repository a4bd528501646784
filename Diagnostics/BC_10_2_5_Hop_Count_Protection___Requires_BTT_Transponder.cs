/*
 * Checks that a router drops a global Who-Is whose hop count has run out. It broadcasts one on
 * every BACnet channel, first with hop count 1 and then with 0, and accepts only I-Am replies from
 * devices on the local network. It also fails if the BTT transponder beyond the router saw the
 * Who-Is. Helper runs one such round and marks its own failure before returning false. Execute
 * therefore stops at the first failing round and marks success only when both rounds pass.
 */
using BACnetLibrary;
using DiagnosticPrivate;
using DiagnosticSupport;
using GUILibrary;

namespace Diagnostics
{
    /// <summary>
    /// BC_10_2_5_Hop_Count_Protection_&#x3CC4;_Requires_BTT_Transponder
    /// Require BTT
    /// </summary>
    public class BC_10_2_5_Hop_Count_Protection_ǂ_Requires_BTT_Transponder : BC_10_2_2_1_A_Forward_IǂAmǂRouterǂToǂNetwork_ǂ_Requires_BTT_Transponder
    {

        public BC_10_2_5_Hop_Count_Protection_ǂ_Requires_BTT_Transponder(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            this.approximateDurationSeconds = 4;
        }

        protected override void Execute()
        {
            using (PacketQueue pq = new PacketQueue(this.bacnetNode.bacnetManager, this.ToString()))
            {
                Diagnostic.Log("Check that we have at least one BTT Transponder on the far side of this router...", true);
                BTTforDiagnostics btt = FindUsefulBTT();
                if (btt == null)
                {
                    MarkDiagnosticSkippingTest("tpde01116 - Could not find a BTT Transponder anywhere. Set one up to complete this test.");
                    return;
                }

                // Hop count 1 is tried before 0. A false result means the failure is already
                // marked, so Execute simply returns.
                if (!Helper(pq, btt, 1))
                { return; }
                if (!Helper(pq, btt, 0))
                { return; }

            }

            MarkDiagnosticSuccess();

        }

        bool Helper(PacketQueue pq, BTTforDiagnostics btt, int hc)
        {
            // Every return path below calls LogStepOut to balance this LogStepIn.
            Diagnostic.LogStepIn();
            Diagnostic.Log("Testing with a Hopcount of " + hc, true);

            // Each channel gets one global broadcast, all carrying the same hop count.
            foreach (CommChannelBACnet ch in this.bacnetManager.listOfBACnetChannels)
            {
                BACnetOutPacket opacket = new BACnetOutPacket(new BACnetRouteBroadcastGlobal(ch), new APDUUnconfirmedServiceRequestWhoIs());
                opacket.npci.hopcount = (byte)hc;
                opacket.EncodeAndSendPacket();
            }

            Diagnostic.Log("Confirm we see I-Ams from local devices ONLY", true);
            // Replies are read until the queue returns a ReqTypeError. Every reply before that
            // must be an I-Am from a device on the local BACnet network.
            ReqType result = pq.WaitForRequest();
            while (!(result is ReqTypeError))
            {
                if (!(result is ReqTypeIAm))
                {
                    MarkDiagnosticFailed("tpde01093 - Unexpected message, test fails: " + result);
                    Diagnostic.LogStepOut();
                    return false;
                }
                if (!result.bacnetRoute.isOnLocalBACnetNetwork)
                {
                    MarkDiagnosticFailed(string.Format("tpde01094 - A remote device [{0}] responded", result.bacnetRoute));
                    Diagnostic.LogStepOut();
                    return false;
                }

                result = pq.WaitForRequest();
            }

            // The loop ends only on a ReqTypeError. Here any result that is neither a
            // ReqTypeTimeout nor a ReqTypeIAm fails, so a timeout is the normal end of the
            // replies.
            if (!(result is ReqTypeTimeout))
            {
                if (!(result is ReqTypeIAm))
                {
                    MarkDiagnosticFailed("tpde01095 - Unexpected message, test fails: " + result);
                    Diagnostic.LogStepOut();
                    return false;
                }
            }

            Diagnostic.Log("Did the BTT see our Who-Is?", true);
            // A BTT sighting of the Who-Is at either hop count fails the round.
            bool wasSeen = btt.ConfirmBTTsaw(APDUUnconfirmedService.UNCONFIRMED_SERVICE.UNCONFIRMED_SERVICE_Who_Is);
            if (wasSeen)
            {
                MarkDiagnosticFailed("tpde01096 - BTT saw the Who-Is, but the Who-Is should have been blocked by the Router, test fails.");
                Diagnostic.LogStepOut();
                return false;
            }

            Diagnostic.LogStepOut();
            return true;
        }



    }

}
