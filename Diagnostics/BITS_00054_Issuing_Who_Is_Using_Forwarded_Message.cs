/*
 * Sends a global-broadcast Who-Is inside a BVLL Forwarded-NPDU that carries this tool's local IP
 * endpoint. It then judges the outcome by the kind of IP channel the device is reached over. On a
 * BBMD channel, any answer within five seconds fails. On a Foreign Device client channel, any
 * outcome passes. On any other IP channel, a timeout fails. The test is skipped when the top-level
 * channel is not BACnet/IP.
 */
using System.Net;
using System.Windows.Forms;
using BACnetLibrary;

using GUILibrary;
using DiagnosticSupport;
using Diagnostics;
using Reporters;
using BaseLibrary;


namespace Diagnostics
{
    public class BITS_00054_Issuing_WhoǂIs_Using_Forwarded_Message : DiagnosticNew
    {
        public BITS_00054_Issuing_WhoǂIs_Using_Forwarded_Message(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        { }

        override protected void Execute()
        {
            //We want to be COMPLETELY in control of all node parameters for this global broadcast to be made..
            BACnetOutPacket pkt = new BACnetOutPacket(new BACnetRouteBroadcastGlobal(this.device));
            
            pkt.SetApplicationMessageFunction(APDUUnconfirmedService.UNCONFIRMED_SERVICE.service_unconfirmed_who_is);

            CommChannelBACnetIP ip = this.device.bacnetRoute.commChannel.topLevelChannel as CommChannelBACnetIP;
            if (ip == null)
            {
                this.MarkDiagnosticSkippingTest(string.Format("tpde00304 - Not on an IP channel"));
                return;
            }
       
            IPEndPoint ourEP = ip.udpComms.localIPEP;
            // Here the NPCI destination is left as the global-broadcast route sets it; only the
            // BVLL header is replaced.
            pkt.bvlcInfo = new BVLCinfoForwardedNPDU(ourEP);
            pkt.EncodeAndSendPacket(false, null);

            //Now wait for an I-Am response...
            ReqType resp = pktQueueToDiagnosticApplication.WaitForRequest(5000, true, false, false);

            // The channel type checked here is the same top-level channel the originating endpoint
            // was taken from.
            if (ip is CommChannelBACnetBBMD)
            {
                if (!(resp is ReqTypeTimeout))
                {
                    MarkDiagnosticFailed("tpde01310 - Unexpected response: " + resp);
                    Reporters.Reports.MessageTodo("m1757 - review this occurrence");
                    return;
                }
  
            }
            else if (ip is CommChannelBACnetFDClient)
            {
            }
            else
            {
                if (resp is ReqTypeTimeout)
                {
                    MarkDiagnosticFailed("tpde01442 - Unexpected timeout occurred");
                    return;
                }
                else Diagnostic.Log("Expected response received : " + resp, true);
            }

            MarkDiagnosticSuccess();

        }

    }

}
