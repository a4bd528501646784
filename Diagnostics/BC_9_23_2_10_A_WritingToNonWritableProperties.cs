/*
 * Writes the unsigned value 99 to the Device object's Protocol_Version through Write Property
 * Multiple and expects an Error PDU. A reject for an unrecognized service is accepted, as ignored,
 * only when the device also leaves Write Property Multiple out of Services_Supported. Any other
 * reject, or any reply that is not an Error PDU, fails the test by throwing ExceptionDiagFail.
 */
using System.Windows.Forms;

using GUILibrary;

using BACnetLibrary;
using GeneralLibrary;
using DiagnosticSupport;
using Diagnostics;

namespace Diagnostics
{
    public class BC_9_23_2_10_A_WritingToNonWritableProperties : Diagnostic
    {


        public string helpString = "http://www.testwiki.example/wiki/index.php?title=BC 9.23.2.10";


        public BC_9_23_2_10_A_WritingToNonWritableProperties(AppManager apm, CommChannelBACnet bnm, myTreeNode deviceTreeNode) :
            base(apm, bnm, deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.23.2.10", "Write Property Multiple - To Non-Writable Properties", helpString);
        }

        protected override bool isWriteDiagnostic { get { return true; } }

        /******** Purpose:   Verify that the IUT properly responds to a
write request when attempting to write to a non-writable
property.
*/

        protected override void Execute()
        {

            if (!CheckWriteEnabled())
                return;

            // The write is sent before any check of service support; support is looked up only if
            // the device rejects the request.
            BACnetDatatypeObjectIdentifier tstBACnetObject = FindSuitableObjectIDtoTest(BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE);

            RespType tmpResp = WriteBACnetPropertyMultipleResp(tstBACnetObject, PROPERTY_ID.PROP_PROTOCOL_VERSION, new BACnetDatatypeUnsignedInt(99));

            if (tmpResp is RespTypeRejectPDU)
            {
                RespTypeRejectPDU rej = tmpResp as RespTypeRejectPDU;
                // An unrecognized-service reject is a failure if the device claims the service,
                // and an ignore if it does not.
                if (rej._rejectReason == APDURejectPDU.REJECT_REASON.REJECT_REASON_UNRECOGNIZED_SERVICE)
                {
                    ConfirmProtocolServicesSupportedRead();
                    if (device.propertyProtocolServices.GetService(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_WRITE_PROP_MULTIPLE))
                    {
                        throw new ExceptionDiagFail("tpde00691 - Error: " + rej.ToString());
                    }
                    else
                    {
                        MarkDiagnosticIgnore("tpde00692 - Device does not support Write Property Multiple, ignoring test");
                        return;
                    }
                }
                else
                {
                    throw new ExceptionDiagFail("tpde00693 - Invalid Error Response (Expecting Reject Reason Unrecognized Service : " + tmpResp.ToString());
                }
            }

            if (!(tmpResp is RespTypeErrorPDU))
                throw new ExceptionDiagFail("tpde00286- We require an Error PDU response");

            // Further checking of the Error PDU is done by CheckRejectPDUforWPM, and success is
            // marked once that call returns.
            CheckRejectPDUforWPM(tmpResp,true);

            MarkDiagnosticSuccess();
        }
    }
}
