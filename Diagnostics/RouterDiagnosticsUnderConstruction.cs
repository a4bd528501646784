/*
 * Runs router diagnostics against a BACnet router under test. Each class sends network-layer
 * messages or reads the routing table, then judges what comes back. Every class extends
 * RouterDiagnostic, sets flags or labels in its constructor, and reports through
 * MarkDiagnosticSuccess, MarkDiagnosticFailed, MarkDiagnosticIgnore or MarkDiagnosticSkippingTest
 * from an overridden Execute. The reserved-message tests either expect a Reject or expect silence
 * plus a sighting by a BTT transponder. The routing-table tests send Initialize-Routing-Table and
 * inspect the Ack's entry list through the shared static CheckForRTEduplicates and the protected
 * ReadRoutingTableAndCheckNoDupes, which the 00305-B class inherits from 00305-A. Several steps
 * store the read list into bacnetNode.routingFeatures.routingTableEntries, and later steps read
 * that field back.
 */
namespace Diagnostics
{
    using BACnetLibrary;
    using GUILibrary;
    using Reporters;
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;

    /// <summary>
    /// Sends a reserved network-layer message addressed to the router itself. It passes only if the
    /// reply is Reject-Message-To-Network with reason UNKNOWN_NETWORK_LAYER_MESSAGE_TYPE.
    /// </summary>
    public class BC_10_2_2_7_2_Unknown_Network_Layer_Message_Type :
        RouterDiagnostic
    {
        public BC_10_2_2_7_2_Unknown_Network_Layer_Message_Type(
            myTreeNode deviceTreeNode) :
            base(deviceTreeNode)
        {
            // The test talks only to the router, so it is flagged as not needing a BTT
            // transponder.
            this.isTransponderTest = false;
            this.approximateDurationSeconds = 1;
        }

        protected override void Execute()
        {
            this.Log(
                "Generate a reserved network layer message, expecting a reject response with an appropriate error code", true);
            // since we will not normally propagate these reserved messages, we do it by hand here
            BACnetOutPacket reservedMessage = new BACnetOutPacket(this.device, MessageTypeNet.NETWORK_MESSAGE_TYPE.reserved_range_end);
            reservedMessage.EncodeAndSendPacket();

            // Waits up to 5000 ms. The result falls into one of three branches below: a reject, a
            // timeout, or any other exchange.
            ExchangeType response =
                this.WaitForExchange(5000,
                true, false, false, null, null);
            // A reject alone is not enough. Its reason must also match, so a reject with a
            // different reason fails with that reason named in the message.
            if (response is RespTypeNetworkMessageRejectMessageToNetwork)
            {
                RespTypeNetworkMessageRejectMessageToNetwork r =
                    response as RespTypeNetworkMessageRejectMessageToNetwork;
                if (r.rejectReason !=
                    NetworkMessageRejectMessageToNetwork.REJECT_REASON.UNKNOWN_NETWORK_LAYER_MESSAGE_TYPE)
                {
                    this.MarkDiagnosticFailed(
                        "tpde01098 - Reject response received, but wrong Reject Reason given: " + r.rejectReason.ToString());
                    return;
                }
                else
                {
                    this.MarkDiagnosticSuccess();
                }
            }
            else if (response is ExchangeTypeTimeout)
            {
                this.MarkDiagnosticFailed(
                    "tpde01351 - Timeout received, not the expected Reject_Message_To_Network.");
            }
            else
            {
                // Any other exchange type fails, with the response's string form appended for
                // diagnosis.
                this.MarkDiagnosticFailed(
                    "tpde01099 - Wrong response received: " + response);
                return;
            }
        }
    }


