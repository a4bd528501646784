/*
 * Reads the device's Object_List at a fixed, very large array index and passes only on an Error
 * PDU with class Property and code Invalid_Array_Index. The request is sent once as ReadProperty
 * and its reply is matched by invoke ID, with a 5000 wait. Any other response type fails with the
 * received text, and so does an Error PDU carrying other values.
 */
using System;
using BACnetLibrary;
using BACnetErrorClasses = BACnetLibrary.MessageTypeApp.ERROR_CLASS;
using BACnetErrorCodes = BACnetLibrary.MessageTypeApp.ERROR_CODE;
using GUILibrary;
using BaseLibrary;
using DiagnosticSupport;

namespace Diagnostics
{
    public class BC_9_18_2_2_B_ReadPropVeryOutofRangeArrayIndex : Diagnostic
    {
        public BC_9_18_2_2_B_ReadPropVeryOutofRangeArrayIndex(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1",
                            "9.18.2.2-B",
                            "Read Property with a very out-of-range (32 bit) Array Index");
        }

        protected override void Execute()
        {
            // Send ReadProperty-Request to device for ObjectList with a very large Index
            BACnetOutPacket bnp = new BACnetOutPacket(device);

            bnp.SetDestinationAddress(device);

            bnp.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY);
            bnp.SetObjectID(device.bacnetDeviceObject.propObjectID);
            bnp.SetPropertyID(PROPERTY_ID.PROP_OBJECT_LIST);
            bnp = new BACnetOutPacket(device);

            bnp.SetDestinationAddress(device);

            bnp.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY);
            bnp.SetObjectID(device.bacnetDeviceObject.propObjectID);
            bnp.SetPropertyID(PROPERTY_ID.PROP_OBJECT_LIST);
            const int OutOfRangeIndex = 33554449;
            // The index is logged before sending, so the log shows exactly which index was
            // requested.
            Log(String.Format("Attempting to read Object List at index {0}", OutOfRangeIndex));
            bnp.SetIndex(OutOfRangeIndex);
            byte invokeID = bnp.EncodeAndSendConfirmedServicePacket();
            // Despite its name, this holds the reply to the large-index request.
            RespType responseFromIndex_0 = WaitForResponse(5000, true, false, false,invokeID);
            if (responseFromIndex_0 is RespTypeErrorPDU)
            {
                string s;
                // When the class or code differs, s receives text describing the mismatch for the
                // failure message.
                if (responseFromIndex_0.CheckErrorPDU(BACnetErrorClasses.ERROR_CLASS_PROPERTY,
                    BACnetErrorCodes.ERROR_CODE_INVALID_ARRAY_INDEX, out s))
                {
                    MarkDiagnosticSuccess();
                }
                else
                    MarkDiagnosticFailed("tpde00533 " + s);
            }
            else MarkDiagnosticFailed("tpde00262 - We were expecting an Error PDU but received: " + responseFromIndex_0);
        } // Execute
    }
}
