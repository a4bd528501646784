/*
 * Checks that a Read Property reaches a local device and that its answer comes back. It sends a
 * confirmed Read Property for the BTT's own device object identifier to the BTT's device. It
 * passes when the BTT reports seeing the Read Property and a Complex-ACK then arrives on a
 * dedicated packet queue, which covers both directions.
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
    public class BC_10_2_3_2_Route_Message_from_a_Local_Device_to_a_Local_Device_ǂ_Requires_BTT_Transponder
        : RouterDiagnostic
    {
        public BC_10_2_3_2_Route_Message_from_a_Local_Device_to_a_Local_Device_ǂ_Requires_BTT_Transponder(myTreeNode deviceTreeNode)
            :
        base(deviceTreeNode)
        {
            isWriteDiagnostic = false;
            isDeveloperOnly = false;
            isTransponderTest = true;
            requiresDeviceObject = false;

            approximateDurationSeconds = 14;
        }

        protected override void Execute()
        {
            BTTforDiagnostics btt = FindUsefulBTT();
            if (btt == null)
                return;

            Reports.MessageTodo("m1619 - we should allow BTT to 'stabilize' on a single unused network number to avoid proliferation", new DateTime(2015, 2, 11));
            // This explicit cast throws InvalidCastException if the BTT's route is not a
            // BACnetRouteDirect.
            BACnetRouteDirect brd = (BACnetRouteDirect)btt.device.bacnetRoute;
            Diagnostic.Log("Sending a Read Property message to " + brd);
            // The queue is created before sending, so it already exists when the reply arrives;
            // the using block disposes it on every path out, including the early returns.
            using (PacketQueue pktq = new PacketQueue(
                        bacnetManager,
                        this.ToString()))
            {

                BACnetOutPacket pkt = new BACnetOutPacket(btt.device, APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY, ((BACnetObject)btt.device.bacnetDeviceObject).propObjectID.objectID, PROPERTY_ID.PROP_OBJECT_IDENTIFIER);
                pkt.EncodeAndSendPacket();
                Diagnostic.Sleep(2000);

                // This is checked after a 2-second pause; a failure here ends the test without
                // waiting for the reply.
                if (!btt.ConfirmBTTsaw(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY))
                {
                    MarkDiagnosticFailed("tpde01075 - BTT did not see the Read Property message, test fails");
                    return;
                }

                Diagnostic.Log("If we get a response to the above Read Property from the BTT, we have confirmed both directions, and the test is complete");
                // The reply is read from pktq rather than the diagnostic's own queue; anything but
                // a Complex-ACK, including a timeout, fails.
                RespType rt = pktq.WaitForResponse(5000, false, false, false);
                if (!(rt is RespTypeComplexAck))
                {
                    MarkDiagnosticFailed("tpde01076 - Unexpected Response: " + rt);
                    return;
                }
            }


            MarkDiagnosticSuccess(null);
        }
    }
}