    /// <summary>
    /// Sends four reserved network-layer messages that the router must pass on without objecting.
    /// Two are directed at a far network, and two are sent as global broadcasts, the second pair
    /// with a vendor ID set. For each one the BTT must confirm it saw the message, and no reply may
    /// come back within 5 s. The first failure ends the test, and success is marked only after all
    /// four parts pass.
    /// </summary>
    public class BC_10_2_2_7_3_Unknown_Network_Layer_Message_Type_For_Someone_Else_ǂ_Requires_BTT_Transponder :
        RouterDiagnostic
    {
        public BC_10_2_2_7_3_Unknown_Network_Layer_Message_Type_For_Someone_Else_ǂ_Requires_BTT_Transponder(
            myTreeNode deviceTreeNode) :
            base(deviceTreeNode)
        {
            // The flag marks that a BTT on another network is needed. The duration estimate
            // matches four parts of about 1 s sleep plus a 5 s silence wait each: 4 × 6 s = 24 s.
            this.isTransponderTest = true;
            this.approximateDurationSeconds = 25;
        }

        protected override void Execute()
        {
            // get a BTT that is in a network that can be used
            var btt = this.FindUsefulBTT();
            // When no usable BTT is found, Execute returns here with no Mark call of its own.
            if (btt == null)
            {
                return;
            }

            this.Log(
                "Part 1: Generate a reserved network layer message, directed to a far network [" + btt.device.bacnetRoute.bacnetAddress +
                "], and this router should just forward without objection");
            // Addressing the packet to the BTT's device puts the destination on the far network,
            // so the router has to forward it rather than consume it.
            var reservedMessage = new BACnetOutPacket(btt.device, MessageTypeNet.NETWORK_MESSAGE_TYPE.reserved_range_end);
            reservedMessage.EncodeAndSendPacket();
            // The one-second pause gives the forwarded packet time to reach the BTT before
            // ConfirmBTTsaw queries it.
            Sleep(1000);
            Log("Check that the BTT saw the message");
            // The BTT is asked by message type, so each part's check must use the same type the
            // part sent: range end for parts 1 and 3, range start for parts 5 and 7.
            bool success = btt.ConfirmBTTsaw(MessageTypeNet.NETWORK_MESSAGE_TYPE.reserved_range_end, 0);
            if (!success)
            {
                this.MarkDiagnosticFailed("tpde01100 - BTT did not see the message");
                return;
            }

            // make sure we don't see anything back from the router
            this.Log("Make sure we did not receive any Reject (etc) from the router");
            // Silence is the pass condition here. Only RespTypeTimeout is accepted, and any reply,
            // a Reject or otherwise, fails the part.
            var reply = this.WaitForResponse(5000);
            if (!(reply is RespTypeTimeout))
            {
                this.MarkDiagnosticFailed(
                    "tpde01101 - Unexpected response received : " + reply);
                return;
            }

            this.Log("Part 3: Generate a reserved network layer message, global broadcast, and this router should just forward without objection - i.e. it deliberately ignores the reserved message because it is a global b'cast");
            // The broadcast route is built on the same comm channel as the device under test. This
            // constructor takes no message type, so the type is set separately before encoding.
            var routeGlobal = new BACnetRouteBroadcastGlobal(this.device.bacnetRoute.commChannel);
            reservedMessage = new BACnetOutPacket(routeGlobal);
            reservedMessage.SetNetworkLayerMessageFunction(MessageTypeNet.NETWORK_MESSAGE_TYPE.reserved_range_end);
            reservedMessage.EncodeAndSendPacket();
            Sleep(1000);
            Log("Check that the BTT saw the message");
            success = btt.ConfirmBTTsaw(MessageTypeNet.NETWORK_MESSAGE_TYPE.reserved_range_end, 0);
            if (!success)
            {
                this.MarkDiagnosticFailed("tpde01102 - BTT did not see the message");
                return;
            }

            // make sure we don't see anything back from the router
            this.Log("Make sure we did not receive any Reject (etc) from the router");
            reply = this.WaitForResponse(5000);
            if (!(reply is RespTypeTimeout))
            {
                this.MarkDiagnosticFailed(
                    "tpde01103 - Unexpected response received : " + reply);
                return;
            }

            this.Log(
                "Part 5: Generate a reserved network layer message, directed to a far network, vendor ID specified [" + btt.device.bacnetRoute.bacnetAddress +
                "], and this router should just forward without objection");
            // This part uses the start of the reserved range and sets a vendor ID. It checks that
            // a vendor-tagged reserved message is also forwarded unchanged to the far network.
            reservedMessage = new BACnetOutPacket(btt.device, MessageTypeNet.NETWORK_MESSAGE_TYPE.reserved_range_start);
            reservedMessage.SetVendorID(VendorID.BACnetStackAtSourceForge);
            reservedMessage.EncodeAndSendPacket();
            Sleep(1000);
            Log("Check that the BTT saw the message");
            success = btt.ConfirmBTTsaw(MessageTypeNet.NETWORK_MESSAGE_TYPE.reserved_range_start, 0);
            if (!success)
            {
                this.MarkDiagnosticFailed("tpde01104 - BTT did not see the message");
                return;
            }

            // make sure we don't see anything back from the router
            this.Log("Make sure we did not receive any Reject (etc) from the router");
            reply = this.WaitForResponse(5000);
            if (!(reply is RespTypeTimeout))
            {
                this.MarkDiagnosticFailed(
                    "tpde01105 - Unexpected response received : " + reply);
                return;
            }

            this.Log("Part 7: Generate a reserved network layer message, vendor specifig, global broadcast, and this router should just forward without objection - i.e. it deliberately ignores the reserved message because it is a global b'cast");
            // This part repeats the broadcast case with the range-start type and a vendor ID,
            // mirroring part 5 as a global broadcast.
            routeGlobal = new BACnetRouteBroadcastGlobal(this.device.bacnetRoute.commChannel);
            reservedMessage = new BACnetOutPacket(routeGlobal);
            reservedMessage.SetNetworkLayerMessageFunction(MessageTypeNet.NETWORK_MESSAGE_TYPE.reserved_range_start);
            reservedMessage.SetVendorID(VendorID.BACnetStackAtSourceForge);
            reservedMessage.EncodeAndSendPacket();
            Sleep(1000);
            Log("Check that the BTT saw the message");
            success = btt.ConfirmBTTsaw(MessageTypeNet.NETWORK_MESSAGE_TYPE.reserved_range_start, 0);
            if (!success)
            {
                this.MarkDiagnosticFailed("tpde01106 - BTT did not see the message");
                return;
            }

            // make sure we don't see anything back from the router
            this.Log("Make sure we did not receive any Reject (etc) from the router");
            reply = this.WaitForResponse(5000);
            if (!(reply is RespTypeTimeout))
            {
                this.MarkDiagnosticFailed(
                    "tpde01107 - Unexpected response received : " + reply);
                return;
            }

            // Reached only when every part saw its message at the BTT and got no reply.
            this.MarkDiagnosticSuccess();
        }
    }


