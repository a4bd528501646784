using System;
using System.Linq;  // Needed for LINQ sequence length function.
using System.Windows.Forms;  // Used so we can draw windows.

using GUILibrary; // must do or MyTreeNode not listed.
using DiagnosticSupport; // Must do to access the diagnostic support things.
using BACnetLibrary;
using Reporters;

namespace Diagnostics
{
    // This class will execute read property with an oversize offset index
    public class BITS_00100_ReadPropertyIndexOversize : Diagnostic
    {
        public BITS_00100_ReadPropertyIndexOversize(myTreeNode device) : base(device)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00100", "Read Property With Oversize Index");
        }

        /// <summary>
        /// Reads Object_List with an array index that is enlarged after encoding. A Reject for
        /// invalid parameter data type passes. An invalid-array-index Error passes. A Complex-ACK
        /// passes if it yields an integer.
        /// </summary>
        protected override void Execute()
        {
            BACnetOutPacket pkt;  // temporary packet variable.
            BACnetInPacket incomingPkt;

// 1. Clear incoming queue.
ClearIncomingPacketQueue();

// 2. Construct and send packet.
pkt = new BACnetOutPacket(device);
pkt.SetDestinationAddress(device);
pkt.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.SERVICE_CONFIRMED_READ_PROPERTY);
pkt.SetObjectID(device.bacnetDeviceObject.propObjectID);
pkt.SetPropertyID(PROPERTY_ID.PROP_OBJECT_LIST);
// 0 is a valid index, which OversizeIndex then enlarges in the built packet.
pkt.SetIndex((Int32)0);  // This is valid but will be oversized later on.
pkt.OversizeIndex();  // This is the function that will oversizes the index of the request after the packet is constructed.
pkt.EncodeAndSendPacket();

// 3. Wait for response packet.
incomingPkt = WaitForPacket();

// 4. Check for status return values
switch (incomingPkt.decodeStatus)
{
// Other decode statuses fall through, and the response is still classified below.
case BACnetInPacket.RESPONSE_STATUS.RESPONSE_OK:// All is good here
break;
case BACnetInPacket.RESPONSE_STATUS.RESPONSE_TIMEOUT:  // Timeout status
MarkDiagnosticFailed("tpde00973 - Timeout");
return;
}

// 5. Figure out what we got.
RespType incomingRspType = incomingPkt.ResponseAllocator();

// 6. Decision tree on what to do with packet information.
if (incomingRspType is RespTypeRejectPDU)
{
    if ((incomingRspType as RespTypeRejectPDU)._rejectReason == APDURejectPDU.REJECT_REASON.REJECT_INVALID_PARAMETER_DATA_TYPE)
    {
    MarkDiagnosticSuccess();
    }
    else MarkDiagnosticFailed("tpde00833 - Reject response received, but not the right reason given: " + incomingRspType);
}
else if (!(incomingRspType is RespTypeComplexAck))
{
    string theReply;
    if (!(incomingRspType.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.BACnetProperty, MessageTypeApp.ERROR_CODE.BACNET_ERR_CODE_INVALID_ARRAY_INDEX,
    out theReply)))
    {MarkDiagnosticFailed("tpde00834 - Incorrect response received: " + incomingRspType);}
    else
    {
        MarkDiagnosticSuccess();
    }
}
else 
{
    try
    {
// On a Complex-ACK the returned length is reported with success. A decode exception goes to
// MessagePanic and marks no result.
Int32 arrayLen = incomingPkt.GetIntFromPacket();
MarkDiagnosticSuccess("Array Length = " + arrayLen);
    }
    catch (Exception xcp)
    {
        Reports.MessagePanic("m1383", xcp); }
}
 
        }
    }
}
