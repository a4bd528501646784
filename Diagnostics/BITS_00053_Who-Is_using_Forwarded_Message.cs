/*
 * Sends a global-broadcast Who-Is wrapped in a BVLL Forwarded-NPDU whose originating address is
 * this tool's own local UDP endpoint, then waits up to five seconds for an I-Am. The packet is
 * built on a global-broadcast route rather than on the device's own route. The test is skipped
 * when the device's top-level channel is not BACnet/IP.
 */
using System.Windows.Forms;
using BACnetLibrary;
using Reporters;
using DiagnosticSupport;
using GUILibrary;
using System.Net;
using Diagnostics;
using BaseLibrary;

namespace Diagnostics
{
    public class BITS_00053_Who_dashnospace_Is_using_Forwarded_Message : DiagnosticNew
    {
        public BITS_00053_Who_dashnospace_Is_using_Forwarded_Message(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        { }

        override protected void Execute()
        {

            Diagnostic.Log("Sending a simple Who-Is, Global Broadcast Address, via Forwarded Message, expecting an I-Am response.", true);

            //We want to be COMPLETELY in control of all node parameters for this global broadcast to be made..
            BACnetOutPacket pkt = new BACnetOutPacket(new BACnetRouteBroadcastGlobal(this.device));
   
           APDUUnconfirmedService bacnetMessage = new APDUUnconfirmedServiceRequestWhoIs(pkt);
            pkt.bacnetMessage = bacnetMessage;

            CommChannelBACnetIP ip = this.device.bacnetRoute.commChannel.topLevelChannel as CommChannelBACnetIP;
            if (ip == null)
            {
                this.MarkDiagnosticSkippingTest(string.Format("tpde00280 - Target Device {0} is not on an IP channel. Ignoring test.", device));
                return;
            }

            IPEndPoint ourEP = ip.udpComms.localIPEP;
            
                  // The forwarded header names our local IP endpoint as the original source, which
                  // is the address a device answering a Forwarded-NPDU replies to.
                  pkt.bvlcInfo = new BVLCinfoForwardedNPDU(new myIPEndPoint(ourEP));

                  // The NPCI destination is set to the global broadcast address explicitly, in
                  // addition to the broadcast route chosen above.
                  pkt.npci.dadr = new ADR_BROADCAST_GLOBAL();
           
       pkt.EncodeAndSendPacket(false, null);

            //Now wait for an I-Am response...
            ReqType resp = pktQueueToDiagnosticApplication.WaitForRequest(5000, false, false, false, (BACnetDevice)null, (APDUUnconfirmedService.UNCONFIRMED_SERVICE?)APDUUnconfirmedService.UNCONFIRMED_SERVICE.service_unconfirmed_i_am, null, null);

            Reports.MessageTodo("m0266 - The BIIR router responds with a Bcast IP address, I dont think it should.", ReleaseTarget.DEBUG5);

            // The wait above asks for an I-Am without naming a device. Any result whose type is
            // not ReqTypeError passes.
            if (resp is ReqTypeError)
            {
                MarkDiagnosticFailed("tpde00281 - Diagnostic failed: " + resp.ToString());
                return;
            }
            else MarkDiagnosticSuccess();
       
        }
    }
}