    /// <summary>
    /// Reads the routing table and accessible networks, then maps each routing entry's network
    /// number to its router port. A repeated network number or an empty map fails the test.
    /// </summary>
    public class BITS_00310_Sanity_check_Routing_Tables :
        RouterDiagnostic
    {
        public BITS_00310_Sanity_check_Routing_Tables(myTreeNode device) :
            base(device)
        {
            this.ConfigureDiagnosticLabels("BITS", "BIT00310", "Router Table vs Accessible Networks test");
            // The test is flagged as a write diagnostic that does not need a device object, so it
            // can run against a node alone.
            this.isWriteDiagnostic = true;
            this.requiresDeviceObject = false;
        }

        protected override void Execute()
        {
            // The loop below walks routingFeatures.routingTableEntries, so the table is read
            // before it.
            this.bacnetNode.ReadRoutingTable(true);
            var response = this.bacnetNode.DetermineAccessibleNetworks(false, 1);
            Reports.MessagePanic("m2680 - have to fix after bsa change ");

            // Dictionary.Add throws ArgumentException when the key already exists, and the catch
            // turns that into a failure. For example, two entries for network 5 make the second
            // Add throw.
            Dictionary<ushort, byte> networkPorts = new Dictionary<ushort, byte>();
            foreach (RoutingTableEntry rte in this.bacnetNode.routingFeatures.routingTableEntries)
            {
                try
                {
                    networkPorts.Add(rte.networkNumber, rte.BACnetRouterPortID);
                }
                catch
                {
                    this.MarkDiagnosticFailed("m1376 - Duplicate Network Number found. Marked as mkkkk error because we check for this condition above");
                }
            }

            Reports.MessageTodo("m2494 - reimplement");
            // The map is empty only when the routing table had no entries, because the first entry
            // for any network number is always added.
            if (networkPorts.Count == 0)
            {
                this.MarkDiagnosticFailed("tpde00763 - There are no Routing Table entries left after removing all Accessible Networks entries.");
            }
            else
            {
                this.MarkDiagnosticSuccess();
            }
        }
    }


