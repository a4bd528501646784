using System;
using System.Collections.Generic;
using System.Linq;  // Needed for LINQ sequence length function.
using System.Windows.Forms;  // Used so we can draw windows.

using GUILibrary; // must do or MyTreeNode not listed.
using DiagnosticSupport; // Must do to access the diagnostic support things.
using BACnetLibrary;
using Reporters;



namespace Diagnostics
{
    // This class will execute a BITS default diagnostic for structured object list
    public class BITS_00020_StructuredObjectRead : Diagnostic
    {
        private String helpString = "http://wiki.example/wiki/index.php?title=BIT00020";

        public BITS_00020_StructuredObjectRead(CommChannelBACnet bnm, myTreeNode deviceTreeNode) : base(bnm, deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00020", "Structured Object List Read", helpString);
        }

        protected override void Execute()
        {
            BACnetOutPacket pkt;

            // 1. Clear packet queue
            ClearIncomingPacketQueue();

            // 2. Construct and send packet
            pkt = new BACnetOutPacket(device);
            Diagnostic.Log("Test Read Property of Structured Object List", true);
            pkt.SetDestinationAddress(device);
            pkt.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.SERVICE_CONFIRMED_READ_PROPERTY);
            pkt.SetObjectID(device.bacnetDeviceObject.propObjectID);
            pkt.SetPropertyID(PROPERTY_ID.PROP_STRUCTURED_OBJECT_LIST);
            pkt.EncodeAndSendPacket();

            // 3. Wait for response packet
            BACnetInPacket incomingPkt = WaitForPacket();

            // 4. Check for status return values
            switch (incomingPkt.decodeStatus)
            {
                case BACnetInPacket.RESPONSE_STATUS.RESPONSE_OK:// All is good here
                    break;
                case BACnetInPacket.RESPONSE_STATUS.RESPONSE_TIMEOUT:  // Timeout status
                    MarkDiagnosticFailed("tpde00972 - Timeout");
                    return;
            }

            // 5. Figure out what came back
            if (incomingPkt.messageAPDU == null) // This is really a fatal error, as we want an APDU here
            {
                // Without an APDU nothing further is decoded, and the diagnostic is failed.
                MarkDiagnosticFailed("tpde00401 - Expecting an APDU");
            }
            else
            {
                RespType incomingRspType = incomingPkt.ResponseAllocator();

                if (incomingRspType is RespTypeComplexAck)
                {
                    // as gives null when the decoded property is some other type, which fails
                    // below.
                    BACnetPropertyStructuredObjectList soList = incomingRspType.GetBACnetProperty() as BACnetPropertyStructuredObjectList;
                    if (soList == null)
                    {
                        MarkDiagnosticFailed("tpde00635 - Returned Property was not a Structured Object List");
                        return;
                    }
                    MarkDiagnosticSuccess();
                }
                else if (CheckErrorPDU(incomingPkt, MessageTypeApp.ERROR_CLASS.BACnetProperty, MessageTypeApp.ERROR_CODE.BACNET_ERR_CODE_UNKNOWN_PROPERTY, true))
                {
                    MarkDiagnosticSuccess();
                }
                else
                {
                    // Any other reply is reported and marked as a program error, not as a device
                    // failure.
                    Reports.MessageTodoBecauseSomeoneInTheFieldGotHere("m1092 - " + incomingPkt.ToString());
                    MarkDiagnosticProgramError("m0294 - Still need to implement this case");
                }
            }
        }
    }
}
