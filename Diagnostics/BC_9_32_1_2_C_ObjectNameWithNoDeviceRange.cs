using System;
using System.Windows.Forms;  // Used so we can draw windows.


using GUILibrary; // must do or MyTreeNode not listed.
using DiagnosticSupport; // Must do to access the diagnostic support things.
using BACnetLibrary;
using Reporters;

namespace Diagnostics
{
    /// <summary>
    /// Broadcasts a Who-Has for an object name the device is assumed not to have, so silence is the
    /// pass.
    /// </summary>
    public class BC_9_32_1_2_C_ObjectNameWithNoDeviceRange : Diagnostic
    {

        

        private String helpString = "http://wiki.example/wiki/index.php?title=9.32.1.2";



        public BC_9_32_1_2_C_ObjectNameWithNoDeviceRange(CommChannelBACnet bnm, myTreeNode deviceTreeNode) : base(bnm, deviceTreeNode)
        {
                
                ConfigureDiagnosticLabels("BC 135.1", "9.32.1.2-C", "Who-Has Unknown Object Name with no Device Range", helpString);
                                                    
            // Most of the run time is the 5 s wait for an I-Have.
            approximateDurationSeconds = 6;
        }

        protected override void Execute()
        {
            // Cleared first so that an I-Have left over from an earlier test is not read as a
            // reply to this one.
            ClearIncomingPacketQueue();

            // Make sure we didn't get knocked offline...
            if (!CheckStillOnline()) return;

            // build and send packet
            BACnetOutPacket pkt = new BACnetOutPacket(new BACnetRouteBroadcastGlobal(device));
            pkt.SetApplicationMessageFunction(APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_WHO_HAS);
            pkt.SetObjectName(new BACnetDatatypeCharacterString(BACnetDatatypeCharacterString.BACnetEncoding.CHARACTER_ANSI_X34, "Zelda adleZ"));
            pkt.EncodeAndSendPacket();

            RespType incomingRspType = pktQueueToDiagnosticApplication.WaitForResponse(5000, true, false,
                withCorrectAPDU: APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_I_HAVE);

            // A timeout is the only pass. Any I-Have within 5 s fails, even one naming a different
            // object.
            if (incomingRspType is RespTypeTimeout)
            {
                MarkDiagnosticSuccess();
            }
            else
            {
                MarkDiagnosticFailed("tpde00634 - Timeout expected");
            }
        }
    }
}