    /// <summary>
    /// Fetches the routing table with Initialize-Routing-Table and rejects any network number of 0
    /// or 65535, then rejects duplicate network numbers.
    /// </summary>
    public class BITS_00302ǂA_Checking_for_duplicate_Router_Table_entries :
        RouterDiagnostic
    {
        public BITS_00302ǂA_Checking_for_duplicate_Router_Table_entries(TreeNodeBACnetNode device) :
            base(device)
        {
            this.ConfigureDiagnosticLabels("BITS", "BIT00302-A", "Check for Duplicate Router Table Entries");
            this.isWriteDiagnostic = true;
            this.requiresDeviceObject = false;
        }

        protected override void Execute()
        {
            // Do sanity checks
            if (!this.bacnetNode.isRouter)
            {
                // A non-router has no routing table to test, so the test is marked ignored rather
                // than failed.
                this.MarkDiagnosticIgnore("Device is not a Router, ignoring");
                return;
            }

            this.Log("Reading Routing Table");
            this.bacnetNode.bacnetRoute.SendInitRoutingTable();
            // Waits up to 5000 ms for a packet of the Initialize-Routing-Table-Ack type. A null
            // result is the timeout case.
            BACnetInPacket inPktAsEvent = this.WaitForPacket(5000, MessageTypeNet.NETWORK_MESSAGE_TYPE.initializeRoutingTableAck);
            if (inPktAsEvent == null)
            {
                this.MarkDiagnosticFailed("tpde00955 - Timeout");
                return;
            }
            // The packet was filtered by Ack type, so its network message is cast to
            // NetworkMessageInitRtTableAck to reach the entry list.
            var routerTableList = ((NetworkMessageInitRtTableAck)inPktAsEvent.networkMessage).routerTableList;

            // update local copy 
            this.bacnetNode.routingFeatures.routingTableEntries = routerTableList;

            if (routerTableList == null)
            {
                this.MarkDiagnosticFailed("tpde00809 - Router did not respond with Routing Table");
                return;
            }
            if (routerTableList.Count == 0)
            {
                this.MarkDiagnosticFailed("tpde00810 - Router table is empty. Configure the router and retest.");
                return;
            }

            this.Log("Making sure no Network Number is 0 or 65535");
            // The scan reports the first bad position only. For example, a table of networks [12,
            // 0, 7] fails with "Network Number 0 appears at position 1".
            for (int i = 0; i < routerTableList.Count; i++)
            {
                if (routerTableList[i].networkNumber == 0)
                {
                    this.MarkDiagnosticFailed(
                        "tpde00811 - Network Number 0 appears at position " + i);
                    return;
                }
                else if (routerTableList[i].networkNumber == BACnetAddress.GlobalBroadcastNetwork)
                {
                    this.MarkDiagnosticFailed(
                        "tpde00812 - Network Number 65535 appears at position " + i);
                    return;
                }
            }
            // A true result means CheckForRTEduplicates has already marked the outcome, so Execute
            // only returns.
            if (CheckForRTEduplicates(this, routerTableList))
            {
                return;
            }

            this.MarkDiagnosticSuccess();
            return;
        }

        /// <summary>
        /// Is called out in several different tests etc
        /// </summary>
        internal static bool CheckForRTEduplicates(RouterDiagnostic diag, List<RoutingTableEntry> ourRTEs)
        {
            // Returns true once it has marked an outcome and false when the table passes, and
            // callers stop on true. A null table is a failure, but an empty one is marked as a
            // skipped test instead.
            if (ourRTEs == null)
            {
                diag.MarkDiagnosticFailed("tpde00813 - Routing Table does not exist");
                return true;
            }
            else if (ourRTEs.Count == 0)
            {
                diag.MarkDiagnosticSkippingTest("tpde00814 - Router table is empty. Configure the router and retest.");
                return true;
            }
            else if (ourRTEs.Count > 255)
            {
                // Tables longer than 255 entries are rejected before the pairwise scan runs.
                diag.MarkDiagnosticFailed("tpde00815 - Illegal number of entries in Routing Table: " + ourRTEs.Count);
                return true;
            }
            else
            {
                // Compares every pair once, with j always after i, and stops at the first match,
                // reporting both indices. For example, networks [10, 20, 10] fail at positions 0
                // and 2.
                for (int i = 0; i < ourRTEs.Count; i++)
                {
                    for (int j = i + 1; j < ourRTEs.Count; j++)
                    {
                        if (ourRTEs[i].networkNumber == ourRTEs[j].networkNumber)
                        {
                            diag.MarkDiagnosticFailed(
                                "tpde00816 - Duplicate Network Number [" + ourRTEs[i].networkNumber +
                                "], at positions " + i + " and " + j
                                + " of Routing Table");
                            return true;
                        }
                    }
                }
                return false;
            }
        }
    }


