/*
 * Exercises a router's routing-table writes. For each entry first read from the device, it adds an
 * entry with an unused network number on the same port and checks the readback. It then purges
 * that entry by writing port 0, writes the original entry back and checks again. The first
 * reading, irta, is the reference that every later readback is compared against; readbacks go into
 * result, so irta is never replaced. If any cycle sets the shared fail flag, the loop ends and the
 * whole saved table is written back. ExecuteHelper is protected so that the purge diagnostic
 * deriving from this class can run the identical sequence.
 */
using BACnetLibrary;
using GUILibrary;
using System.Collections.Generic;

namespace Diagnostics
{
    /// <summary>
    /// BC_10_2_2_6_2_Add_Entries_To_Routing&#x20;Table
    /// 
    /// This Diagnostic cleans up its own actions.
    /// </summary>
    public class BC_10_2_2_6_2_Add_Entries_To_Routing_Table : RouterDiagnostic
    {
        /// <summary>
        /// Needs the IUT to be a router and estimates about 8 seconds of run time.
        /// </summary>
        public BC_10_2_2_6_2_Add_Entries_To_Routing_Table(myTreeNode device) : base(device)
        {
            this.isWriteDiagnostic = true;
            requiresDeviceObject = false;
            this.requiresIUTbeRouter = true;
            this.approximateDurationSeconds = 8;
        }

