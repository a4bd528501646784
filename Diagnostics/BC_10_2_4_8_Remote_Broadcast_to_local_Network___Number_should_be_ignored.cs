/*
 * Sends a Who-Is as a remote broadcast to the IUT's own local network number, then waits on the
 * local network expecting nothing but a timeout. A Who-Is coming back, or any other exchange,
 * fails the diagnostic. Any exception is reported as a program error instead. The PacketQueue is
 * created before the send, and the same queue is the one waited on afterwards.
 */
using BACnetLibrary;
using GUILibrary;
using Reporters;
using System;

namespace Diagnostics
{
    /// <summary>
    /// BC_10_2_4_8_Remote_Broadcast_to_local_Network___Number_should_be_ignored
    ///  Verify that the IUT ignores a BACnet-Broadcast-NPDU that is directed to its own local network.
    /// Require Directly Connected
    /// </summary>
    public class BC_10_2_4_8_Remote_Broadcast_to_local_Network___Number_should_be_ignored : RouterDiagnostic
    {
        public BC_10_2_4_8_Remote_Broadcast_to_local_Network___Number_should_be_ignored(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            requiresDirectlyConnected = true;
            approximateDurationSeconds = 10;
        }

        protected override void Execute()
        {
            try
            {
                using (PacketQueue pq = new PacketQueue(this.device.bacnetManager, this.ToString()))
                {
                    ushort localNN = this.bacnetNode.EstablishLocalNetworkNumber();

                    Diagnostic.Log(string.Format("Sending Remote Who-Is to remote NN {0} via {1}", localNN, this.bacnetNode.bacnetRoute), true);

                    // The remote-broadcast route wraps the device's route and carries the local
                    // network number as its destination network.
                    BACnetRouteBroadcastRemote route = new BACnetRouteBroadcastRemote(this.device.bacnetRoute, localNN);
                    BACnetOutPacket opacket = new BACnetOutPacket(this.bacnetNode.bacnetManager, route, APDUUnconfirmedService.UNCONFIRMED_SERVICE.UNCONFIRMED_SERVICE_Who_Is);
                    opacket.EncodeAndSendPacket();


                    Diagnostic.Log("Confirm we do not see Who-Is on the local network", true);
                    // Waits, with a timeout argument of 5000, for a Who-Is exchange tied to this
                    // node.
                    ExchangeType result = pq.WaitForExchange(5000, true, false, false, APDUUnconfirmedService.UNCONFIRMED_SERVICE.UNCONFIRMED_SERVICE_Who_Is, this.bacnetNode);

                    // The Who-Is check comes first so that a reflected Who-Is gets its own
                    // message. The timeout check after it catches every other kind of result.
                    if (result is ReqTypeWhoIs)
                    {
                        MarkDiagnosticFailed("tpde01089 - Just seen a reflected, local, Who-Is, test fails.");
                        return;
                    }

                    if (!(result is ExchangeTypeTimeout))
                    {
                        MarkDiagnosticFailed(string.Format("tpde01655 - Not expecting to see anything but a timeout. Just seen [{0}]. Test fails.", result));
                        return;
                    }


                }

                MarkDiagnosticSuccess();

            }
            catch (Exception e)
            {
                MarkDiagnosticProgramError("m2679 - " + e);
            }

        }


    }
}