    /// <summary>
    /// Checks that the node is a router, logs the Who-Is-Router step, and marks success. No message
    /// is sent in the code shown here.
    /// </summary>
    public class BITS_00302ǂB_Checking_for_duplicate_I_Am_Router_entries :
        RouterDiagnostic
    {
        public BITS_00302ǂB_Checking_for_duplicate_I_Am_Router_entries(myTreeNode device) :
            base(device)
        {
            this.ConfigureDiagnosticLabels("BITS", "BIT00302-B", "Check for Duplicate I-Am-Router Entries");
            this.isWriteDiagnostic = true;
            this.requiresDeviceObject = false;
        }

        protected override void Execute()
        {
            // Do sanity checks
            if (!this.bacnetNode.isRouter)
            {
                this.MarkDiagnosticIgnore("Device is not a Router, ignoring");
                return;
            }

            // Indents the log so the following step lines nest under this test.
            this.LogStepIn();
            this.Log("Sending Who-Is-Router to get Routing list");
            Reports.MessageTodo("m1564", ReleaseTarget.Release1);
            this.MarkDiagnosticSuccess();
            return;
        }
    }


    /// <summary>
    /// Fetches the routing table and fails when two entries share a router port ID, since each port
    /// should carry only its directly connected network.
    /// </summary>
    public class BITS_00303_One_Entry_Per_Port :
        RouterDiagnostic
    {
        public BITS_00303_One_Entry_Per_Port(myTreeNode device) :
            base(device)
        {
            this.ConfigureDiagnosticLabels("BITS", "BIT00303", "Check that there is only one (directly connected) Routing Entry per port");
            this.isWriteDiagnostic = true;
            this.requiresDeviceObject = false;
        }

        protected override void Execute()
        {
            // Do sanity checks
            if (!this.bacnetNode.isRouter)
            {
                this.MarkDiagnosticIgnore("Device is not a router, this test is not relevant.");
                Reports.MessageTodo("m1378 - this should not happen");
                return;
            }

            this.Log("Reading Routing Table");
            // The request goes out through the tree node's bacnetNode route, and the Ack is
            // awaited below with the same 5000 ms filter used by the other table reads.
            this.deviceTreeNode.bacnetNode.bacnetRoute.SendInitRoutingTable();
            BACnetInPacket inPktAsEvent = this.WaitForPacket(5000, MessageTypeNet.NETWORK_MESSAGE_TYPE.initializeRoutingTableAck);
            if (inPktAsEvent == null)
            {
                this.MarkDiagnosticFailed("Timeout waiting for the Routing Table");
                return;
            }
            var routerTableList = ((NetworkMessageInitRtTableAck)inPktAsEvent.networkMessage).routerTableList;
            // An empty table is treated as a configuration problem and marked skipped, not failed.
            if (routerTableList.Count == 0)
            {
                this.MarkDiagnosticSkippingTest("tpde00818 - Router table is empty. Configure the router and retest.");
                return;
            }

            this.Log("Looking for multiple entries for a single Router Port in Routing Table");
            // For each entry, later entries with the same port ID are appended to the message. The
            // check inside the inner loop fails on the first match. For example, (port 1, net 10)
            // and (port 1, net 20) give "Multiple Entries for Router Port 1, Network Numbers: 10,
            // 20".
            for (int i = 0; i < routerTableList.Count; i++)
            {
                bool foundOne = false;
                string errorMsg = "tpde00819 - Multiple Entries for Router Port " + routerTableList[i].BACnetRouterPortID +
                    ", Network Numbers: " + routerTableList[i].networkNumber;
                for (int j = i + 1; j < routerTableList.Count; j++)
                {
                    if (routerTableList[i].BACnetRouterPortID == routerTableList[j].BACnetRouterPortID)
                    {
                        errorMsg += ", " + routerTableList[j].networkNumber;
                        foundOne = true;
                    }
                    if (foundOne)
                    {
                        this.MarkDiagnosticFailed(
                            errorMsg + ". There should only be a single entry for the _directly connected_ network.");
                        return;
                    }
                }
            }

            this.MarkDiagnosticSuccess();
        }
    }


