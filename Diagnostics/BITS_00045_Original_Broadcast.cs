/*
 * Verifies that a device reached over a registered Foreign Device connection answers a plain
 * Who-Is but ignores Who-Is requests wrapped in three BVLL functions. Execute returns early unless
 * the route's channel is a BBMD channel, then confirms that an I-Am follows a normal Who-Is. It
 * then calls RunOneTest once for each BVLC function. RunOneTest builds the packet header by hand,
 * pauses, and drains the diagnostic's request queue, throwing ExceptionDiagFail on any I-Am.
 * Success is marked only if none of the three calls throws.
 */
using System;
using System.Windows.Forms;
using BACnetLibrary;
using Reporters;
using Diagnostics;
using GUILibrary;
using System.Threading;


namespace Diagnostics
{
    public class BITS_00045_Original_Broadcast : DiagnosticSupport.DiagnosticOld
    {
        private string helpString = "http://www.fenlara.example/wiki/index.php?title=BIT00044";

        public BITS_00045_Original_Broadcast(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            base.ConfigureDiagnosticLabels("BITS", "BIT00045", "Check that a Foreign Device does not respond to inappropriate BVLL messages", helpString);
        }

        override protected void Execute()
        {
            // The as-cast yields null for any other channel type, and that null is the only check
            // that the device is registered as a Foreign Device.
            CommChannelBACnetBBMD bbmdIfRegistered = (this.device.bacnetRoute.commChannel as CommChannelBACnetBBMD);
            if (bbmdIfRegistered == null)
            {
                MarkDiagnosticIgnore("This diagnostic is for registered Foreign Devices only");
                return;
            }

            Diagnostic.Log("First, confirm that the IUT responds to a Who-Is on the Foreign Device connection", true);

            Diagnostic.Log("Sending Who-Is on Foreign Device Connection", true);
            device.SendWhoIs();

            Diagnostic.Log("Waiting for expected response", true);
            // Any result other than an I-Am fails the test before the negative checks run, because
            // a silent device would pass those checks anyway.
            ReqType resp = base.WaitForRequest(5000,true,false,false);

            if (!(resp is ReqTypeIAm))
            {
                MarkDiagnosticFailed("tpde00608 - Expected I-Am from registered Foreign Device not received.");
                return;
            }
            else
            {
                Diagnostic.Log("Expected I-Am Received", true);
            }

            //Run three one-test subroutines
            RunOneTest(BVLC_FUNCTION.BVLC_ORIGINAL_BROADCAST_NPDU, "an Original Broadcast");
            RunOneTest(BVLC_FUNCTION.BVLC_ORIGINAL_UNICAST_NPDU, "an Original Unicast");
            RunOneTest(BVLC_FUNCTION.BVLC_DISTRIBUTE_BROADCAST_TO_NETWORK, "a Distribute Broadcast to Network");

            //Success!!!
            base.MarkDiagnosticSuccess();
        }

        /// <summary>
        /// Sends one Who-Is under the given BVLC function. It passes only if no I-Am is among the
        /// requests queued after a one-second pause.
        /// </summary>
        private void RunOneTest(BVLC_FUNCTION testFunc, string testString)
        {
            Diagnostic.LogStepReset();

          

            Diagnostic.Log("Sending a Who-Is as " + testString + ". We do NOT expect a response.", true);

            BACnetOutPacket product = new BACnetOutPacket(base.device, APDUUnconfirmedService.UNCONFIRMED_SERVICE.service_unconfirmed_who_is);
            //BVLL header
            product.bbuf.AddByte((byte)BVLC_TYPE.BACNET_IP_TYPE);
            product.bbuf.AddByte((byte)testFunc);
            product.bvlcInfo.bvlcLengthPosition = product.bbuf.ptr;
            product.bbuf.ptr += 2; //BVLL length gets filled out later by OutPacket.
            product.bvlcInfo.started = true;

            product.npci.Encode();
            product.bacnetMessage.Encode();
            product.FinalizeEncoding();
            product.SendPacket(null);

            // The fixed sleep gives any reply time to arrive, because the loop below inspects only
            // what is already queued and stops as soon as the queue is empty.
            System.Threading.Thread.Sleep(1000);

            Diagnostic.LogStepIn();
            try
            {
                while (this.pktQueueToDiagnosticApplication.Count > 0)
                {
                    ReqType resp = base.pktQueueToDiagnosticApplication.WaitForRequest(5000, false, false, false);
                     if (resp is ReqTypeIAm)
                    {
                        throw new ExceptionDiagFail("tpde00609 - Unexpected response to the " + testString + "!  : " + resp.ToString());
                    }
                }
            }
            catch (TimeoutException ex)
            {
                // A timeout while draining is only reported. The method still goes on to log that
                // no I-Am was received.
                Reports.MessagePanic(ex);
            }

            catch (Exception)
            {
                throw;
            }

            Diagnostic.Log("No I-Am received. Good", true);

        }
    }

}
