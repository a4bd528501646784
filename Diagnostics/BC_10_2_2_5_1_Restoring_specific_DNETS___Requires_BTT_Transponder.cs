/*
 * Checks that a busy router can be made available again for one destination network while another
 * stays blocked. Execute makes the BTT router to two unused networks and confirms that both pass a
 * Read Property. The BTT then declares itself busy with network 0, and both networks must now draw
 * a Reject. Finally it sends Router-Available-To-Network for nn only and expects nn to work while
 * mm is still rejected. ConfirmCanSend and ConfirmCannotSend are protected so the restore-all
 * diagnostic can reuse them; each records its own failure and returns false, and Execute stops at
 * the first false.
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
    public class BC_10_2_2_5_1_Restoring_specific_DNETS_ǂ_Requires_BTT_Transponder
        : BC_10_2_2_1_A_Forward_IǂAmǂRouterǂToǂNetwork_ǂ_Requires_BTT_Transponder
    {
        public BC_10_2_2_5_1_Restoring_specific_DNETS_ǂ_Requires_BTT_Transponder(myTreeNode deviceTreeNode)
            :
        base(deviceTreeNode)
        {
            isWriteDiagnostic = false;
            isDeveloperOnly = false;
            isTransponderTest = true;
            requiresDeviceObject = false;

            approximateDurationSeconds = 4;
        }

        /// <summary>
        /// Sends a confirmed Read Property for a device object's identifier to MS/TP MAC 22 on
        /// destNetwork. The router must have forwarded it: no queued reply other than a timeout may
        /// appear, and the BTT must report seeing a Read Property.
        /// </summary>
        protected bool ConfirmCanSend(BTTforDiagnostics btt, ushort destNetwork)
        {
            Diagnostic.Log("Confirm that we can send a packet to Network " + destNetwork + " with no Reject");
            BACnetRouteDirect route = new BACnetRouteDirect(bacnetNode.bacnetRoute, destNetwork, new BACnetMACAddressMSTP(22));
            BACnetOutPacket pkt = new BACnetOutPacket(route);
            pkt.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY);
            pkt.SetObjectID(new BACnetDatatypeObjectIdentifier(BACnetEnums.OBJECT_TYPE.DEVICE, 1, false));
            pkt.SetPropertyID(PROPERTY_ID.PROP_OBJECT_IDENTIFIER);
            int nn = pkt.EncodeAndSendConfirmedServicePacket();

            Diagnostic.Sleep(1000);

            // Every queued item must be a timeout; a Reject or any other reply fails the check.
            while (pktQueueToDiagnosticApplication.Count != 0)
            {
                RespType rt = WaitForResponse(5000, true, false);
                if (!(rt is RespTypeTimeout))
                {
                    MarkDiagnosticFailed("tpde00213 - Unexpected Message: " + rt);
                    return false;
                }
            }

            //Conclusion 8
            if (!btt.ConfirmBTTsaw(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY))
            {
                MarkDiagnosticFailed("tpde01064 - The router did not reject our message, but the BTT did not see it as we expected");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Mirror of ConfirmCanSend: the reply must be a Reject-Message-To-Network, and the BTT
        /// must not have seen a Read Property since startTime.
        /// </summary>
        protected bool ConfirmCannotSend(BTTforDiagnostics btt, ushort destNetwork)
        {
            // Taken before sending so the BTT check ignores Read Property messages left over from
            // earlier ConfirmCanSend calls.
            DateTime startTime = DateTime.UtcNow;
            Diagnostic.Log("Confirm that we cannot send a packet to Network " + destNetwork + " - we should receive a Reject");
            BACnetRouteDirect route = new BACnetRouteDirect(bacnetNode.bacnetRoute, destNetwork, new BACnetMACAddressMSTP(22));
            BACnetOutPacket pkt = new BACnetOutPacket(route);
            pkt.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY);
            pkt.SetObjectID(new BACnetDatatypeObjectIdentifier(BACnetEnums.OBJECT_TYPE.DEVICE, 1, false));
            pkt.SetPropertyID(PROPERTY_ID.PROP_OBJECT_IDENTIFIER);
            int nn = pkt.EncodeAndSendConfirmedServicePacket();

            Diagnostic.Sleep(1000);

            // Only the first response is checked; a timeout also fails.
            RespType rt = WaitForResponse(5000, true, false);
            if (!(rt is RespTypeNetworkMessageRejectMessageToNetwork))
            {
                MarkDiagnosticFailed("tpde00893 - Expected a Network Reject message: " + rt);
                return false;
            }

            //Conclusion 8
            if (btt.ConfirmBTTsaw(startTime, APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY))
            {
                MarkDiagnosticFailed("tpde01065 - The BTT unexpectedly saw a Read Property");
                return false;
            }
            return true;
        }

        protected override void Execute()
        {
            BTTforDiagnostics btt = FindUsefulBTT();
            if (btt == null)
                return;

            Reports.MessageTodo("m1615 -Test the reverse direction too", new DateTime(2015, 2, 11));
            // The later checks need nn and mm to differ, because one must pass while the other is
            // rejected.
            ushort nn = FindUnusedNetworkNumber();
            ushort mm = FindUnusedNetworkNumber();

            Diagnostic.Log("Instructing BTT to act as router to Network " + nn + " and " + mm);
            btt.BTTtoActAsRouterToNetwork(nn);
            btt.BTTtoActAsRouterToNetwork(mm);

            btt.BTTtoSendNetworkMessage(MessageTypeNet.NETWORK_MESSAGE_TYPE.I_AM_ROUTER_TO_NETWORK, nn);
            btt.BTTtoSendNetworkMessage(MessageTypeNet.NETWORK_MESSAGE_TYPE.I_AM_ROUTER_TO_NETWORK, mm);
            Diagnostic.Log("Waiting for the 2 I-Am-Router messages to arrive");

            // Wait for 2 I-Am-Router from BTT
            for (int xx = 0; xx < 2; xx++)
            {
                // One response is read per announcement; only an error type aborts.
                RespType rt = WaitForResponse(5000, true, false);
                if (rt is RespTypeError)
                {
                    MarkDiagnosticFailed("tpde01066 - Did not hear from the BTT router");
                    return;
                }
            }

            //Conclusion 1
            if (!ConfirmCanSend(btt, nn))
                return;

            //Conclusion 2
            if (!ConfirmCanSend(btt, mm))
                return;

            // As the log text says, network 0 in the busy message below covers all networks, so
            // both nn and mm become blocked.
            Diagnostic.Log((@"Now tell the BTT to send a 'Router-Busy-To-Network" + @" all networks (and start the 30 second timer, for those who are single-stepping)"));
            // This statement causes the BTT to start the 30 second timer
            btt.BTTtoSendNetworkMessage(MessageTypeNet.NETWORK_MESSAGE_TYPE.ROUTER_BUSY_TO_NETWORK, 0);

            Diagnostic.Log("Expecting a Router-Busy-To-Network from the BTT");
            RespType rt1 = WaitForResponse(5000, true, false);
            if (!(rt1 is RespTypeNetworkMessageRouterBusyToNetwork))
            {
                MarkDiagnosticFailed("tpde01067 - Did not receive a Router-Busy-To-Network message");
                return;
            }

            Diagnostic.Log("Test that we are blocked from sending to the two Networks");

            //Conclusion 8
            if (!ConfirmCannotSend(btt, nn))
                return;

            //Conclusion 9
            if (!ConfirmCannotSend(btt, mm))
                return;

            Diagnostic.Log("Now we are going to enable just one Network: " + nn);
            // Only nn is named here, so mm must stay busy; the last two checks verify exactly that
            // difference.
            btt.BTTtoSendNetworkMessage(MessageTypeNet.NETWORK_MESSAGE_TYPE.ROUTER_AVAILABLE_TO_NETWORK, nn);

            Diagnostic.Log("Waiting for the Router-Available-To-Network message");
            RespType rt2 = WaitForResponse(5000, true, false);
            if (!(rt2 is RespTypeNetworkMessageRouterAvailableToNetwork))
            {
                MarkDiagnosticFailed("tpde01068 - Did not hear Router-Available-To-Network from the BTT router");
                return;
            }

            //Conclusion 3
            if (!ConfirmCanSend(btt, nn))
                return;

            //Conclusion 4
            if (!ConfirmCannotSend(btt, mm))
                return;


            // Reached only if every send check and message wait above has passed.
            MarkDiagnosticSuccess(null);
        }
    }
}
