/*
 * Asks the device for its enrollment summaries and passes only when it answers with an empty list.
 * The support check runs first, then one request is sent and its reply is matched by the invoke ID
 * the send returns. Anything other than a complex ack fails the test, and a non-empty ack skips
 * it.
 */
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;
using Reporters;
using BaseLibrary;
// 135.1-2013-9.7.1.1(A) -- Alt

namespace Diagnostics
{
    public class BC_9_7_1_1_Enrollment_Summary_with_Zero_Summaries : DiagnosticNew
    {
        public BC_9_7_1_1_Enrollment_Summary_with_Zero_Summaries(myTreeNode deviceTreeNode)
           : base(deviceTreeNode)
        {
            this.isWriteDiagnostic = false;
            isDeveloperOnly = false;
            requiresDeviceObject = true;
            approximateDurationSeconds = 2;
        }

        protected override void Execute()
        {
            // Nothing is sent unless the support check passes.
            if (!ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_GET_ENROLLMENT_SUMMARY, true, false)) return;

            BACnetOutPacket outPacket = new BACnetOutPacket(device);
            APDUconfirmedServiceGetEnrollmentSummary newmess = new APDUconfirmedServiceGetEnrollmentSummary(outPacket);

            byte invokeIDSent = outPacket.EncodeAndSendConfirmedServicePacket();

            // The invoke ID from the send ties this wait to our own request.
            RespType resp = pktQueueToDiagnosticApplication.WaitForResponse(5000, false, false, false, invokeIDSent);

            // A null response also fails here, because `is` on null is false.
            if (!(resp is RespTypeComplexAck))
            {
                MarkDiagnosticFailed("tpde01270 - Bad Response: " + resp);
                return;
            }
            // Any service data at all counts as summaries being present, so the result is a skip
            // rather than a failure.
            if ((resp.bacnetInPacket.bacnetMessage as APDUComplexAck).serviceAck.Length > 0)
            {
                MarkDiagnosticSkippingTest("tpde01272 - Enrollment summaries detected. For this test to succeed, configure the IUT with no Event Enrollments and redo the test.");
                return;
            }
            MarkDiagnosticSuccess();
        }
    }
}
