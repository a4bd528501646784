/*
 * Base class for diagnostics that need the device under test to be a router, with helpers shared
 * by the router tests. Several helpers record a failure or a skip themselves before signalling it
 * through their return value, so a caller can simply return. FindUsefulBTT chains the others: it
 * reads the routing table, then scans the manager's accessible networks under a lock for a BTT
 * Transponder. It then wraps the device found with BTTforDiagnostics.Factory.
 */
using BACnetLibrary;
using DiagnosticPrivate;
using DiagnosticSupport;
using GUILibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using Reporters;
using System.Windows.Forms;
using static BACnetLibrary.BACnetEnums;

namespace Diagnostics
{
    public class RouterDiagnostic : DiagnosticNew
    {
        public RouterDiagnostic(myTreeNode deviceTreeNode)
            : base((TreeNodeBACnetNode) deviceTreeNode)
        {
            requiresIUTbeRouter = true;
        }

        // this.Log(...), this.LogStepIn(), this.LogStepOut() (RouterDiagnosticsUnderConstruction.cs) hand on to Diagnostic's statics
        public new void Log(string message, bool logDisplay = true)
        {
            Diagnostic.Log(message, logDisplay);
        }

        public new void LogStepIn()
        {
            Diagnostic.LogStepIn();
        }

        public new void LogStepOut()
        {
            Diagnostic.LogStepOut();
        }

        public bool ConfirmRouterTableRead() 
        {

            // Uses the node's own routing-table read, not ReadRoutingTable below. It reports true
            // only when the node then holds at least one entry, and it records no outcome when it
            // returns false.
            bacnetNode.ReadRoutingTable();               // get initial routing table read
            return bacnetNode.routingFeatures.routingTableEntries.Count == 0 ? false : true;
        }

        /// <summary>
        /// Identify any BTT in the network that is stamped with the same NN as provided
        /// </summary>
        /// <param name="nn">0 will find any BTT</param>
        /// <returns></returns>
        protected BACnetDevice FindTransponder(UInt16 nn = 0)
        {
            return FindDevice("BTT Transponder", nn);
        }

        /// <summary>
        /// Builds an ANSI X3.4 character string from the model name and searches the shadow device
        /// tree with it and the network number. The ?. operator turns a missing node into null.
        /// </summary>
        protected BACnetDevice FindDevice(string modelName, UInt16 networkNumber = 0)
        {
            BACnetDatatypeCharacterString searchModel = new BACnetDatatypeCharacterString(BACnetDatatypeCharacterString.BACnetEncoding.ANSI_X34, modelName);
            TreeNodeDevice foundNode = Diagnostic.shadowTreeViewDevices.FindTreeNodeDevice(searchModel, networkNumber);

            return foundNode?.device;
        }

        /// <summary>
        /// Read the Routing Table from the device
        /// </summary>
        /// <returns>Returned Routing Table, null if the response was unexpected</returns>
        protected List<RoutingTableEntry> ReadRoutingTable()
        {
            // clear the queue and send the InitRoutingTable
            pktQueueToDiagnosticApplication.Clear();
            // Because the queue was cleared just before this send, only packets arriving
            // afterwards can satisfy the 5000 ms wait below.
            BACnetUtil.SendInitRoutingTable(deviceTreeNode.bacnetNode.bacnetRoute);

            ExchangeType response = pktQueueToDiagnosticApplication.WaitForResponse(5000, false, false, false, null, null,
                MessageTypeNet.NETWORK_MESSAGE_TYPE.INITIALIZE_ROUTING_TABLE_ACK);
            // Any response other than a routing-table acknowledgement records a failure and
            // returns null.
            if (!(response is RespTypeNetworkMessageInitRoutingTableAck))
            {
                MarkDiagnosticFailed("tpde01117 - Unexpected Response when trying to read the Routing Table: " + response.ToString());
                return null;
            }

            return ((RespTypeNetworkMessageInitRoutingTableAck) response).routingTable;
        }

