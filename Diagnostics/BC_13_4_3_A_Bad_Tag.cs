/*
 * Sends the device a ReadProperty request whose property identifier is encoded under context tag 2
 * instead of tag 1, then grades how the device rejects it. The packet is built by hand in a fixed
 * order: network header, APDU header, object ID under tag 0, the misplaced property tag, then
 * finalize and send. A Reject PDU with INVALID_TAG passes. Four other parameter-related reject
 * reasons are marked with MarkDiagnosticNotBITSrecommended. Any other reject reason, a timeout or
 * any other response type fails the test.
 */
using System;
using System.Windows.Forms;
using BACnetLibrary;
using GUILibrary;
using BaseLibrary;

namespace Diagnostics
{
    public class BC_13_4_3_A_Bad_Tag : Diagnostic
    {
        string helpString = "http://www.devicewiki.example/wiki/index.php?title=BC 13.4.3 Bad Tag Diagnostic";

        /// <summary>
        /// Registers the standard reference, clause and title shown for this diagnostic, along with
        /// its help string.
        /// </summary>
        public BC_13_4_3_A_Bad_Tag(CommChannelBACnet bnm, myTreeNode device)
            : base(bnm, device)
        {
            ConfigureDiagnosticLabels("BC 135.1", "13.4.3", "Bad Tag Diagnostic", helpString);
        }

        protected override void Execute()
        {
            // before sending out a new packet, clear the incoming packet queue so we don't get an old response
            ClearIncomingPacketQueue();

            BACnetOutPacket outPacket = new BACnetOutPacket(device, APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY);
            // Encoding is order dependent: NPCI first, then the APDU header, then the
            // context-tagged parameters, and FinalizeEncoding last before SendPacket.
            outPacket.npci.Encode();
            outPacket.EncodeAPDUheader();
            outPacket.EncodeContextTag(0, device.bacnetDeviceObject.propObjectID); // Object ID
            Log("Sending a Read Property where the Tag number is 2, not 1 as expected, should receive a 'Reject PDU' as a result");
            // Tag 2 here leaves the request with no tag 1 property identifier, which is the
            // malformation this test exercises.
            outPacket.EncodeContextTag(2, PROPERTY_ID.PROP_OBJECT_TYPE); // Property
            outPacket.FinalizeEncoding();
            outPacket.SendPacket();

            // validate that we receive a Reject PDU
            RespType response = WaitForResponse(device.timeout);
            // The wait uses the device's own timeout setting rather than a fixed value.
            if (response is RespTypeTimeout) MarkDiagnosticFailed("tpde00743 - Expecting a Reject PDU, but received a timeout");
            else if (response is RespTypeRejectPDU)
            {
                if (response.CheckRejectReason(APDURejectPDU.REJECT_REASON.INVALID_TAG))
                {
                    Log("Received: " + response, true);
                    MarkDiagnosticSuccess();
                }
                else if (response.CheckRejectReason(APDURejectPDU.REJECT_REASON.MISSING_REQUIRED_PARAMETER) ||
                    response.CheckRejectReason(APDURejectPDU.REJECT_REASON.INVALID_PARAMETER_DATA_TYPE) ||
                    response.CheckRejectReason(APDURejectPDU.REJECT_REASON.TOO_MANY_ARGUMENTS) ||
                    response.CheckRejectReason(APDURejectPDU.REJECT_REASON.INCONSISTENT_PARAMETERS))
                {
                    Log("Received: " + response, true);
                    MarkDiagnosticNotBITSrecommended("tpde00278 - Although this test will pass BTL, the more accurate INVALID_TAG error is recommended rather than " + response.ToString());
                }
                else // rejected PDUs received
                {
                    string s;
                    // This second call exists only to fill s with a reason text for the failure
                    // message; its boolean result is not used.
                    response.CheckRejectReason(APDURejectPDU.REJECT_REASON.INVALID_TAG, out s);
                    MarkDiagnosticFailed("tpde00531 - " + s);
                }
            }
            else MarkDiagnosticFailed("tpde00532 - Wrong response received, expected RejectPDU but received: " + response.ToString());
        }
    }
}