    /// <summary>
    /// Writes copies of existing routing entries back to the router three ways: the same entry, an
    /// entry from another port, and the first entry with its port ID changed. After each write it
    /// rereads the table to confirm no duplicate network number appeared.
    /// </summary>
    public class BITS_00305ǂA_Attempt_To_Write_Duplicate_Routing_Entry_with_Init_RT_Table :
        RouterDiagnostic
    {
        public BITS_00305ǂA_Attempt_To_Write_Duplicate_Routing_Entry_with_Init_RT_Table(myTreeNode device) :
            base(device)
        {
            this.ConfigureDiagnosticLabels("BITS", "BIT00305-A", "Attempt to add Duplicate Routing Entry using Init-Routing-Table");
            this.isWriteDiagnostic = true;
            this.requiresDeviceObject = false;
        }

        protected override void Execute()
        {
            // Do sanity checks
            if (!this.bacnetNode.isRouter)
            {
                this.MarkDiagnosticIgnore("This device is not a router. Ignoring");
                Reports.MessageTodo("m1379 - this should not happen");
                return;
            }
            // The first read fills routingTableEntries. An empty table already ends the test
            // there, so Count - 1 on the next line indexes a real entry.
            if (ReadRoutingTableAndCheckNoDupes()) { return; }

            Reports.MessageTodo("m2495 - reimplement");
            // Takes the last entry as the one to duplicate.
            var rte = this.bacnetNode.routingFeatures.routingTableEntries[this.bacnetNode.routingFeatures.routingTableEntries.Count - 1];
            this.Log(string.Format("Attempting to write duplicate Network Number entry {0} to Router Port ID {1}", rte.networkNumber, rte.BACnetRouterPortID));
            // Writes back an entry the router already holds, on the same port.
            this.bacnetNode.WriteRoutingTableEntry(rte, false);
            if (ReadRoutingTableAndCheckNoDupes()) { return; }
            this.LogStepOut();
            this.Log("-----------------------------------------------------------------------------");

            this.LogStepIn();
            RoutingTableEntry othrRTE = null;
            // By now routingTableEntries holds the list from the latest reread. The search takes
            // the first entry whose port differs from rte's, and fails the test if all entries
            // share one port.
            foreach (var rtei in this.bacnetNode.routingFeatures.routingTableEntries)
            {
                // Get another one that is for a DIFFERENT Router Port ID
                if (rtei.BACnetRouterPortID != rte.BACnetRouterPortID)
                {
                    othrRTE = rtei;
                    break;
                }
            }
            if (othrRTE == null)
            {
                this.MarkDiagnosticFailed("tpde00820 - Could not find a second router port to use.");
                return;
            }
            else
            {
                this.Log(string.Format("Attempting to write duplicate Network Number entry {0} to Router Port ID {1}", othrRTE.networkNumber, othrRTE.BACnetRouterPortID));
                this.bacnetNode.WriteRoutingTableEntry(othrRTE, false);

                if (ReadRoutingTableAndCheckNoDupes()) { return; }
                this.LogStepOut();
                this.Log("-----------------------------------------------------------------------------");

                this.LogStepIn();
                // rte keeps its network number, so the next write claims that network on a
                // different port ID.
                rte.BACnetRouterPortID = 79; // unknown port ID
                this.Log(string.Format("Attempting to write duplicate Network Number entry {0} to Router Port ID {1}", rte.networkNumber, rte.BACnetRouterPortID));
                this.bacnetNode.WriteRoutingTableEntry(rte, false);

                if (ReadRoutingTableAndCheckNoDupes()) { return; }

                this.MarkDiagnosticSuccess();
                return;
            }
        }

        /// <summary>
        /// Clears the queue, sends Initialize-Routing-Table, and waits up to 5 s for the Ack. It
        /// stores the returned list on the node and runs CheckForRTEduplicates on it. It returns
        /// true once an outcome has been marked, and false when the table is fine.
        /// </summary>
        protected bool ReadRoutingTableAndCheckNoDupes(bool showLog = true)
        {
            if (showLog)
            {
                this.Log("Reading Routing Table using INIT_RT_TABLE");
            }

            // Clearing first stops a packet queued during earlier steps from being taken as this
            // read's reply.
            this.pktQueueToDiagnosticApplication.Clear();

            this.bacnetNode.bacnetRoute.SendInitRoutingTable();
            // Waits on the diagnostic queue directly, filtered to the Initialize-Routing-Table-Ack
            // type. Anything else, including a timeout, fails on the next check.
            var response = this.pktQueueToDiagnosticApplication.WaitForExchange(
                5000, false, false, false, null, null, MessageTypeNet.NETWORK_MESSAGE_TYPE.initializeRoutingTableAck);
            if (!(response is RespTypeNetworkMessageInitRoutingTableAck))
            {
                this.MarkDiagnosticFailed("tpde00821 - Unexpected Response: " + response);
                return true;
            }
            // This replaces the node's list with the one just read, so later code that indexes
            // routingTableEntries sees the router's current table.
            this.bacnetNode.routingFeatures.routingTableEntries = ((RespTypeNetworkMessageInitRoutingTableAck)response).routingTable;
            if (BITS_00302ǂA_Checking_for_duplicate_Router_Table_entries.CheckForRTEduplicates(this, ((RespTypeNetworkMessageInitRoutingTableAck)response).routingTable))
            {
                return true;
            }
            if (showLog)
            {
                this.Log("All seems well.");
            }
            return false;
        }
    }


