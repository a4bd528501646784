using System;
using System.Windows.Forms;  // Used so we can draw windows.

using GUILibrary; // must do or MyTreeNode not listed.
using DiagnosticSupport; // Must do to access the diagnostic support things.
using BACnetLibrary;
using Reporters;

namespace Diagnostics
{
    /// <summary>
    /// Broadcasts a Who-Has for the device's own object name with no instance range, so the device
    /// must answer with an I-Have.
    /// </summary>
    public class BC_9_32_1_2_A_ObjectNameWithNoDeviceRange : Diagnostic
    {

        private String helpString = "http://wiki.example/wiki/index.php?title=BIT00000 - Template";

        public BC_9_32_1_2_A_ObjectNameWithNoDeviceRange(CommChannelBACnet bnm, myTreeNode deviceTreeNode) : base(bnm, deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.32.1.2-A", "Who-Has Object Name with no Device Range (Broadcast)", helpString);
        }

        protected override void Execute()
        {
            BACnetDatatypeCharacterString deviceName = ConfirmDeviceName();
            // If Who-Has is missing from the supported services, the diagnostic is marked ignored
            // rather than failed.
            if (!ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_WHO_HAS, false, false))
            {
                MarkDiagnosticIgnore("tpde00478 - Who-Has not supported by device, ignoring diagnostic");
                return;
            }
            Diagnostic.Log("Sending a Who-Has", true);
            // The queue is emptied before sending so that a packet left from earlier work is not
            // taken as the reply.
            this.ClearIncomingPacketQueue();

            // build and send packet
            BACnetOutPacket pkt = new BACnetOutPacket(new BACnetRouteBroadcastGlobal(device));
            pkt.SetApplicationMessageFunction(APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_WHO_HAS);
            pkt.SetObjectName(deviceName);
            pkt.EncodeAndSendPacket();

            // Now we expect an I-Have back.
            Diagnostic.Log("Expecting an I-Have", true);
            BACnetInPacket incomingPkt = WaitForPacket(5000);

            // Only the PDU type and the service choice decide the result. The object named in the
            // I-Have is not compared with the request.
            if (incomingPkt.messageAPDU.pduType == MessageTypeApp.PDU_TYPE.PDU_TYPE_UNCONFIRMED_SERVICE_REQUEST)   // <<- This HAD BETTER be an unconfirmed service request.
            {
                if (!(incomingPkt.messageAPDU.unconfirmedServiceChoice == APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_I_HAVE))
                {
                    MarkDiagnosticFailed("tpde00968 - Wrong unConfirmedServiceChoice in response: " + incomingPkt);
                    return;
                }
            }
            else
            {
                MarkDiagnosticFailed("tpde00969 - Unconfirmed Service Request not received: " + incomingPkt);
                return;
            }
            MarkDiagnosticSuccess();
        }
    }
}
