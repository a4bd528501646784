/*
 * Sends a single Write Property Multiple request that holds two write specs. The first sets
 * Out_Of_Service to false on an analog output or analog input found on the device. The second
 * writes Null to Status_Flags of an object of the same type with a fixed instance number. The
 * device is expected to answer with an object-class unknown-object error. An unrecognized-service
 * reject leads to an ignore when the device does not list the service, or to a failure when it
 * does.
 */
using System;
using System.Collections.Generic;

using BACnetLibrary;
using GeneralLibrary;
using DiagnosticSupport;
using GUILibrary;

namespace Diagnostics
{
    public class BC_9_23_2_2_A_WritingMultiplePropertieswithanObjectAccessError : Diagnostic
    {
        public string helpString = "http://www.testwiki.example/wiki/index.php?title=BC 9.23.2.2";



        public BC_9_23_2_2_A_WritingMultiplePropertieswithanObjectAccessError(AppManager apm, CommChannelBACnet bnm, myTreeNode deviceTreeNode) :
            base(apm, bnm, deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.23.2.2", "Write Property Multiple - Properties with an Object Access Error", helpString);
        }

        protected override bool isWriteDiagnostic { get { return true; } }

        protected override void Execute()
        {

            if (!CheckWriteEnabled())
                return;

            List<BACnetEnums.OBJECT_TYPE> objList = new List<BACnetEnums.OBJECT_TYPE>();

            objList.Add(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_OUTPUT);
            objList.Add(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_INPUT);

            // If neither object type is found, the test is skipped or ignored depending on the
            // device type.
            BACnetDatatypeObjectIdentifier tstBACnetObject = FindFirstDesiredBACnetObject(objList);
            if (tstBACnetObject == null)
            {
                MarkDiagnosticSkipOrIgnoreAccordingToDeviceType("tpde00202 - Cannot find a suitable object to test with"); return;
            }

            // Both SetObjectID/SetPropertyID/SetValueToWrite groups are applied to this one packet
            // before a single EncodeAndSendPacket call.
            BACnetOutPacket pkt = new BACnetOutPacket(device, APDUConfirmedService.CONFIRMED_SERVICE.SERVICE_CONFIRMED_WRITE_PROP_MULTIPLE);
            pkt.SetDestinationAddress(device);
            pkt.SetObjectID(tstBACnetObject);
            pkt.SetPropertyID(PROPERTY_ID.PROP_OUT_OF_SERVICE);
            pkt.SetValueToWrite(new BACnetDatatypeBoolean(false));

            pkt.SetObjectID(new BACnetDatatypeObjectIdentifier(tstBACnetObject.objectType, 7798787u, true));
            pkt.SetPropertyID(PROPERTY_ID.PROP_STATUS_FLAGS);
            pkt.SetValueToWrite(new BACnetDatatypeNull());

            pkt.EncodeAndSendPacket(false);

            RespType rsp = WaitForResponse(5000);
            if (rsp is RespTypeRejectPDU)
            {
                RespTypeRejectPDU tmpRej = rsp as RespTypeRejectPDU;

                // Only this reject reason is handled here, and the supported-services list is read
                // only in this branch; every other reject or response goes on to the error check
                // below.
                if (tmpRej._rejectReason == APDURejectPDU.REJECT_REASON.REJECT_REASON_UNRECOGNIZED_SERVICE)
                {
                    ConfirmProtocolServicesSupportedRead();
                    if (device.propertyProtocolServices.GetService(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_WRITE_PROP_MULTIPLE))
                    {
                        throw new ExceptionDiagFail("tpde00290 - Error: " + tmpRej.ToString());
                    }
                    else
                    {
                        MarkDiagnosticIgnore("tpde00291 - Device does not support Write Property Multiple, ignoring test");
                        return;
                    }
                }
            }

            // The response must be an object-class unknown-object error before
            // MarkDiagnosticSuccess is called.
            CheckErrorPDUandMarkDiagnosticOnFail(rsp, MessageTypeApp.ERROR_CLASS.ERROR_CLASS_OBJECT, MessageTypeApp.ERROR_CODE.ERROR_CODE_UNKNOWN_OBJECT,true);

            MarkDiagnosticSuccess();
        }
    }
}
