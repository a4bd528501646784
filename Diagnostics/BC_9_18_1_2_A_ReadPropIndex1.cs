/*
 * Reads the device's Object_List at array index 1 with a ReadProperty request and passes if the
 * reply decodes as an object-list property. Setters describe the request, and one call encodes and
 * sends it and returns the invoke ID. WaitForPacket then matches the reply by that ID, waiting up
 * to 5000.
 */
using System;
using BACnetLibrary;
using GUILibrary;
using BaseLibrary;

namespace Diagnostics
{
    public class BC_9_18_1_2_A_ReadPropIndex1: Diagnostic
    {
        string helpString = "http://www.devicewiki.example/wiki/index.php?title=BC 9.18.1.2";

        public BC_9_18_1_2_A_ReadPropIndex1(CommChannelBACnet bnm, myTreeNode deviceTreeNode)
            : base(bnm, deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1",
                            "9.18.1.2",
                            "Read Property with Index 1",
                            helpString);
        }

        protected override void Execute()
        {
            // Clearing first stops an earlier reply from being matched to this request.
            ClearIncomingPacketQueue();

            BACnetOutPacket bnp = new BACnetOutPacket(device);

            bnp.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY);

            bnp.SetObjectID(device.bacnetDeviceObject.propObjectID);
            bnp.SetPropertyID(PROPERTY_ID.PROP_OBJECT_LIST);

            // DS-RP-A
            // test to perform:
            //      1. Send ReadProperty-Request to device for ObjectList with Index = 1
            //      2. Check that ACK comes back

            bnp.SetIndex(1);
            byte invokeID = bnp.EncodeAndSendConfirmedServicePacket();
            BACnetInPacket bip = WaitForPacket(5000, invokeID);

            // Only TIMEOUT ends the test here; any other decode status falls through to the
            // property type check below.
            switch (bip.decodeStatus)
            {
                case BACnetInPacket.RESPONSE_STATUS.OK:
                    break;

                case BACnetInPacket.RESPONSE_STATUS.TIMEOUT:
                    MarkDiagnosticFailed("tpde00984 - Timeout");
                    return;
            }

            // The as cast yields null when the reply carries no property or a property of another
            // type, such as from an error reply, so both cases fail below.
            BACnetPropertyObjectList propRead = bip.bacnetProperty as BACnetPropertyObjectList;

            if (propRead == null)
            {
                MarkDiagnosticFailed("tpde00703 - Unexpected responseType in BACnet response (We were expecting an Object List)");
                return;
            }
            MarkDiagnosticSuccess();
        } // Execute
    }
}
