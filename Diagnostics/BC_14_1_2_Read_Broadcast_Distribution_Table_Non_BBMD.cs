/*
 * Checks that a directly connected BACnet/IP device that is not acting as a BBMD rejects a BVLL
 * Read-Broadcast-Distribution-Table request with a NAK. Execute first excludes devices on other
 * channel types or off the local network. It then opens a PacketQueue for the node, sends the
 * request and polls that queue until a five-second linger timer runs out. A NAK passes the test, a
 * table ACK marks it ignored, and silence or only other reply types end in failure.
 */
using System.Windows.Forms;
using BACnetLibrary;
using DiagnosticSupport;
using Reporters;
using GUILibrary;
using Diagnostics;

namespace Diagnostics
{
    public class BC_14_1_2_Read_Broadcast_Distribution_Table_Non_BBMD : DiagnosticNew
    {
        public BC_14_1_2_Read_Broadcast_Distribution_Table_Non_BBMD(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            isDeveloperOnly = false;
            requiresDeviceObject = false;
            approximateDurationSeconds = 2;
        }

        override protected void Execute()
        {

            if (!(this.bacnetNode.bacnetRoute.commChannel is CommChannelBACnetIP))
            {
                MarkDiagnosticIgnore("tpde01185 - This test only applies to BACnet/IP devices");
            }
            else if (!this.bacnetNode.bacnetRoute.isOnLocalBACnetNetwork)
            {
                MarkDiagnosticIgnore("tpde01186 - This test only applies to directly connected BACnet/IP devices");
            }
            else
            {

                // The queue is created before the request is sent. The using block disposes it on
                // every exit, including the early returns inside the loop.
                using (PacketQueue pktQue = new PacketQueue(bacnetNode.bacnetManager, "Reading Broadcast Distribution Table",
                    null, bacnetNode))
                {

                    Diagnostic.Log("Sending a BVLL Read_Broadcast_Distribution_Table", true);
                    BVLCoutPacket pkt = new BVLCoutPacket(bacnetNode, BVLC_FUNCTION.BVLC_READ_BROADCAST_DISTRIBUTION_TABLE);
                    pkt.EncodeAndSendPacket();
                    DiagnosticSupport.LingerTimer linger = new DiagnosticSupport.LingerTimer(5 * 1000);

                    // Replies of any other type are dropped and the wait repeats. The loop ends
                    // only when the linger timer expires, and control then falls through to the
                    // failure after the using block.
                    for (; linger.stillLingering; )
                    {
                        RespType resp = pktQue.WaitForResponse(5000, true, false);

                        if (resp is RespTypeBVLLreadBroadcastDistributionTableAck)
                        {
                            MarkDiagnosticIgnore("An ACK response is acceptable, means device is a BBMD, but that is not the purpose of this test. Ignoring.");
                            return;
                        }
                        else if (resp is RespTypeBVLLnak)
                        {
                            MarkDiagnosticSuccess();
                            return;
                        }
                    }
                }
                MarkDiagnosticFailed("No BVLL response received. Test fails");
            }

        }
    }
}
