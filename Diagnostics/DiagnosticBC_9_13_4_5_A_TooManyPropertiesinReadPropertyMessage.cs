/*
 * Builds a ReadProperty request by hand that carries two property identifiers under context tag 1
 * instead of one. It sends the request to the device under test and waits up to five seconds for
 * the reply. The test passes only when the device answers with a Reject PDU whose reason is
 * too-many-arguments or invalid-tag. Any other PDU type, or a Reject with another reason, fails
 * the test, and a timeout fails with its own message. All other exceptions propagate to the
 * caller.
 */
using System.Threading;
using BACnetLibrary;
using Reporters;
using BaseLibrary;
using GUILibrary;

namespace Diagnostics
{
    /// <summary>
    /// BC 9.13.4.5-A - Too Many Properties in Read Property Message
    /// 
    /// </summary>
    public class BC_9_13_4_5_A_TooManyPropertiesinReadPropertyMessage : Diagnostic
    {
        private string helpString = "http://wiki.diagtool.example/index.php?title=BIT00020";
        //*************************************************
        public BC_9_13_4_5_A_TooManyPropertiesinReadPropertyMessage(CommChannelBACnet bnm, myTreeNode device)
            : base(bnm, device)
        {
            // Setup the labels for this Diagnostic.
            base.ConfigureDiagnosticLabels("BC 135.1", "9.13.4.5-A", "Too Many Properties in Read Property Message", helpString);
        }
        //*************************************************
        protected override void Execute()
        {
            try
            {
                // Clearing the queue first stops an earlier, unrelated packet from being taken as
                // the reply to this request.
                base.ClearIncomingPacketQueue();
                BACnetOutPacket opkt = new BACnetOutPacket(base.device);
                opkt.npci.dadr = ADR.Factory(base.device); // This will cause a vmac address to be selected if neccessary.
                opkt.messageAPDU = (MessageTypeApp)APDUconfirmedServiceRequest.Factory(opkt, APDUConfirmedService.CONFIRMED_SERVICE.SERVICE_CONFIRMED_READ_PROPERTY);
                // The encoding calls follow the order of the fields on the wire: network header,
                // then APDU header, then the service arguments, then finalization before sending.
                opkt.npci.Encode();
                opkt.messageAPDU.EncodeAPDUheader();
                opkt.EncodeContextTag(0, device.bacnetDeviceObject.propObjectID);
                opkt.EncodeContextTag(1, PROPERTY_ID.PROP_OBJECT_TYPE);
                // Tag 0 carries the device's object identifier and tag 1 the property; this second
                // tag-1 entry is the surplus argument the device is expected to reject.
                opkt.EncodeContextTag(1, PROPERTY_ID.PROP_OBJECT_IDENTIFIER);
                opkt.FinalizeEncoding();
                opkt.SendPacket();
                // Wait 5 seconds for a response.
                BACnetInPacket inPkt = base.WaitForPacket(5000);

                if (inPkt.messageAPDU.pduType == MessageTypeApp.PDU_TYPE.PDU_TYPE_REJECT)
                {
                    // This is what we are expecting to see
                    if (inPkt.messageAPDU.pduRejectReason == APDURejectPDU.REJECT_REASON.REJECT_REASON_TOO_MANY_ARGUMENTS || inPkt.messageAPDU.pduRejectReason == APDURejectPDU.REJECT_REASON.REJECT_REASON_INVALID_TAG)
                        this.MarkDiagnosticSuccess();
                    else
                        this.MarkDiagnosticFailed("tpde00980 - Reject PDU OK, but reason not OK");
                }
                else
                {
                    // Any non-Reject reply fails here, including a normal ComplexAck that ignored
                    // the extra property.
                    this.MarkDiagnosticFailed("tpde00981 - Reject PDU expected");
                }
            }
            catch (System.TimeoutException)
            {
                // A timeout while waiting for the reply is reported as a failure rather than
                // propagated.
                this.MarkDiagnosticFailed("tpde00982 - Timeout");
            }
            catch
            {
                throw;
            }
        }
    }
}
