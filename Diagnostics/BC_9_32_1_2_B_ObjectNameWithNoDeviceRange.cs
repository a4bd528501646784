using System;
using System.Windows.Forms;  // Used so we can draw windows.

using GUILibrary; // must do or MyTreeNode not listed.
using DiagnosticSupport; // Must do to access the diagnostic support things.
using BACnetLibrary;
using Reporters;

namespace Diagnostics
{
    /// <summary>
    /// Same Who-Has for the device's object name with no range, but sent to the device's own
    /// address instead of being broadcast.
    /// </summary>
    public class BC_9_32_1_2_B_ObjectNameWithNoDeviceRange : Diagnostic
    {

        private String helpString = "http://wiki.example/wiki/index.php?title=9.32.1.2";

        public BC_9_32_1_2_B_ObjectNameWithNoDeviceRange(CommChannelBACnet bnm, myTreeNode deviceTreeNode) : base(bnm, deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.32.1.2-B", "Who-Has Object Name with no Device Range (Directed)", helpString);
        }

        protected override void Execute()
        {
            BACnetDatatypeCharacterString deviceName = ConfirmDeviceName();
            if (!ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_WHO_HAS, false, false))
            {
                MarkDiagnosticIgnore("tpde00479 - Who-Has not supported by device, ignoring diagnostic");
                return;
            }

            // build and send packet
            BACnetOutPacket pkt = new BACnetOutPacket(device);
            // The destination is set to the device so that the request is directed, not broadcast.
            pkt.SetDestinationAddress(device);
            pkt.SetApplicationMessageFunction(APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_WHO_HAS);
            pkt.SetObjectName(deviceName);
            pkt.EncodeAndSendPacket();

            // Now we expect an I-Have back.
            BACnetInPacket incomingPkt = WaitForPacket(5000, null, false, false, true, null, device);

            // As in the broadcast variant, only the PDU type and the service choice are checked.
            // The contents of the I-Have are not examined.
            if (incomingPkt.messageAPDU.pduType == MessageTypeApp.PDU_TYPE.PDU_TYPE_UNCONFIRMED_SERVICE_REQUEST)   // <<- This HAD BETTER be an unconfirmed service request.
            {
                if (!(incomingPkt.messageAPDU.unconfirmedServiceChoice == APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_I_HAVE))
                {
                    MarkDiagnosticFailed("tpde00970 - Wrong unConfirmedServiceChoice in response");
                    return;
                }
            }
            else
            {
                MarkDiagnosticFailed("tpde00971 - Unconfirmed Service Request not received");
                return;
            }
            MarkDiagnosticSuccess();
        }
    }
}
