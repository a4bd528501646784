/*
 * Checks that a router's busy condition expires on its own. The shared BusyTestSetup marks network
 * nn busy. The test then waits 31 seconds, sends a Who-Is to nn again and passes unless a
 * Reject-Message-To-Network comes back. On success it also sends Router-Available-To-Network and
 * expects to hear it back.
 */
using System.Linq;
using GUILibrary;
using BACnetLibrary;
using DiagnosticPrivate;
using DiagnosticSupport;

namespace Diagnostics
{
    public class BC_10_2_2_4_4_Test_Busy_Timer_Expires_ǂ_Requires_BTT_Transponder
        : BC_10_2_2_4_3_Receiving_Messages_for_a_busy_Router_ǂ_Requires_BTT_Transponder
    {
        public BC_10_2_2_4_4_Test_Busy_Timer_Expires_ǂ_Requires_BTT_Transponder(myTreeNode deviceTreeNode)
            :
        base(deviceTreeNode)
        {
            isWriteDiagnostic = false;
            isDeveloperOnly = false;
            isTransponderTest = true;
            requiresDeviceObject = false;

            // Most of this estimate is the 31-second wait in Execute.
            approximateDurationSeconds = 38;
        }

        protected override void Execute()
        {
            // Important: setup function can fail out
            BTTforDiagnostics btt;
            ushort nn;
            BACnetRouteDirect route;
            BACnetOutPacket pkt;
            if (!BusyTestSetup(out btt, out nn, out route, out pkt))
                return;

            Diagnostic.Log("Wait 31 seconds, and try a message, we expect no Reject..");
            // The extra second past the BTT's 30 seconds ensures the busy period has ended before
            // the probe is sent.
            Diagnostic.Sleep(31000);   // The BTT is supposed to wait 30 seconds

            // A new route and packet are built rather than reusing setup's, but they target the
            // same MS/TP MAC 22 on nn.
            route = new BACnetRouteDirect(bacnetNode.bacnetRoute, nn, new BACnetMACAddressMSTP(22));
            pkt = new BACnetOutPacket(route);
            pkt.messageAPDU = new APDUUnconfirmedServiceRequestWhoIs(pkt);
            pkt.EncodeAndSendPacket();

            Diagnostic.Sleep(1000);

            // Any response other than a Reject, including a timeout, counts as success.
            RespType rt = WaitForResponse(5000, true, false);
            if (rt is RespTypeNetworkMessageRejectMessageToNetwork)
            {
                MarkDiagnosticFailed("tpde01061 - Got an unexpected Reject Network message to Network Number " + nn);
            }
            else
            {
                MarkDiagnosticSuccess(null);

                Diagnostic.Log("Re-enable routing by sending Router-Available-To-Network");
                btt.BTTtoSendNetworkMessage(MessageTypeNet.NETWORK_MESSAGE_TYPE.ROUTER_AVAILABLE_TO_NETWORK, nn);

                // Wait for Router available from BTT
                rt = WaitForResponse(5000, true, false);
                if (!(rt is RespTypeNetworkMessageRouterAvailableToNetwork))
                {
                    MarkDiagnosticFailed("tpde01063 - Did not receive the expected Router-Available-To-Network message, received: " + rt);
                }
            }
        }
    }
}