    /// <summary>
    /// Announces with I-Am-Router that this tool reaches the router's own local network number. The
    /// router must then stay silent to a Who-Is-Router for that number. The router's table is then
    /// restored from a backup and reread, and it must equal the backup entry by entry.
    /// </summary>
    public class BITS_00305ǂB_Attempt_To_Overwrite_Accessible_Route_In_Routing_Table_with_I_Am_Router :
        BITS_00305ǂA_Attempt_To_Write_Duplicate_Routing_Entry_with_Init_RT_Table
    {
        public BITS_00305ǂB_Attempt_To_Overwrite_Accessible_Route_In_Routing_Table_with_I_Am_Router(myTreeNode device) :
            base(device)
        {
            this.ConfigureDiagnosticLabels("BITS", "BIT00305-B", "Attempt to overwrite Accessible Route in Routing Table with I-Am-Router");
            this.isWriteDiagnostic = true;
            this.requiresDeviceObject = false;
            // Marked as requiring the device under test to be a router.
            this.requiresIUTbeRouter = true;
            this.approximateDurationSeconds = 10;
        }

        /// <summary>
        /// Sends What-Is-Network-Number and waits 5 s. Only a ReqTypeError is logged; every other
        /// result, including a timeout, is passed over.
        /// </summary>
        private void ReadLocalNetworkNumber()
        {
            this.bacnetManager.SendWhatIsNetworkNumber();
            var response = this.WaitForRequest(5000);
            if (response is ReqTypeError)
            {
                this.Log("Unknown response: " + response);
                return;
            }
        }

        /// <summary>
        /// Only an error response raises ExceptionDiagFail. A timeout or an I-Am-Router reply
        /// returns normally.
        /// </summary>
        private void ReadAccessibleNetworks()
        {
            this.bacnetNode.bacnetManager.SendWhoIsRouterLocalBroadcast();
            // The router shall respond with I-Am-Router-To-Network NPDUs
            // containing the list of DNETs reachable via the DPORT. 
            // If no DNETs are reachable via DPORT, the IUT shall respond with
            // an Error message indicating the
            // situation with error class NETWORK and error code OTHER
            var response = this.WaitForResponse(5000);
            if (response is RespTypeError)
            {
                throw new ExceptionDiagFail(
                    "tpde01108 - We should always have a response from a Router. Received: " + response);
            }
        }

        private void ReconfirmNetworkNumbers()
        {
            this.Log("Refreshing BTC Router Tables");
            Reports.MessageTodo("m2496 - reimplement");
            this.ReadLocalNetworkNumber();
            this.ReadAccessibleNetworks();
            // Passing false suppresses the read's log lines. A true result means an outcome was
            // already marked, and it is turned into an ExceptionDiagFail.
            if (ReadRoutingTableAndCheckNoDupes(false))
            {
                throw new ExceptionDiagFail("tpde01109 - Could not read the Routing Table");
            }
            this.Log("All seems well, continuing");
        }

        protected override void Execute()
        {
            this.Log(string.Format("The {0} will I-Am router to say it is a router to the same Network Number the Router under test's configured Network Number.",
                Application.ProductName));
            this.Log("The Router should move that Network Number to the local port, and thereafter it should not respond to Who-Is-Router to that Network Number");
            // The local network number is read before the I-Am-Router is sent, and a result of
            // UInt16.MinValue (0) is taken to mean no number could be established.
            var localNetNumber = this.bacnetNode.EstablishLocalNetworkNumber();
            // This reference is taken before any reread. Reads assign a new list to the field, so
            // oldTable keeps the pre-test entries for the restore and for the comparison below.
            var oldTable = this.bacnetNode.routingFeatures.routingTableEntries;

            if (localNetNumber == UInt16.MinValue)
            {
                this.MarkDiagnosticFailed("tpde01110 - Could not establish a near-side Network Number for this router");
                return;
            }
            this.Log("Directly connected Routing Table Entry is: " + localNetNumber);
            this.Log("Sending I-Am-Router with Network Number " + localNetNumber);
            List<UInt16> netNumberList = new List<UInt16>() { localNetNumber };
            // The I-Am-Router lists a single network: the router's own directly connected one.
            this.bacnetManager.SendIAmRouter(netNumberList);
            // In addition, not only do we need to make sure that the message 
            // was sent. We also have to make sure that the device under test 
            // DID NOT TRANSMIT an I-Am-Router message, because that would be
            // an error.
            this.Log("Now, the router should never respond to this Who-Is-Router-To-Network " + localNetNumber);
            // The Who-Is-Router is sent as a local broadcast on the router's channel for that one
            // network number. The test passes this step only on a timeout.
            this.bacnetNode.bacnetManager.SendWhoIsRouter(new BACnetRouteBroadcastLocal(this.bacnetNode.bacnetRoute.commChannel), localNetNumber);
            var iamRouterResp = this.WaitForResponse(5000);
            if (!(iamRouterResp is RespTypeTimeout))
            {
                // The table is restored before the failure is marked, so a failing run still
                // writes the backup entries back.
                this.RepairRoutingTable(oldTable);
                this.MarkDiagnosticFailed(
                    "tpde00826 - Did not expect any response to message, yet we received this: " + iamRouterResp.ToString());
                return;
            }

            this.RepairRoutingTable(oldTable);
            // The table is reread after the restore, and the sizes must match before the entries
            // are compared position by position.
            if (ReadRoutingTableAndCheckNoDupes()) { return; }
            if (oldTable.Count != this.bacnetNode.routingFeatures.routingTableEntries.Count)
            {
                this.MarkDiagnosticFailed("tpde00827 - The backup and the new Routing Tables are different lengths");
                return;
            }
            bool mismatch = false;
            // The comparison is by index, so the same entries in a different order also fail. For
            // example, old [(1,10),(2,20)] against new [(2,20),(1,10)] mismatches at both
            // positions. Every mismatch is reported before returning.
            for (int i = 0; i < oldTable.Count; i++)
            {
                if (!this.bacnetNode.routingFeatures.routingTableEntries[i].Equals(oldTable[i]))
                {
                    MarkDiagnosticFailed(
                        "tpde00828 - Routing Table Mismatch: " + this.bacnetNode.routingFeatures.routingTableEntries[i] + " vs " + oldTable[i]);
                    mismatch = true;
                }
            }
            if (mismatch) { return; }

            this.MarkDiagnosticSuccess();
            return;
        }

        /// <summary>
        /// Writes the backup entries back one WriteRoutingTableEntry call at a time, in list order.
        /// </summary>
        private void RepairRoutingTable(List<RoutingTableEntry> backupRT)
        {
            Reports.MessageTodo("m1380 - We should do this in a single message for race conditions in the network", new System.DateTime(2014, 11, 15));
            this.Log("Attempting to restore routing table");
            foreach (RoutingTableEntry rte in backupRT)
            {
                this.bacnetNode.WriteRoutingTableEntry(rte, false);
            }
        }
    }
}
