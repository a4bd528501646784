/*
 * Reads the device's Object_List at index 0 to learn its length N, then reads index N+1 and passes
 * only if the device answers with a Property / Invalid_Array_Index Error PDU. Each request is
 * built on a fresh packet addressed to the device, and each reply is matched by invoke ID with a
 * 5000 wait. If the first reply is not a complex ack, the test fails and the second request is
 * never sent.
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
    public class BC_9_18_2_2_A_ReadPropOutofRangeArrayIndex : Diagnostic
    {
        public BC_9_18_2_2_A_ReadPropOutofRangeArrayIndex(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1",
                            "9.18.2.2-A",
                            "Read Property with slightly out-of-range Array Index");
        }

        protected override void Execute()
        {
            // Send ReadProperty-Request to device for ObjectList with Index = 0
            BACnetOutPacket bnp = new BACnetOutPacket(device);

            bnp.SetDestinationAddress(device);

            bnp.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY);
            bnp.SetObjectID(device.bacnetDeviceObject.propObjectID);
            bnp.SetPropertyID(PROPERTY_ID.PROP_OBJECT_LIST);
            bnp.SetIndex(0);
            byte invokeID = bnp.EncodeAndSendConfirmedServicePacket();
            BACnetInPacket bip = WaitForPacket(5000, invokeID);

            // Only TIMEOUT ends the test here; any other decode status goes on to
            // ResponseAllocator.
            switch (bip.decodeStatus)
            {
                case BACnetInPacket.RESPONSE_STATUS.OK:
                    break;

                case BACnetInPacket.RESPONSE_STATUS.TIMEOUT:
                    MarkDiagnosticFailed("tpde00986 - Timeout");
                    return;
            }

            // Converts the raw packet into a typed response so that its kind can be tested.
            RespType responseFromIndex_0 = bip.ResponseAllocator();

            if (!(responseFromIndex_0 is RespTypeComplexAck))
            {
                MarkDiagnosticFailed("tpde00646 - Expecting Complex Ack, not: " + responseFromIndex_0);               
            }
            else
            {
                // Send ReadProperty-Request to device for ObjectList[N+1]
                int ObjectListLength = bip.GetIntFromPacket();
                // Cleared so the reply to the index-0 read cannot be taken as the answer to the
                // second request.
                ClearIncomingPacketQueue();
                bnp = new BACnetOutPacket(device);

                bnp.SetDestinationAddress(device);

                bnp.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY);
                bnp.SetObjectID(device.bacnetDeviceObject.propObjectID);
                bnp.SetPropertyID(PROPERTY_ID.PROP_OBJECT_LIST);
                bnp.SetIndex(ObjectListLength + 1);
                byte invokeID2 = bnp.EncodeAndSendConfirmedServicePacket();
                // Despite its name, the variable now holds the reply to the N+1 request.
                responseFromIndex_0 = WaitForResponse(5000, true,false,false, invokeID2);

                if (responseFromIndex_0 is RespTypeErrorPDU)
                {
                    string s;
                    // When the class or code differs, s receives text describing the mismatch, and
                    // that text goes into the failure message.
                    if (responseFromIndex_0.CheckErrorPDU(BACnetErrorClasses.ERROR_CLASS_PROPERTY,
                        BACnetErrorCodes.ERROR_CODE_INVALID_ARRAY_INDEX, out s))
                    {
                        MarkDiagnosticSuccess();
                    }
                    else
                        MarkDiagnosticFailed("tpde00843 " + s);
                }
                else MarkDiagnosticFailed("tpde00844 - We were expecting an Error PDU but received: " + responseFromIndex_0);

            }
        } // Execute
    }
}
