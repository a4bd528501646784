using BaseLibrary;
using BACnetLibrary;
using Reporters;
using DiagnosticSupport;
using System.Windows.Forms;

namespace Diagnostics
{
    /// <summary>
    /// "Directed I-Am with Broadcast DADR should not be reflected"
    /// 
    /// The router ties the response to the pipe it came in on. 
    /// 
    /// 10.3.1.4.2  "Directed I-Am with Broadcast DADR should not be reflected"
    ///  
    /// The IUT shall not broadcast Directed I-Ams with broadcast MAC DADR conveyed via given transport layer protocol. 
    /// The IUT shall not forward Directed I-Am broadcasts on the router's same network or another attached
    /// network that use BACnet broadcast messages on that network to locate the destination with broadcast MAC DADR.
    /// 
    /// 5.  Send a Directed I-Am message to the IUT with the BACnet destination (DNET) based on its network number. 
    /// The Destination address (DADR) is set to all 1's. This is equivalent to the local network broadcast address.
    /// 
    /// 6.  Verify that the IUT does NOT broadcast the Directed I-Am message with broadcast MAC DADR. 
    /// Wait up to 5 seconds to receive the broadcast message (Directed I-Am). If the test device receives the Directed I-Am, wait for an ACK, otherwise fail this test.
    /// 
    /// Proposed text added with 135-2016bj-1:
    /// Verify that the IUT does not send the message with broadcast DADR conveyed via given Transport layer protocol.
    /// Wait up to 5 seconds to receive BACnet Virtual Address Resolution message with broadcast DADR which has 'Function' of 'Request a BACnet Broadcast from a BACnet Device'.
    /// If the test device receives the Virtual Address Resolution Request, wait for a Virtual Address Resolution ACK, otherwise fail this test.
    /// </summary>
    public class BITS_00306_Directed_Broadcast_Should_Not_Be_Reflected : RouterDiagnostic
    {
        public BITS_00306_Directed_Broadcast_Should_Not_Be_Reflected(GUILibrary.TreeNodeBACnetNode device)
            : base(device)
        {
            this.ConfigureDiagnosticLabels( "BITS", "BIT00306", "Directed I-Am with Broadcast DADR should not be reflected");
            this.requiresDeviceObject = false;
            this.approximateDurationSeconds = 13;       // Timeout=5 seconds
        }

        protected override void Execute()
        {
            // Only routers are tested. A non-router is marked ignored here, and the code below
            // still runs.
            if (!bacnetNode.isRouter)
            {
                this.MarkDiagnosticIgnore("This device is not a router. Ignoring");
                Reports.MessageTodo($"m1381 - this should not happen");
            }

            Diagnostic.Log("Directing I-Am to router, with DADR set to broadcast", true);
            // 65535 (0xFFFF) as DNET is the value BACnet reserves for a global broadcast. The I-Am
            // goes to the router's own route.
            BACnetRouteBroadcastRemote router = new BACnetRouteBroadcastRemote(bacnetNode.bacnetRoute, ushort.MaxValue);
            // The instance number is only a payload. The test looks at whether anything comes
            // back, not at what the I-Am carries.
            this.bacnetManager.SendIAm(router, 12343);

            // This 5000 ms wait is the 5-second window of step 6.
            RespType response = this.WaitForResponse(5000, true);

            // Only a timeout passes. Any response of any type within the window fails.
            if (response is RespTypeTimeout)
                this.MarkDiagnosticSuccess();
            else
                this.MarkDiagnosticFailed($"tpde - No response is expected, and we received: {response}");
        }

    }
}
