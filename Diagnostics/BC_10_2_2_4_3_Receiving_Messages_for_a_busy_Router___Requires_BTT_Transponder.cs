/*
 * Checks that the router under test rejects traffic to a network whose router has said it is busy.
 * A BTT transponder is made router to an unused network and announces it. A Who-Is is shown to
 * pass, the BTT then declares that network busy, and a second Who-Is must come back as a
 * Reject-Message-To-Network. BusyTestSetup does all of the preparation and returns the BTT,
 * network number, route and packet through out parameters, so the derived busy-timer diagnostic
 * can reuse it. Execute ends by sending Router-Available-To-Network so the router is left routing
 * to that network again.
 */
using System;
using System.Linq;
using GUILibrary;
using BACnetLibrary;
using DiagnosticPrivate;
using DiagnosticSupport;
using Reporters;



namespace Diagnostics
{
    /// <summary>
    /// Derives from the I-Am-Router forwarding diagnostic and is in turn the base of the busy-timer
    /// diagnostic, which reuses BusyTestSetup.
    /// </summary>
    public class BC_10_2_2_4_3_Receiving_Messages_for_a_busy_Router_ǂ_Requires_BTT_Transponder
        : BC_10_2_2_1_A_Forward_IǂAmǂRouterǂToǂNetwork_ǂ_Requires_BTT_Transponder
    {
        public BC_10_2_2_4_3_Receiving_Messages_for_a_busy_Router_ǂ_Requires_BTT_Transponder(myTreeNode deviceTreeNode)
            :
        base(deviceTreeNode)
        {
            isWriteDiagnostic = false;
            isDeveloperOnly = false;
            isTransponderTest = true;
            requiresDeviceObject = false;

            approximateDurationSeconds = 4;
        }

        protected override void Execute()
        {
            BTTforDiagnostics btt;
            ushort nn;
            BACnetRouteDirect route;
            BACnetOutPacket pkt;

            // Important: setup function can fail out
            if (!BusyTestSetup(out btt, out nn, out route, out pkt))
                return;

            Diagnostic.Log("When we retry the Who-Is, we should receive a Reject Message");
            // A fresh packet is built on the route returned by setup; because Who-Is is
            // unconfirmed, the router's Reject is the only reply the wait below is looking for.
            pkt = new BACnetOutPacket(route);
            pkt.messageAPDU = new APDUUnconfirmedServiceRequestWhoIs(pkt);
            pkt.EncodeAndSendPacket();

            // The pause gives the router time to answer before the queue is read.
            Diagnostic.Sleep(1000);

            bool rejectRcvd = false;
            // Only the first response is examined; any other type, including a timeout, leaves
            // rejectRcvd false and fails the diagnostic.
            RespType rt = WaitForResponse(5000, true, false);
            if (rt is RespTypeNetworkMessageRejectMessageToNetwork)
            {
                rejectRcvd = true;
            }

            if (rejectRcvd)
                MarkDiagnosticSuccess(null);
            else
                MarkDiagnosticFailed("tpde00950 - BTT did not see far-side Who-Is-Router-To-Network to one of the networks");

            // This runs whether or not the reject arrived, so the busy state for nn is lifted
            // before the method returns.
            Diagnostic.Log("Re-enable routing by sending Router-Available-To-Network");
            btt.BTTtoSendNetworkMessage(MessageTypeNet.NETWORK_MESSAGE_TYPE.ROUTER_AVAILABLE_TO_NETWORK, nn);

            // Wait for Router available from BTT
            rt = WaitForResponse(5000, true, false);
            // A missing confirmation is marked as a failure even though success may already have
            // been recorded above.
            if (!(rt is RespTypeNetworkMessageRouterAvailableToNetwork))
            {
                MarkDiagnosticFailed("tpde01058 - Did not receive the expected Router-Available-To-Network message, received: " + rt);
            }

        }

        /// <summary>
        /// When it returns false, every out parameter is reset to null or 0 and the failure has
        /// already been marked, so callers must check the result before using them.
        /// </summary>
        protected bool BusyTestSetup(out BTTforDiagnostics btt, out ushort nn, out BACnetRouteDirect route, out BACnetOutPacket pkt)
        {
            btt = FindUsefulBTT();
            nn = 0;
            route = null;
            pkt = null;
            if (btt == null)
                return false;

            Reports.MessageTodo("m1614 -Test the reverse direction too", new DateTime(2017, 12, 18));
            nn = FindUnusedNetworkNumber();
            Diagnostic.Log("Instructing BTT to act as router to Network " + nn);
            btt.BTTtoActAsRouterToNetwork(nn);
            btt.BTTtoSendNetworkMessage(MessageTypeNet.NETWORK_MESSAGE_TYPE.I_AM_ROUTER_TO_NETWORK, nn);
            Diagnostic.Log("Waiting for the I-Am-Router message to arrive");

            // Only an error response aborts here; any other response counts as having heard from
            // the BTT.
            RespType rt = WaitForResponse(5000, true, false);
            if (rt is RespTypeError)
            {
                MarkDiagnosticFailed("tpde01059 - Did not hear from the BTT router");
                btt = null;
                nn = 0;
                route = null;
                pkt = null;
                return false;
            }

            Diagnostic.Log("Confirm that we can send a packet to that Network with no Reject. Note, router will not know route to the destination just yet, will have to discover.");
            // The route targets MS/TP MAC address 22 on network nn and is handed back to the
            // caller for its own probes.
            route = new BACnetRouteDirect(bacnetNode.bacnetRoute, nn, new BACnetMACAddressMSTP(22));
            pkt = new BACnetOutPacket(route);
            pkt.messageAPDU = new APDUUnconfirmedServiceRequestWhoIs(pkt);
            pkt.EncodeAndSendPacket();

            Diagnostic.Sleep(1000);

            // Drains the queue: I-Am-Router messages are skipped and a timeout is accepted, but
            // any other exchange, such as a Reject, fails setup because the network should not be
            // blocked yet.
            while (pktQueueToDiagnosticApplication.Count != 0)
            {
                ExchangeType et = WaitForExchange(5000, true, false);
                if (et is ExchTypeNetworkMessageIAmRouter)
                    continue;
                if (!(et is ExchangeTypeTimeout))
                {
                    MarkDiagnosticFailed("tpde00206 - Unexpected Message: " + et);
                    btt = null;
                    nn = 0;
                    route = null;
                    pkt = null;
                    return false;
                }
            }

            Diagnostic.Log("Now tell the BTT to send a 'Router-Busy-To-Network " + nn);
            btt.BTTtoSendNetworkMessage(MessageTypeNet.NETWORK_MESSAGE_TYPE.ROUTER_BUSY_TO_NETWORK, nn);

            Diagnostic.Log("Expecting a Router-Busy-To-Network from the BTT");
            // Without this busy message from the BTT the router has no reason to block nn, so the
            // caller's reject check would mean nothing.
            rt = WaitForResponse(5000, true, false);
            if (!(rt is RespTypeNetworkMessageRouterBusyToNetwork))
            {
                MarkDiagnosticFailed("tpde01060 - Did not receive a Router-Busy-To-Network message");
                btt = null;
                nn = 0;
                route = null;
                pkt = null;
                return false;
            }
            return true;
        }
    }
}
