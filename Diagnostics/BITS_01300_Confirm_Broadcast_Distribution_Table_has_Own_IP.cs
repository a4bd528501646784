/*
 * Checks that a directly connected BACnet/IP device either declines a
 * Read-Broadcast-Distribution-Table request or, if it returns a table, lists its own IP endpoint
 * in it. Execute excludes other channels and off-network devices, opens a PacketQueue for the
 * node, sends the BVLL request, and waits once for up to five seconds. The reply is then
 * classified by type. A timeout or non-BVLL reply fails. A result code is ignored only for the
 * table-read NAK. An ACK is searched entry by entry for the device's MAC endpoint. A BVLL NAK
 * passes.
 */
using System;
using System.Windows.Forms;
using BACnetLibrary;
using Reporters;
using DiagnosticSupport;
using GUILibrary;
using Diagnostics;
using BaseLibrary;


namespace Diagnostics
{
    public class BITS_01300_Confirm_Broadcast_Distribution_Table_has_Own_IP : DiagnosticNew
    {
        public BITS_01300_Confirm_Broadcast_Distribution_Table_has_Own_IP(myTreeNode deviceTreeNode)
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
                MarkDiagnosticIgnore("tpde00009 - This test only applies to BACnet/IP devices");
            }
            else if (!this.bacnetNode.bacnetRoute.isOnLocalBACnetNetwork)
            {
                MarkDiagnosticIgnore("tpde00010 - This test only applies to directly connected BACnet/IP devices");
            }
            else
            {
                // Declared outside the using block so the final failure message can still report
                // the reply when no branch inside matched.
                RespType resp;

                using (PacketQueue pktQue = new PacketQueue(bacnetNode.bacnetManager, "Reading Broadcast Distribution Table",
                    null, bacnetNode))
                {

                    Diagnostic.Log("Sending a BVLL Read_Broadcast_Distribution_Table", true);
                    BVLCoutPacket pkt = new BVLCoutPacket(bacnetNode, BVLC_FUNCTION.BVLC_READ_BROADCAST_DISTRIBUTION_TABLE);
                    pkt.EncodeAndSendPacket();

                    // A single wait is made, so the first reply of any type decides the outcome.
                    resp = pktQue.WaitForResponse(5000, true, false);

                    // Timeout is tested first and any non-BVLL reply second, so the later branches
                    // handle only BVLL reply types.
                    if (resp is RespTypeTimeout)
                    {
                        MarkDiagnosticFailed("tpde00011 - Timeout. But a BACnet/IP device must respond to all BVLC messages, with a NAK if not a BBMD");
                        return;
                    }
                    else if (!(resp is RespTypeBVLL))
                    {
                        MarkDiagnosticFailed("tpde00012 - Expected a BVLL message, not:" + resp);
                        return;
                    }
                    else if (resp is RespTypeBVLLresult)
                    {
                        // Any BVLC result other than the table-read NAK is treated as unexpected
                        // and fails.
                        if (((resp as RespTypeBVLLresult).result == BVLC_RESULT.BVLC_RESULT_READ_BROADCAST_DISTRIBUTION_TABLE_NAK))
                        {
                            MarkDiagnosticIgnore("A NAK response is acceptable in the case that the device is not a BBMD. Ignoring.");
                            return;
                        }
                        else
                        {
                            MarkDiagnosticFailed("tpde00380 - Unexpected response: " + resp);
                            return;
                        }
                    }
                    else if (resp is RespTypeBVLLreadBroadcastDistributionTableAck)
                    {
                        //J.4.3.2 - This table must contain at least one entry, namely the IP Address of 
                        //    the BBMD itself.
                        //Check that it is there...
                        RespTypeBVLLreadBroadcastDistributionTableAck respAck = (resp as RespTypeBVLLreadBroadcastDistributionTableAck);
                        // An empty table fails at once, since a BBMD's table holds at least the
                        // entry for the BBMD itself.
                        if (respAck.bvll.bdt.Count == 0)
                        {
                            MarkDiagnosticFailed("tpde01189 - J.4.3.2 - BBMD Table must always contain IP address of the BBMD device. This table is empty. Test fails.");
                            return;
                        }
                        else
                        {
                            // The device's own endpoint comes from the MAC part of its route
                            // address. A non-IP MAC here is raised as a programming error rather
                            // than reported as a test result.
                            BACnetMACaddressIPEP mac = this.bacnetNode.bacnetRoute.bacnetAddress.mac as BACnetMACaddressIPEP;
                            if (mac == null)
                            {
                                throw new ProgrammingException("m1659 - Could not establish IPEP Macaddress");
                            }
                            foreach (BDTentry oneAck in respAck.bvll.bdt)
                            {
                                // The first entry equal to the device's endpoint ends the test
                                // with success. If no entry is equal, the loop finishes and the
                                // test fails just below it.
                                if (oneAck.ipEndPoint.Equals(mac.ipEndPoint))
                                {
                                    Diagnostic.Log(string.Format("Matching IP address [{0}] found in BDT. Test succeeds.", mac.ipEndPoint), true);
                                    MarkDiagnosticSuccess();
                                    return;
                                }
                            }

                            //No matching entry was found so fail..
                            MarkDiagnosticFailed(string.Format("tpde01196 - Could not find a matching IP address in BDT for Device's IP address [{0}]", mac));
                            return;

                        }
                    }
                    else if (resp is RespTypeBVLLnak)
                    {
                        //Here we get a NAK because the Router does not have the BBMD enabled..
                        Diagnostic.Log("Received a BVLL NAK to read request. This is perfectly acceptable for a router with BBMD disabled..", true);
                        MarkDiagnosticSuccess();
                        return;
                    }
                }

                // Reached only when the reply was a BVLL type that none of the branches above
                // handles, because every branch returns.
                MarkDiagnosticFailed("tpde00638 - Unexpected response: " + resp);
            }
        }
    }
}
