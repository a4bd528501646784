/*
 * Sends an Initialize-Routing-Table request to the router and waits up to 5000 ms for the
 * acknowledgement. The test fails if any entry in the returned routing table has port ID 0, or if
 * a TimeoutException is raised. Any nonzero port ID passes, and so does an empty table.
 */
using BACnetLibrary;
using GUILibrary;

namespace Diagnostics
{
    /// <summary>
    /// Check Port ID is sensible (1-255)
    /// </summary>
    public class BITS_00018_Check_Port_ID : RouterDiagnostic
    {
        public BITS_00018_Check_Port_ID(myTreeNode device) : base(device)
        {
            requiresDeviceObject = false;
        }
        protected override void Execute()
        {
            try
            {
                BACnetUtil.SendInitRoutingTable(bacnetNode.bacnetRoute);

                BACnetInPacket pktFound = WaitForPacket(5000, BACnetLibrary.MessageTypeNet.NETWORK_MESSAGE_TYPE.INITIALIZE_ROUTING_TABLE_ACK);
                // The cast relies on the packet having been matched by the acknowledgement's
                // message type. The loop stops at the first zero port ID.
                NetworkMessageInitializeRoutingTableAck initRtTableAck = (NetworkMessageInitializeRoutingTableAck)pktFound.networkMessage;
                foreach (RoutingTableEntry entry in initRtTableAck.routingTable)
                {
                    if (entry.BACnetRouterPortID == 0)
                    {
                        MarkDiagnosticFailed("tpde00939 - Port ID found to be out of range: " + entry.ToString());
                        return;
                    }
                }
            }
            catch (System.TimeoutException)
            {
                MarkDiagnosticFailed("tpde00940 - Timeout");
                return;
            }
            MarkDiagnosticSuccess();
        }
    }

}
