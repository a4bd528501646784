using System;
using BACnetLibrary;
using GUILibrary;
using BaseLibrary;

namespace Diagnostics
{
    /// <summary>
    /// Sends a ReadProperty that carries only the object identifier and no property identifier. It
    /// expects a Reject PDU with reason Missing Required Parameter.
    /// </summary>
    public class BC_13_4_4_A_MissingRequiredParameter : Diagnostic
    {
        string helpString = "http://www.devicewiki.example/wiki/index.php?title=BC 13.4.4 Missing Required Parameter";

        public BC_13_4_4_A_MissingRequiredParameter(CommChannelBACnet bnm, myTreeNode device)
            : base(bnm, device)
        {
            ConfigureDiagnosticLabels("BC 135.1", "13.4.4", "Missing Required Parameter", helpString);
        }

        protected override void Execute()
        {
            // before sending out a new packet, clear the incoming packet queue so we don't get an old response
            ClearIncomingPacketQueue();

            BACnetOutPacket outPacket = new BACnetOutPacket(device, APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY);
            // The APDU is encoded by hand, header then context tag 0 only, so the required
            // property identifier is left out. A helper that filled it in would defeat the test.
            outPacket.EncodeAPDUheader();
            outPacket.EncodeContextTag(0, device.bacnetDeviceObject.propObjectID); // Object ID
            Log("Sending a Read Property with no Property Identifier, should receive a 'Reject PDU' (Missing Required Parameter) as a result");
            outPacket.FinalizeEncoding();
            outPacket.SendPacket();

            // validate that we receive a Reject PDU
            RespType response = WaitForResponse(device.timeout);
            // A timeout fails. A Reject with the expected reason passes, and a Reject with another
            // reason fails with the reason text. Any other response fails.
            if (response is RespTypeTimeout) MarkDiagnosticFailed("tpde01803 - Expecting a Reject PDU, but received a timeout");
            else if (response is RespTypeRejectPDU)
            {
                string s;
                if (response.CheckRejectReason(APDURejectPDU.REJECT_REASON.MISSING_REQUIRED_PARAMETER, out s))
                {
                    Log("Received: " + response, true);
                    MarkDiagnosticSuccess();
                }
                else
                {
                    MarkDiagnosticFailed("tpde01804 - " + s);
                }
            }
            else MarkDiagnosticFailed("tpde01805 - Wrong response received, expected RejectPDU but received: " + response.ToString());
        }
    }
}
