/*
 * Checks that a device registered as a foreign device through a BBMD answers Who-Is only on its
 * registered connection. It first sends a Who-Is on that connection and requires an I-Am back.
 * Then, for each of four ports other than the one this side's socket already uses, it opens a
 * temporary BACnet/IP channel and queue on that port, sends a Who-Is through it, and fails if any
 * I-Am arrives. Each temporary channel and queue is shut down before the next port is tried.
 */
using BACnetLibrary;
using BaseLibrary;
using Reporters;
using System;
using System.Threading;

namespace Diagnostics
{
    public class BITS_00044_Out_Of_Band_WhoIs : DiagnosticSupport.DiagnosticOld
    {
        private string helpString = "http://www.conformance-wiki.example/wiki/index.php?title=BIT00044";

        public BITS_00044_Out_Of_Band_WhoIs(GUILibrary.myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00044", "Check that a Foreign Device does not respond to out-of-band Who-Is message", helpString);
        }
        protected override void Execute()
        {
            Diagnostic.Log("First, confirm that the IUT responds to a Who-Is on the Foreign Device connection");
            CommChannelBACnetBBMD ccfd = device.bacnetRoute.commChannel as CommChannelBACnetBBMD;
            // Any other channel type means the device is not reached as a foreign device, so the
            // diagnostic is ignored rather than failed.
            if (ccfd == null)
            {
                MarkDiagnosticIgnore("This diagnostic is for registered Foreign Devices only");
                return;
            }
            Diagnostic.Log("Sending Who-Is on Foreign Device Connection");
            device.SendWhoIs();
            Diagnostic.Log("Waiting for expected response");
            ReqType req = WaitForRequest(5000);
            // Anything but an I-Am fails this baseline step, including a timeout, and the
            // out-of-band ports are then never tried.
            if (!(req is ReqTypeIAm))
            {
                MarkDiagnosticFailed("tpde00606 - Expected I-Am from registered Foreign Device not received.");
                return;
            }
            Diagnostic.Log("Expected I-Am Received");
            TestPort(ccfd, 47821);
            TestPort(ccfd, 47810);
            TestPort(ccfd, 47809);
            TestPort(ccfd, CommChannelBACnet.DefaultBACnetPort);
            MarkDiagnosticSuccess();
            return;
        }

        private void TestPort(CommChannelBACnetBBMD ccfd, int port)
        {
            // The port already used by the registered connection's socket is not tested.
            if (ccfd.udpComms.commChannelSocket.ourSocketPort == port)
                return;
            // Each port gets its own queue and channel, so replies on this port are read apart
            // from the registered connection.
            PacketQueue testQueue = new PacketQueue(bacnetManager, "BITS00044", localMACaddress: device.bacnetRoute.localMACaddress);
            CommChannelBACnetIP ccip = new CommChannelBACnetIP
                (device.bacnetManager, "Any", port, testQueue);

            Diagnostic.LogStepReset();
            Diagnostic.Log("Sending a Who-Is on an out-of-band channel, port " + port.ToString() + ". We do NOT expect a response!");
            try
            {
                BACnetMACaddressIPEP localMAC = device.bacnetRoute.localMACaddress as BACnetMACaddressIPEP;
                if (localMAC == null)
                    throw new ProgrammingException("m0898");
                // The Who-Is goes to the local MAC address's IP address, at the port under test.
                BACnetMACaddressIPEP viaMA = new BACnetMACaddressIPEP(localMAC.value.Address,port);
                if (viaMA == null)
                    throw new ProgrammingException("m0899");
                BACnetRouteDirect brd = new BACnetRouteDirect(ccip,viaMA);
                ccip.SendWhoIs(device.bacnetManager,brd);
                // Gives replies a second to arrive. The loop below reads only what is already
                // queued, so if the queue is empty after the pause, the port passes at once.
                Thread.Sleep(1000);
                Diagnostic.LogStepIn();
                while(testQueue.Count > 0)
                {
                    ReqType thisRequest = testQueue.WaitForRequest(5000, false);
                    // Only an I-Am fails the port. The failure is thrown, goes out through the
                    // rethrow below, and the finally block still closes the channel.
                    if (thisRequest is ReqTypeIAm)
                        throw new ExceptionDiagFail("tpde00607 - Unexpected response " + thisRequest.ToString() + " on port " + port.ToString());
                    // Ignore anything else! Otherwise, keep reading until we are done
                }

            }
            catch (TimeoutException te)
            {
                // A timeout while draining the queue is reported but does not fail the port.
                Reports.MessagePanic(te);
            }
            catch (Exception)  // We unlink this port completely, we must destroy it too
            {
                throw;
            }
            finally
            {
                // Runs on every path, so each temporary channel and queue is closed before the
                // next port is tried.
                ccip.ShutDown();
                testQueue.Dispose();
            }
            Diagnostic.Log("No I-Am received. Good");
            return;
        }
    }
}
