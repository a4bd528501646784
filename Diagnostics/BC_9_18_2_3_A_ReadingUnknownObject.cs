/*
 * Asks for the Object_Name of a Device object whose instance is one above the device's own, or one
 * below at the top of the range. The test passes only if the reply is an Error PDU with class
 * Object and code Unknown_Object. ExecuteHelper takes the confirmed service to use, and Execute
 * runs it with ReadProperty. The reply is matched by invoke ID with a 5000 wait, and any other
 * response type fails.
 */
using System;
using BACnetLibrary;
using BACnetErrorClasses = BACnetLibrary.MessageTypeApp.ERROR_CLASS;
using BACnetErrorCodes = BACnetLibrary.MessageTypeApp.ERROR_CODE;
using BaseLibrary;
using DiagnosticSupport;
using GUILibrary;
using Reporters;

namespace Diagnostics
{
    public class BC_9_18_2_3_A_ReadingUnknownObject : Diagnostic
    {
        string helpString = "http://www.devicewiki.example/wiki/index.php?title=BC 9.18.2.3";

        public BC_9_18_2_3_A_ReadingUnknownObject(CommChannelBACnet bnm, myTreeNode deviceTreeNode)
            : base(bnm, deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1",
                            "9.18.2.3",
                            "Reading Unknown Object",
                            helpString);
        }

        protected override void Execute()
        {
            ExecuteHelper(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY);
        }

        protected void ExecuteHelper(APDUConfirmedService.CONFIRMED_SERVICE serviceToTest)
        {
            BACnetOutPacket bnp = new BACnetOutPacket(device);


            // DS-RP-A
            // test to perform:
            //      1. Send request to device for Object_Name with Object Identifier = 
            //         (8, X +1), an unknown object identifier, where X is the device's
            //         own instance (X - 1 if X + 1 is out of range).
            //      2. Check that error comes back

            bnp.SetDestinationAddress(device);

            bnp.SetApplicationMessageFunction(serviceToTest);

            // For example, a device at instance 1000 is asked about instance 1001; if X+1 is not
            // below BACNET_MAX_INSTANCE, X-1 is used instead so the ID stays in range.
            uint instanceToMatch = device.bacnetDeviceObject.propObjectID.objectInstance+1;
            if (!(instanceToMatch < BACnetEnums.BACNET_MAX_INSTANCE))
                instanceToMatch = device.bacnetDeviceObject.propObjectID.objectInstance-1;

            // The type stays DEVICE, so the request names a Device object other than the one being
            // asked.
            BACnetPropertyObjectIdentifier inappropriateObjectID =
                new BACnetPropertyObjectIdentifier(BACnetEnums.OBJECT_TYPE.DEVICE, instanceToMatch);

            bnp.SetObjectID(inappropriateObjectID);
            bnp.SetPropertyID(PROPERTY_ID.PROP_OBJECT_NAME);

            byte invokeID = bnp.EncodeAndSendConfirmedServicePacket();
            RespType r = WaitForResponse(5000, true, false, false,invokeID);
            if (r is RespTypeErrorPDU)
            {
                string s;
                // On a class or code mismatch, s receives text describing the mismatch for the
                // failure message.
                if (r.CheckErrorPDU(BACnetErrorClasses.ERROR_CLASS_OBJECT,
                    BACnetErrorCodes.ERROR_CODE_UNKNOWN_OBJECT, out s))
                {
                    MarkDiagnosticSuccess();
                }
                else
                    MarkDiagnosticFailed("tpde00534 " + s);
            }
            else MarkDiagnosticFailed("tpde00263 - We were expecting an Error PDU but received: " + r);
        } // Execute
    }
}
