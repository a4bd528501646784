/*
 * Checks that Write Property Multiple refuses to give one object the Object_Name of another. It
 * reads the names of an analog input and an analog output, writes the output's name into the
 * input, and expects an Error PDU of class property with code duplicate-name. Rejects are handled
 * as in the other Write Property Multiple tests: an unrecognized-service reject is marked ignored
 * only when the device does not list the service. A wrong error class or code fails the test and
 * writes the input's saved name back; any other reply also fails.
 */
using System;
using System.Linq;
using System.Windows.Forms;

using GUILibrary;

using BACnetLibrary;
using GeneralLibrary;
using DiagnosticSupport;
using Diagnostics;

namespace Diagnostics
{
    public class BC_9_23_2_11_A_WritingAnObjectNameWithAValueThatIsAlreadyInUse : Diagnostic
    {


        public string helpString = "http://www.testwiki.example/wiki/index.php?title=BC 9.23.2.11";


        public BC_9_23_2_11_A_WritingAnObjectNameWithAValueThatIsAlreadyInUse(AppManager apm, CommChannelBACnet bnm, myTreeNode deviceTreeNode) :
            base(apm, bnm, deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.23.2.11", "Write Property Multiple - An Object_Name With A Value That Is Already In Use", helpString);
        }

        protected override bool isWriteDiagnostic { get { return true; } }

        protected override void Execute()
        {

            if (!CheckWriteEnabled())
                return;

            // Protocol revision and Object_List are read before the object searches below.
            uint deviceProtRev = ConfirmProtocolRevisionRead(false);
            ConfirmObjectListRead(false);
            // Discards queued incoming packets before the test sends its first request.
            ClearIncomingPacketQueue();

            BACnetDatatypeObjectIdentifier tstObjID1 = FindSuitableObjectIDtoTest(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_INPUT);
            BACnetDatatypeObjectIdentifier tstObjID2 = FindSuitableObjectIDtoTest(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_OUTPUT);
            // Read Object_Name from test objects 
            RespType tmpResp = ReadBACnetProperty(tstObjID1, PROPERTY_ID.PROP_OBJECT_NAME);
            // The as cast yields null for any reply that is not a read result, such as an error or
            // a reject, which fails the test before anything is written.
            RespTypeRead pktObj1 = tmpResp as RespTypeRead;
            if (pktObj1 == null)
            {
                MarkDiagnosticFailed("tpde00222 - could not read Object Name");
                return;
            }
            tmpResp = ReadBACnetProperty(tstObjID2, PROPERTY_ID.PROP_OBJECT_NAME);
            // Same check for the analog output. Its propertyRead is then written unchanged into
            // the analog input through Write Property Multiple.
            RespTypeRead pktObj2 = tmpResp as RespTypeRead;
            if (pktObj2 == null)
            {
                MarkDiagnosticFailed("tpde00223 - could not read Object Name");
                return;
            }
            //copy the Object_Name of object 2 into object 1
            tmpResp = WriteBACnetPropertyMultipleResp(tstObjID1, pktObj2.propertyRead);

            // Check for reject
            if (tmpResp is RespTypeRejectPDU)
            {
                RespTypeRejectPDU tmpRej = tmpResp as RespTypeRejectPDU;

                // Only an unrecognized-service reject is looked into further; every other reject
                // reason throws.
                if (tmpRej._rejectReason == APDURejectPDU.REJECT_REASON.REJECT_REASON_UNRECOGNIZED_SERVICE)
                {
                    ConfirmProtocolServicesSupportedRead();
                    if (device.propertyProtocolServices.GetService(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_WRITE_PROP_MULTIPLE))
                    {
                        throw new ExceptionDiagFail("tpde00287 - Error: " + tmpRej.ToString());
                    }
                    else
                    {
                        MarkDiagnosticIgnore("tpde00288 - Device does not support Write Property Multiple, ignoring test");
                        return;
                    }
                }
                else
                {
                    throw new ExceptionDiagFail("tpde00289 - Invalid Error Response (Expecting Reject Reason Unrecognized Service : " + tmpResp.ToString());
                }
            }

            // Check for ERROR
            if (tmpResp is RespTypeErrorPDU)
            {
                RespTypeErrorPDU tmpErrPDU = tmpResp as RespTypeErrorPDU;
                // Both the class and the code must match. Either mismatch fails the test and
                // writes the input's original name back from pktObj1.
                if (tmpErrPDU.errorClass != MessageTypeApp.ERROR_CLASS.ERROR_CLASS_PROPERTY ||
                    tmpErrPDU.errorCode != MessageTypeApp.ERROR_CODE.ERROR_CODE_DUPLICATE_NAME)
                {
                    MarkDiagnosticFailed("tpde00224 - Error PDU was expected");
                    WriteBACnetPropertyResp(tstObjID1, PROPERTY_ID.PROP_OBJECT_NAME, pktObj1.propertyRead);
                    return;
                }


                MarkDiagnosticSuccess();
                return;
            }

            // Reached for any reply other than a reject or an Error PDU.
            MarkDiagnosticFailed("tpde00375 - Legitimate Error Response not received: " + tmpResp.ToString());
            return;
        }
    }
}