        /// <summary>
        /// This function is used by both BC_10_2_2_6_2_Add_Entries_To_Routing_Table
        /// and BC_10_2_2_6_3_Purge_Entries_To_Routing_Table
        /// since they are functionally the same in this framework
        /// </summary>
        protected void ExecuteHelper()
        {
            // The duplicate-port check below fails on any table that holds two entries for one
            // port, so the run is gated on the one-entry-per-port dependency.
            if (DependencyCheckFails("tpde01656", typeof(BITS_00303_One_Entry_Per_Port))) return;

            bool fail = false;

            // Read our current data
            Diagnostic.Log(string.Format("Read Routing Table"), true);
            // A read error sets fail but does not return, so control still reaches the Ack check
            // below.
            RespType result = this.bacnetNode.ReadRoutingTable();
            if (result is RespTypeError)
            {
                MarkDiagnosticFailed("Failed to read routing table. Test fails.");
                fail = true;
            }

            // Anything other than an Init-Routing-Table-Ack returns here, before any write. The
            // final restore therefore never runs with a null irta.
            RespTypeNetworkMessageInitRoutingTableAck irta = result as RespTypeNetworkMessageInitRoutingTableAck;
            if (irta == null)
            {
                MarkDiagnosticFailed("tpde01657 - Unexpected Response: " + result);
                return;
            }
            Diagnostic.Log("Original Routing Table is: " + result, true);


            // Runs one add, check, purge and restore cycle per original entry. An empty original
            // table runs no cycle, and the diagnostic passes.
            foreach (var sourceTable in irta.routingTable)
            {

                // A fresh network number is fetched on each pass, so each cycle writes a different
                // test number.
                ushort newNetworkNumber = this.FindUnusedNetworkNumber();

                // Create an entry, copy over the port number of one of the entries we just read
                RoutingTableEntry newEntry = new RoutingTableEntry(newNetworkNumber, sourceTable.BACnetRouterPortID);
                Diagnostic.Log("Writing new routing table entry: " + newEntry, true);

                // Only a Reject-Message-To-Network reply counts as a failed write, and any other
                // reply goes on to the readback. This return leaves without the final restore and
                // without marking success.
                result = this.bacnetNode.WriteRoutingTableEntry(newEntry);
                if (result is RespTypeNetworkMessageRejectMessageToNetwork)
                {
                    MarkDiagnosticFailed("Unable to write routing table entry. Test fails.");
                    return;
                }

                Diagnostic.Log(string.Format("Read Test Routing Table back and confirm that NN {0} is found on port {1}", newNetworkNumber, sourceTable.BACnetRouterPortID), true);
                result = this.bacnetNode.ReadRoutingTable();
                // From this point, failures break out of the loop so that the full-table restore
                // after it runs.
                if (result is RespTypeError)
                {
                    MarkDiagnosticFailed("tpde01658 - Failed to read back routing table. Test fails. Response: " + result);
                    fail = true;
                    break;
                }

                Diagnostic.Log("Readback is: " + result, true);

                if (!(result is RespTypeNetworkMessageInitRoutingTableAck))
                {
                    MarkDiagnosticFailed(string.Format("tpde01659 - Unexpected response {0}. Test fails.", result));
                    fail = true;
                    break;
                }

                Diagnostic.Log("Ensure Routing Table contains our Test Network Number " + newNetworkNumber, true);
                // The search stops at the first entry carrying the new number. A port mismatch
                // sets fail, and the fail check below breaks out before the seen check is reached.
                bool seen = false;
                foreach (RoutingTableEntry entry in (result as RespTypeNetworkMessageInitRoutingTableAck).routingTable)
                {
                    if (entry.networkNumber == newNetworkNumber)
                    {
                        seen = true;
                        if (entry.BACnetRouterPortID != sourceTable.BACnetRouterPortID)
                        {
                            MarkDiagnosticFailed(string.Format("tpde01660 - Although the Network Number {0} was found in the Router Table, it is not assigned to the expected PortID P{1}, but to P{2}", newNetworkNumber, sourceTable.BACnetRouterPortID, entry.BACnetRouterPortID));
                            fail = true;
                        }
                        break;
                    }
                }

                if (fail)
                {
                    break;
                }

                if (seen)
                { Diagnostic.Log("It does. Good.", true); }
                else
                {
                    MarkDiagnosticFailed(string.Format("NN {0} not found. Test fails", newNetworkNumber));
                    fail = true;
                    break;
                }

                // Make sure we havn't got duplicate port entries
                Diagnostic.Log("Make sure we have not created a duplicate Port Entry", true);
                // Each entry's port is compared with the ports of the entries before it. For
                // example, with ports read back as 1, 2, 1, the third entry matches the 1 already
                // in seenPorts and fails. The inner break leaves only the seenPorts loop, so later
                // entries are still checked and may log further duplicates before the fail check
                // ends the cycle.
                List<int> seenPorts = new List<int>();

                foreach (RoutingTableEntry entry in (result as RespTypeNetworkMessageInitRoutingTableAck).routingTable)
                {
                    foreach (int port in seenPorts)
                    {
                        if (entry.BACnetRouterPortID == port)
                        {
                            MarkDiagnosticFailed(string.Format("tpde01661 - A duplicate entry {0} has been created for PortID P{1}", entry, port));
                            fail = true;
                            break;
                        }
                    }
                    seenPorts.Add(entry.BACnetRouterPortID);
                }

                if (fail)
                {
                    break;
                }

                Diagnostic.LogStepInOnce("No duplicates found. Good.");

                // Make sure we havn't stomped any of the entries that already existed
                Diagnostic.Log("Ensure that all the OTHER original Routing Table Entries still exist and that none were overwritten.", true);


                // Presence is matched by network number alone, so an original entry that survives
                // on a different port still counts as present.
                foreach (RoutingTableEntry entry in irta.routingTable)
                {
                    if (entry.BACnetRouterPortID == sourceTable.BACnetRouterPortID)
                    {
                        // Do nothing. It's normal that the entry we wrote is missing from the orginal table.
                        continue;
                    }
                    bool foundIt = false;
                    foreach (RoutingTableEntry entry2 in (result as RespTypeNetworkMessageInitRoutingTableAck).routingTable)
                    {
                        if (entry2.networkNumber == entry.networkNumber)
                        {
                            foundIt = true;
                            break;
                        }
                    }

                    if (!foundIt)
                    {
                        MarkDiagnosticFailed(string.Format("Routing Table Entry {0} has gone missing after writing {1}", entry, newEntry));
                        MarkDiagnosticFailed(string.Format("Original   : {0}", irta));
                        MarkDiagnosticFailed(string.Format("After Write: {0}", result));



                        // The missing entry is written back at once and the table is reread for
                        // the log. The fail set here is only tested at the end of the cycle, so
                        // the purge and restore steps below still run.
                        Diagnostic.Log(string.Format("Attempting to write {0} back in the hope we can restore broken Routing Table", entry), true);
                        RespType rtemp = this.device.WriteRoutingTableEntry(entry);
                        Diagnostic.Log("Reading back table to see if we were successful.", true);
                        RespType rtemp2 = this.device.ReadRoutingTable();
                        Diagnostic.Log("Hopefully, our restored Routing Table: " + rtemp2, true);


                        fail = true;
                    }
                }

                Diagnostic.LogStepInOnce("All other entries look good.");



                // Let's purge that entry
                Diagnostic.Log(string.Format("Purging Network Number {0} from the Routing Table", newNetworkNumber), true);


                // New to delete an entry with port set to 0, but with the old, newly created network number
                newEntry = new RoutingTableEntry(newNetworkNumber, (byte)0);
                Diagnostic.Log(string.Format("Deleting the recent addition, by writing [{0}] (Note port number is 0 which means 'remove')", newEntry), true);
                // A rejected purge marks failure but does not break, so the readback and checks
                // below still run for this cycle.
                result = this.bacnetNode.WriteRoutingTableEntry(newEntry);
                if (result is RespTypeNetworkMessageRejectMessageToNetwork)
                {
                    MarkDiagnosticFailed("Unable to write routing table entry the second time around. This is wrong, since we have succeeded once.");
                    fail = true;
                }


                // Read back routing table and make sure it contains all the originals
                Diagnostic.Log("Reading back new Routing Table and making sure it contains all the original entries, except the one we just cleared", true);
                // Compared with the original table, every entry not on sourceTable's port must
                // still be present after the purge.
                result = this.bacnetNode.ReadRoutingTable();
                if (result is RespTypeError)
                {
                    MarkDiagnosticFailed("tpde01662 - Failed to read back routing table. Test fails. Response: " + result);
                    fail = true;
                    break;
                }

                Diagnostic.Log("Readback is: " + result, true);

                if (!(result is RespTypeNetworkMessageInitRoutingTableAck))
                {
                    MarkDiagnosticFailed(string.Format("tpde01663 - Unexpected response {0}. Test fails.", result));
                    fail = true;
                    break;
                }

                foreach (RoutingTableEntry entry in irta.routingTable)
                {
                    if (entry.BACnetRouterPortID == sourceTable.BACnetRouterPortID)
                    {
                        // Do nothing. It's normal that the entry we wrote is missing from the orginal table.
                        continue;
                    }
                    bool foundIt = false;
                    foreach (RoutingTableEntry entry2 in (result as RespTypeNetworkMessageInitRoutingTableAck).routingTable)
                    {
                        if (entry2.networkNumber == entry.networkNumber)
                        {
                            foundIt = true;
                            break;
                        }
                    }

                    if (!foundIt)
                    {
                        MarkDiagnosticFailed(string.Format("Routing Table Entry {0} has gone missing after writing {1}", entry, newEntry));
                        MarkDiagnosticFailed(string.Format("Original     : {0}", irta));
                        MarkDiagnosticFailed(string.Format("After Restore: {0}", result));
                        fail = true;
                        break;
                    }
                }

                Diagnostic.LogStepInOnce("All other entries still present. Good.");



                Diagnostic.Log("Ensuring purged PortID no longer exists. (It may not contain a 0 Network Number", true);

                // After the purge, no entry may carry sourceTable's port, including the original
                // entry for that port, which is only written back below. For example, if
                // sourceTable is NN 5 on port 1, any port-1 entry here fails.
                foreach (RoutingTableEntry entry in (result as RespTypeNetworkMessageInitRoutingTableAck).routingTable)
                {
                    if (entry.BACnetRouterPortID == sourceTable.BACnetRouterPortID)
                    {
                        MarkDiagnosticFailed(string.Format("tpde01664 - Found unexpected Router Table Entry [{0}] in Router Table. Test Fails.", entry));
                        fail = true;
                        break;
                    }
                }

                Diagnostic.Log(string.Format("Restore purged Router Table Entry [{0}]", sourceTable), true);
                // Writing the saved original entry back is meant to leave the table as it was
                // first read, ready for the next cycle.
                result = this.bacnetNode.WriteRoutingTableEntry(sourceTable);
                if (result is RespTypeNetworkMessageRejectMessageToNetwork)
                {
                    MarkDiagnosticFailed("tpde01665 - Unable to restore purged routing table entry.");
                    fail = true;
                    break;
                }

                // Read back new Routing Table
                Diagnostic.Log("Reading back new Routing Table and making sure it contains all the original entries.", true);
                result = this.bacnetNode.ReadRoutingTable();
                if (result is RespTypeError)
                {
                    MarkDiagnosticFailed("tpde01666 - Failed to read back routing table. Test fails. Response: " + result);
                    fail = true;
                    break;
                }

                Diagnostic.Log("Readback is: " + result, true);

                if (!(result is RespTypeNetworkMessageInitRoutingTableAck))
                {
                    MarkDiagnosticFailed(string.Format("tpde01667 - Unexpected response {0}. Test fails.", result));
                    fail = true;
                    break;
                }

                // The list should contain all the ORIGINAL entries
                foreach (RoutingTableEntry entry in irta.routingTable)
                {
                    // Every original entry is now expected, including sourceTable itself, again
                    // matched by network number only.
                    bool foundIt = false;
                    foreach (RoutingTableEntry entry2 in (result as RespTypeNetworkMessageInitRoutingTableAck).routingTable)
                    {
                        if (entry2.networkNumber == entry.networkNumber)
                        {
                            foundIt = true;
                            break;
                        }
                    }

                    if (!foundIt)
                    {
                        MarkDiagnosticFailed(string.Format("Routing Table Entry {0} has gone missing after writing {1}", entry, newEntry));
                        MarkDiagnosticFailed(string.Format("Original     : {0}", irta));
                        MarkDiagnosticFailed(string.Format("After Restore: {0}", result));
                        fail = true;
                    }
                }

                // This is the only fail check after the restore, so failures from the
                // missing-entry checks above end the loop here.
                if (fail)
                {
                    break;
                }

                Diagnostic.Log("All good. Continuing.", true);

            }

            // fail stays false only when every cycle completed without setting it. A break always
            // carries fail = true, so the restore branch runs whenever the loop ended early.
            if (!fail)
            { MarkDiagnosticSuccess(); }
            else
            {
                Diagnostic.Log("tpde01668 - The test has failed, and we are going to attempt to write the complete, original Router Table to allow the device to contine functioning properly.", true);
                // The whole saved table is written back in one call. Only a RespTypeError reply is
                // reported, on top of the failure already marked.
                result = this.bacnetNode.WriteRoutingTable(irta.routingTable);
                if (result is RespTypeError)
                {
                    MarkDiagnosticFailed("tpde01669 - Restoring Router Table failed. IUT may be unusable as a router, hide this diagnostic for future test runs, restart IUT.");
                }
            }

        }




        protected override void Execute()
        {
            // The purge diagnostic overrides Execute but calls this same helper.
            this.ExecuteHelper();
        }
    }
}
