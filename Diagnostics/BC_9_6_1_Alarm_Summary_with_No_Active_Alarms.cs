/*
 * Checks a device's alarm summary. After confirming the device lists Get Alarm Summary as
 * supported, it sends one confirmed GetAlarmSummary request and waits up to 5000 ms for the reply
 * with the same invoke ID. An error PDU fails the diagnostic. A reply that is not a
 * GetAlarmSummary complex ack is flagged as a program error. Any listed alarm skips the test as
 * inconclusive, and an empty list passes.
 */
using System;
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;
using BaseLibrary;
using Reporters;
// 135.1-2013-9.6.1.1(A)

namespace Diagnostics
{
    public class BC_9_6_1_Alarm_Summary_with_No_Active_Alarms : DiagnosticNew
    {
        public BC_9_6_1_Alarm_Summary_with_No_Active_Alarms(myTreeNode deviceTreeNode)
           : base(deviceTreeNode)
        {
            this.isWriteDiagnostic = false;
            isDeveloperOnly = false;
            requiresDeviceObject = true;
            approximateDurationSeconds = 2;
        }

        protected override void Execute()
        {
            Reports.MessageTodo("m2054 - Deprecated since rev 13. Set a smart message here.", ReleaseTarget.IMMINENT);

            if (!ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_GET_ALARM_SUMMARY,
                true, false)) return;

            BACnetOutPacket outPacket = new BACnetOutPacket(device);
            // The request object is built against outPacket and is not referenced again; the send
            // below goes through outPacket.
            APDUconfirmedServiceGetAlarmSummary newmess = new APDUconfirmedServiceGetAlarmSummary(outPacket);

            // The invoke ID returned by the send is passed to the wait below, to pair the reply
            // with this request.
            byte invokeIDSent = outPacket.EncodeAndSendConfirmedServicePacket();

            RespType resp = pktQueueToDiagnosticApplication.WaitForResponse(5000, false, false, false, invokeIDSent);

            if (resp is RespTypeErrorPDU)
            {
                MarkDiagnosticFailed("tpde01176 - Bad Response: " + resp);
                return;
            }

            APDUComplexAckInGetAlarmSummary _resp = ((resp as ExchangeType).bacnetInPacket as BACnetPacket).messageAPDU as APDUComplexAckInGetAlarmSummary;
            if (_resp == null)
            {
                MarkDiagnosticProgramError("m1360 - Unexpected APDU: " + ((resp as ExchangeType).bacnetInPacket as BACnetPacket).messageAPDU);
                return;
            }

            // Any entry at all, e.g. a count of 1, means the device was not in the alarm-free
            // state the test needs, so the result is a skip rather than a failure.
            if (_resp.objectIds.Count > 0)
            {
                Diagnostic.Log("Alarms detected so this test is inconclusive. Please eliminate all alarms and re-run the test.", true);
                MarkDiagnosticSkippingTest(
                    string.Format("tpde01177 - {0} alarm(s) detected. " + 
                    "For this test to succeed, configure the IUT with no Alarm Summary items and redo the test.",
                    _resp.objectIds.Count));
            }
            else
            {
                MarkDiagnosticSuccess();
            }
        }
    }
}