        /// <summary>
        /// When the dialog ends with OK, returns true and sets response to the value the dialog
        /// left in the wrapper. Otherwise response stays null, a skip (Cancel) or a failure is
        /// recorded, and false is returned. The dialog is given 3 × 60 × 1000 = 180000 ms.
        /// </summary>
        protected bool WaitForRouterRestart(out ExchangeType response)
        {
            response = null;
            Wrapper<ExchangeType> wrappedResponse = new Wrapper<ExchangeType>(null);
            using (PacketQueue pktQueue = new PacketQueue(device.bacnetManager, ToString(), null, (BACnetDevice)device, null, false))
            {
                Diagnostic.Log("Starting 2 minute manual restart timer", true);
                FormDialogWait formDialogWait = new FormDialogWait(pktQueue, "Restart the Router " + device.ToString(), 3 * 60 * 1000, wrappedResponse, null,
                    MessageTypeNet.NETWORK_MESSAGE_TYPE.I_AM_ROUTER_TO_NETWORK);
                DialogResult dialogResult = formDialogWait.ShowDialog();
                if (dialogResult != DialogResult.OK)
                {
                    if (dialogResult == DialogResult.Cancel)
                        MarkDiagnosticSkippingTest("User canceled test");
                    else
                        MarkDiagnosticFailed("tpde00724 - Router Restart not detected.");

                    return false;
                }
                response = wrappedResponse.Wrapped;
            }
            return true;
        }

        /// <summary>
        /// Returns true after recording a failure, and false when the list is acceptable. The first
        /// problem found wins: an empty list, then, position by position, a 0, a 65535 or a later
        /// duplicate. For [5, 0], position 0 finds no match, so 0 is reported at position 1. For
        /// [5, 7, 5], the duplicate is reported at positions 0 and 2.
        /// </summary>
        protected bool CheckForAccessibleNetworkDuplicates(List<UInt16> networkNumbers)
        {
            if (networkNumbers.Count < 1)
            {
                MarkDiagnosticFailed(string.Format("tpde00837 - Router [{0}]  Accessible Network list is empty, configure (or restart) the router and retest.", device.ToString()));
                return true;
            }

            Diagnostic.Log("Looking for duplicate Network Numbers in I-Am-Router-To-Network: ", true);
            for (int i = 0; i < networkNumbers.Count; i++)
            {
                if (networkNumbers[i] == 0)
                {
                    MarkDiagnosticFailed(string.Format("tpde00838 - Network Number 0 appears at position {0}", i));
                    return true;
                }
                if (networkNumbers[i] == BACnetAddress.GlobalBroadcastNetwork)
                {
                    MarkDiagnosticFailed(string.Format("tpde00839 - Network Number 65535 appears at position {0}", i));
                    return true;
                }

                // Each pair is compared once, with j starting after i, so n numbers cost n(n−1)/2
                // comparisons.
                for (int j = i + 1; j < networkNumbers.Count; j++)
                {
                    if (networkNumbers[i] == networkNumbers[j])
                    {
                        MarkDiagnosticFailed(string.Format("tpde00840 - Duplicate Network Number [{0}], at positions {1} and {2} of I-Am-Router-To-Network response", networkNumbers[i], i, j));
                        return true;
                    }
                }
            }
            Diagnostic.Log("No duplicates found, all OK", true);
            return false;
        }


        /// <summary>
        /// Read the current routing table and try and find a BTT transponder on the other side of the router
        /// </summary>
        protected BTTforDiagnostics FindUsefulBTT()
        {
            // A routing table that reads back empty returns null here without recording a skip or
            // a failure.
            if (!ConfirmRouterTableRead())                 // get initial routing table read
                return null;

            Reports.MessageTodo("m1670 - Unless we have done a who-is-router (i.e. a real 'discover'), we wont have a list of accessible networks.", Reporters.ReleaseTarget.including_3_0_7);

            Diagnostic.Log("Looking for a BTT transponder", true);           // Find BTT
            BACnetDevice fNode = null;
            // The lock only excludes other code that locks the same list object while it is being
            // enumerated.
            lock (bacnetNode.bacnetManager.accessibleNetworks)
            {
                foreach (RouterCacheEntry cacheEntry in bacnetNode.bacnetManager.accessibleNetworks)
                {
                    // The first accessible network with a BTT Transponder on it wins; later
                    // entries are not searched.
                    fNode = FindTransponder(cacheEntry.networkNumber);
                    if (fNode != null)
                    {
                        Diagnostic.Log("Found a transponder",true);
                        break;
                    }
                }
            }

            if (fNode == null)
            {
                MarkDiagnosticSkippingTest("tpde00739 - Could not find a BTT transponder on far side of router.");
                return null;
            }

            Diagnostic.Log("Confirming we can reach the BTT through the back-channel", true);
            // A null result from Factory records a failure rather than a skip.
            BTTforDiagnostics btt = BTTforDiagnostics.Factory(fNode);
            if (btt == null)
            {
                MarkDiagnosticFailed("tpde00736 - Could not access BTT, terminating, but if we got this far, something is wrong with setup. Marking as failed.");
                return null;
            }
            return btt;
        }

    }
}
