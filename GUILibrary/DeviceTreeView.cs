/*
 * Builds a WinForms TreeView into a hierarchy of channel, router, network, device, object and
 * property nodes from BACnet packets, one packet at a time. UpdateDeviceTreeView is the entry
 * point for each packet. ProcessIAm first reconciles an I-Am against existing device nodes, and it
 * may deactivate or reactivate nodes or stop further handling. Packets flagged incoming or
 * outgoing then go through ProcessBothNodes, which places both endpoints and any routers between
 * them. Other packets get a node found or made from their route and are passed to
 * UpdateTargetWithOutgoingPacket, which dispatches on the network message, the application PDU or
 * the BVLC content. The Find methods return null when nothing matches, while the Establish methods
 * call the matching Find first and create and attach a node only when it is missing, so a repeated
 * packet reuses nodes instead of duplicating them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Reporters;
using System.Windows.Forms;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Security.Policy;
using BaseLibrary;
using BACnetLibrary;
using System.Collections;
using DeviceKnowledgebase;
using System.Drawing;
using System.Security.Cryptography;

namespace GUILibrary
    {
    public partial class DeviceTreeView
        {
        /// <summary>
        /// The wrapped control. Its root Nodes collection is expected to hold only TreeNodeChannel
        /// nodes, one per communication channel. Every search in this class starts from those
        /// roots, and several loops cast each root to that type.
        /// </summary>
        public TreeView TreeViewOnUI2;
        public static int debugCount = 0;
        /// <summary>
        /// While true, meta comments carried by an InitializeRoutingTableAck are not attached to
        /// the routing table node that the ack builds.
        /// </summary>
        bool onlyReportIssuesWithIUT = true;

        public DeviceTreeView(TreeView tv)
            {
            // Keeps the control so every later search and insertion works on the same node
            // collection.
            TreeViewOnUI2 = tv;
            // Shares the common image list so that image keys assigned to nodes, such as the table
            // icon used for BDT and FDT nodes, resolve to real images.
            tv.ImageList = FormCommonResources.GetCommonImageList();
            }

        /// <summary>
        /// Two-step lookup: first the device node matching the packet's route, then the object node
        /// under it matching the APDU's object identifier. Returns null when the device node is not
        /// found.
        /// </summary>
        TreeNodeObject FindTreeNodeObject(BACnetInPacket pkt)
            {
            TreeNodeDevice tnd = FindTreeNodeDevice(pkt);

            if (tnd == null) return null;

            return tnd.FindTreeNodeObject(((BACnetPacket)pkt).messageAPDU.objectID);
            }

        /// <summary>
        /// Linear scan of the root nodes, returning the first channel node whose channel Equals the
        /// argument, or null. A root that is not a channel node throws ProgrammingException, which
        /// enforces the rule that only channels sit at the top level.
        /// </summary>
        public TreeNodeChannel FindTreeNodeChannel(CommChannelBACnet channel)
            {
            foreach (TreeNode tn in TreeViewOnUI2.Nodes)
                {
                if (!(tn is TreeNodeChannel))
                    {
                    throw new ProgrammingException("m0290");
                    }

                TreeNodeChannel c = tn as TreeNodeChannel;

                if (c.channel.Equals(channel)) return c;
                }

            return null;
            }

        /// <summary>
        /// Delegates to FindDescendingNetworks and takes the first entry of the list it fills. The
        /// order of that list, and so which node wins when several carry the same number, is
        /// decided by each root's CreateSortedDescendingNetworkList. Returns null when no root
        /// reports a match.
        /// </summary>
        TreeNodeNetwork FindTreeNodeNetwork(ushort networkNumber)
            {
            List<TreeNodeNetwork> sortedList;

            if (FindDescendingNetworks(networkNumber, out sortedList))
                {
                return sortedList[0];
                }

            return null;
            }

        /// <summary>
        /// A route on the local BACnet network has no network node above it, so null is returned at
        /// once.
        /// </summary>
        TreeNodeNetwork FindTreeNodeNetwork(BACnetRoute route)
            {
            if (route.isOnLocalBACnetNetwork)
                {
                return null;
                }
            else
                {
                try
                    {
                    // Only a BACnetRouteDirect carries the address read here. A failed cast or a
                    // failed lookup is reported as a panic and turned into a null result instead
                    // of being propagated.
                    return FindTreeNodeNetwork(((BACnetRouteDirect)route).bacnetAddress.networkNumber);
                    }
                catch (Exception e)
                    {
                    Reports.MessagePanic("m0994", e);
                    return null;
                    }
                }

            }

        // ************************************************************************************************
        // This search function and subsequence 'add' is vital.
        // ************************************************************************************************

        public TreeNodeChannel EstablishTreeNodeChannel(CommChannelBACnet channel)
            {
            // Find-or-create. A new channel node is always added at the root, which keeps the
            // channel-only invariant that FindTreeNodeChannel checks.
            TreeNodeChannel tnc = FindTreeNodeChannel(channel);

            if (tnc != null) return tnc;

            tnc = new TreeNodeChannel(channel);
            // Added without expanding; child nodes expand their ancestors themselves when they are
            // inserted.
            TreeViewOnUI2.Nodes.Add(tnc);

            return tnc;
            }

        /// <summary>
        /// Lazily walks every root channel and yields the nodes that channel's own enumeration
        /// yields. A null active value passes through unchanged; the channel decides what true,
        /// false and null select. The foreach cast throws InvalidCastException if a root is not a
        /// channel node.
        /// </summary>
        public IEnumerable<TreeNodeBACnetNode> AllTreeNodeBACnetNodes(bool? active = null)
            {
            foreach (TreeNodeChannel tnc in this.TreeViewOnUI2.Nodes)
                {
                foreach (TreeNodeBACnetNode tnd in tnc.AllTreeNodeBACnetNodes(active)) // filtered on boolean.
                    {
                    yield return tnd;
                    }
                }
            yield break;
            }

        /// <summary>
        /// Walks every node regardless of active state and keeps only the two router node kinds,
        /// both the plain router and the router that is also a device.
        /// </summary>
        public IEnumerable<TreeNodeBACnetNode> AllTreeNodeRouters()
            {
            foreach (TreeNodeBACnetNode tnd in AllTreeNodeBACnetNodes())
                {
                if (tnd is TreeNodeRouterDevice || tnd is TreeNodeRouter)
                    {
                    yield return tnd;
                    }
                }
            yield break;
            }

        /// <summary>
        /// Copies the node sequence into a list before the first yield. Nodes added or removed
        /// while a caller's loop runs therefore do not change what this enumeration returns.
        /// </summary>
        public IEnumerable<TreeNodeDevice> AllTreeNodeDevices(bool? active = null)
            {
            List<TreeNodeBACnetNode> tndList = new List<TreeNodeBACnetNode>( AllTreeNodeBACnetNodes(active));

            foreach (TreeNodeBACnetNode tnd in tndList)
                {
                // Non-device nodes such as plain routers are filtered out.
                if (tnd is TreeNodeDevice) yield return tnd as TreeNodeDevice;
                }

            yield break;

            }

        /// <summary>
        /// Returns the first device node, in tree order, whose model name property text contains
        /// the given text. This is a substring test, so a request for "AB" also matches a model
        /// named "XAB1". A networkNumber of 0 means any network. Otherwise the device's route
        /// address must carry that network number.
        /// </summary>
        public TreeNodeDevice FindTreeNodeDevice(BACnetDatatypeCharacterString modelName, ushort networkNumber = 0)
            {
            foreach (TreeNodeDevice tnd in AllTreeNodeDevices())
                {
                try
                    {
                    // Device nodes with no device object yet have no properties to compare, so
                    // they are skipped.
                    if (tnd.device.bacnetDeviceObject == null)
                        {
                        continue;
                        }
                    BACnetPropertyModelName dsd1 = tnd.device.bacnetDeviceObject.FindProperty(PROPERTY_ID.MODEL_NAME) as BACnetPropertyModelName;

                    if (dsd1 != null)
                        {
                        String dsd2 = dsd1.ToString();
                        if (dsd2.Contains(modelName.ToString()))
                            {
                            if (networkNumber != 0)
                                {
                                // A model match on the wrong network does not end the search; the
                                // loop carries on to later devices.
                                if (tnd.device.bacnetRoute.bacnetAddress.networkNumber == networkNumber)
                                    return tnd;
                                }
                            else
                                {
                                return tnd;
                                }
                            }
                        }
                    }
                catch (Exception e)
                    {
                    // A failure on one device is reported, and the scan continues with the next
                    // one instead of aborting.
                    Reports.MessagePanic("m1500", e);
                    }
                }

            return null;
            }

        public TreeNodeBACnetNode FindTreeNodeBACnetNode(BACnetRouteDirect route)
            {
            // Only nodes selected by active true are searched, and the first node whose route
            // Equals the given route is returned.
            List<TreeNodeBACnetNode> tndList = new List<TreeNodeBACnetNode>(AllTreeNodeBACnetNodes(true));

            foreach (TreeNodeBACnetNode tnd in tndList)
                {
                if (tnd.bacnetNode.bacnetRoute.Equals(route))
                    return tnd;
                }

            return null;
            }

        public TreeNodeBACnetNode FindTreeNodeBACnetNode(BACnetInPacket pkt)
            {
            return FindTreeNodeBACnetNode(pkt.route);
            }

        public TreeNodeDevice FindTreeNodeDevice(BACnetRouteDirect route)
            {
            // Same route search as for generic nodes, restricted to device nodes and skipping any
            // device node that has no BACnet node attached.
            foreach (TreeNodeDevice tnd in AllTreeNodeDevices(true))
                {

                if (tnd.bacnetNode != null && tnd.bacnetNode.bacnetRoute.Equals(route))
                    return tnd;
                }

            return null;
            }

        public TreeNodeDevice FindTreeNodeDevice(BACnetInPacket pkt)
            {
            // Resolves a packet to a device node purely by the route it arrived on.
            return FindTreeNodeDevice(pkt.route);
            }


        public TreeNodeDevice FindTreeNodeDevice(int deviceInstance)
            {
            try
                {
                // Each root is asked to search its subtree by device instance, and the first hit
                // is returned.
                foreach (myTreeNode mtn in TreeViewOnUI2.Nodes)
                    {
                    TreeNodeDevice mtnd = mtn.FindTreeNodeDevice(deviceInstance);

                    if (mtnd != null) return mtnd;
                    }
                }
            catch
                {
                // Any exception ends the whole search. It is reported, and null is returned as if
                // nothing matched.
                Reports.MessagePanic("m0441 - This has occurred when trying to refresh treeview as smartserver is rebooting");
                }

            return null;
            }

        public bool FindDescendingNetworks(ushort networkNumber, out List<TreeNodeNetwork> sortedNetworks)
            {
            // All root channels append into one shared list, and the index passed by ref carries
            // the insertion position from one channel to the next. The result is true when at
            // least one root reported a match, even if others did not.
            bool found = false;
            sortedNetworks = new List<TreeNodeNetwork>();
            int index = 0;

            // Look in the channel nodes that will have the router nodes hanging below them.

            foreach (myTreeNode mtn in TreeViewOnUI2.Nodes)
                {
                if (mtn.CreateSortedDescendingNetworkList(networkNumber, ref index, sortedNetworks)) found = true;
                }
            return found;
            }

        TreeNodeNetwork EstablishTreeNodeNetwork(BACnetInPacket pkt)
            {
            // Reuses an existing network node for the packet's route when there is one; local
            // routes always yield null here.
            TreeNodeNetwork mtnn = FindTreeNodeNetwork(pkt.route);

            if (mtnn != null) return mtnn;

            // The channel must exist before anything can be hung below it.
            TreeNodeChannel mtnc = EstablishTreeNodeChannel(pkt.commChannelBACnet);

            #region Sort device and source - which is local.  Set up the router in between. 
            try
                {
                // A source address in the NPCI means the packet came through a router. The router
                // on this channel is established first for the source network, and that router
                // then supplies the network node.
                if (pkt.npci.sourceAdr != null) // if this is coming back from a remote device.
                    {
                    TreeNodeBACnetNode mtnbnr = EstablishTreeNodeRouterLocal(pkt.commChannelBACnet, pkt.bacnetManager, pkt.route, pkt.npci.sourceAdr.networkNumber);

                    mtnn = mtnbnr.EstablishTreeNodeNetwork(this, pkt.npci.sourceAdr.networkNumber);
                    }

                // A network node is only returned here when the router branch produced one.
                if (mtnn != null) return mtnn;


                // Fallback: a network node built from the route itself is placed directly under
                // the channel and expanded so it is visible.
                mtnn = new TreeNodeNetwork(pkt.route);
                mtnn.Expand();
                mtnc.Nodes.Add(mtnn);
                }
            catch (Exception e)
                {
                // The failure is reported and then rethrown, so callers still see the exception.
                Reports.MessagePanic("m1523", e);
                throw;
                }

            return mtnn;
            #endregion

            }

        public TreeNodeChannel FindTreeNodeChannel(BACnetRouteDirect route)
            {
            // Only local routes map directly to a channel node; remote routes always give null,
            // because their node sits below a router and network node instead.
            if (route.isOnLocalBACnetNetwork)
                {
                foreach (TreeNodeChannel mtnc in this.TreeViewOnUI2.Nodes)
                    {
                    if (route.commChannel.Equals(mtnc.channel))
                        return mtnc;
                    }
                }

            return null;
            }

        /// <summary>
        /// Decorate and populate a TreeNode that represents a network router
        /// </summary>
        /// <param name="commChannel"></param>
        /// <param name="manager"></param>
        /// <param name="directRoute"></param>
        /// <param name="singleNetworkNumber"></param>
        /// <returns></returns>


        protected TreeNodeBACnetNode EstablishTreeNodeRouterLocal(CommChannelBACnet commChannel, BACnetManager manager, BACnetRouteDirect directRoute, ushort singleNetworkNumber)
            {
            CommChannelBACnetIP cip = commChannel as CommChannelBACnetIP;

            // The channel is established first, and then only its direct children are searched for
            // a node on the router's direct route.
            TreeNodeChannel mtnc = EstablishTreeNodeChannel(commChannel);

            TreeNodeBACnetNode mtnr = mtnc.FindTreeNodeBACnetNode(directRoute); // all of the children of the channel

            // No node yet on that address: a fresh router node for the single network is created
            // under the channel.
            if (mtnr == null)
                {
                // custom create the node.
                TreeNodeRouter mtnrnew = new TreeNodeRouter(this, manager, directRoute, singleNetworkNumber); ;
                mtnc.Nodes.Add(mtnrnew);

                return mtnrnew;
                }
            else
                {
                // The existing node already acts as a router, so only the network is added to it.
                // No node is replaced.
                if (mtnr is TreeNodeRouterDevice)
                    {
                    TreeNodeRouterDevice trd = (TreeNodeRouterDevice)mtnr;

                    trd.EstablishTreeNodeNetwork(this, singleNetworkNumber);

                    return mtnr;
                    }

                if (mtnr is TreeNodeRouter)
                    {
                    TreeNodeRouter trr = (TreeNodeRouter)mtnr;
                    trr.EstablishTreeNodeNetwork(this, singleNetworkNumber);
                    return mtnr;
                    }

                // A device node that turns out to route is rebuilt as a router-device. It is given
                // the network and swapped into the same channel position. Removing the old node
                // before adding the new one avoids two children on one address.
                if (mtnr is TreeNodeDevice)
                    {
                    // We get these when the actual device I-Am's on a network I have no idea about.
                    // Assign custom create from this node.
                    TreeNodeRouterDevice trd = new TreeNodeRouterDevice(mtnr as TreeNodeDevice);

                    trd.EstablishTreeNodeNetwork(this, singleNetworkNumber);

                    mtnc.Nodes.Remove(mtnr);
                    mtnc.Nodes.Add(trd);

                    return trd;
                    }

                // now we just have a normal host.
                TreeNodeRouter mtrr = new TreeNodeRouter(mtnr);
                mtrr.EstablishTreeNodeNetwork(this, singleNetworkNumber);
                mtnc.Nodes.Remove(mtnr);
                mtnc.Nodes.Add(mtrr);

                return mtrr;
                }
            }

        // ************************************************************************************************
        // This is incoming and outgoing on the same UDP port.
        // ************************************************************************************************

        protected void ProcessBothNodes(DeviceTreeView tv, BACnetPacket pkt)
            {
            // Four address slots describe the two endpoints and the routers between them. The
            // "out" side is the packet's source and the "in" side its destination. The local
            // router MAC is set only when the source is behind a router, and the remote router MAC
            // only when the destination is. A null network number means that endpoint is on the
            // local network.
            BACnetMACaddress mtpOutLocal = null;
            BACnetMACaddress mtmInLocal = null;

            BACnetMACaddress mtpOutRemote;
            BACnetMACaddress mtmInRemote;

            ushort? localNetNumber;
            ushort? remoteNetNumber;

            BACnetInPacket bpkt = pkt as BACnetInPacket;

            // The rest of the method relies on BACnetInPacket members. Because this check sits
            // before the try block, its ProgrammingException reaches the caller instead of being
            // reported by the catch below.
            if (bpkt == null)
                {
                throw new ProgrammingException("m2325");
                }

            try
                {
                // Incoming example: a packet with source address network 5 and MAC m gives local
                // router = the directly connected MAC, localNetNumber = 5, and remote source = m.
                // Without a source address, the sender's IP endpoint is itself the source node.
                if (pkt.isIncoming)
                    {
                    if (pkt.npci.sourceAdr != null)
                        {
                        mtmInLocal = bpkt.directlyConnectedBACnetMACAddress;
                        localNetNumber = pkt.npci.sourceAdr.networkNumber;
                        mtpOutRemote = pkt.npci.sourceAdr.mac;
                        }
                    else
                        {
                        mtpOutRemote = new BACnetMACaddressIPEP(bpkt.srcIPEP);
                        localNetNumber = null;
                        mtmInLocal = null;
                        }

                    if (pkt.npci.dadr != null)
                        {
                        remoteNetNumber = pkt.npci.dadr.networkNumber;
                        // The capture endpoint is read from a CommChannelBACnetPcapFile. On any
                        // other channel type this cast throws, and the catch at the end reports it
                        // as m2329.
                        mtpOutLocal = new BACnetMACaddressIPEP(((CommChannelBACnetPcapFile)bpkt.commChannelBACnet).captureIPEP);
                        mtmInRemote = pkt.npci.dadr.mac;
                        }
                    else
                        {
                        remoteNetNumber = null;
                        mtpOutLocal = null;
                        // With no destination address, the destination is the packet's own IP
                        // destination on the local network.
                        mtmInRemote = new BACnetMACaddressIPEP(bpkt.dstIPEP);
                        }
                    }
                else if (pkt.isOutgoing)
                    {
                    // Outgoing packets mirror the incoming mapping. Here the capture endpoint
                    // serves as the local router side, and the route's local MAC serves as the
                    // remote router side.
                    if (pkt.npci.sourceAdr != null)
                        {
                        mtpOutRemote = pkt.npci.sourceAdr.mac;
                        localNetNumber = pkt.npci.sourceAdr.networkNumber;
                        mtmInLocal = new BACnetMACaddressIPEP(((CommChannelBACnetPcapFile)bpkt.commChannelBACnet).captureIPEP);
                        }
                    else
                        {
                        localNetNumber = null;
                        mtmInLocal = null;
                        mtpOutRemote = new BACnetMACaddressIPEP(pkt.srcIPEP);
                        }

                    if (pkt.npci.dadr != null)
                        {
                        remoteNetNumber = pkt.npci.dadr.networkNumber;
                        mtpOutLocal = ((BACnetRoute)bpkt.route).localMACaddress;
                        mtmInRemote = pkt.npci.dadr.mac;
                        }
                    else
                        {
                        remoteNetNumber = null;
                        mtpOutLocal = null;
                        mtmInRemote = new BACnetMACaddressIPEP(pkt.dstIPEP);
                        }
                    }
                else
                    {
                    // Only reachable when neither direction flag is set. UpdateDeviceTreeView
                    // calls this method only when one of them is, and the exception is caught and
                    // reported below.
                    throw new ProgrammingException("m2326");
                    }

                CommChannelBACnet commChannel = ((BACnetInPacket)(object)pkt).commChannelBACnet;
                // The channel is the anchor for both the directly connected routers and any local
                // endpoint nodes.
                TreeNodeChannel mtnc = EstablishTreeNodeChannel(commChannel); // primary - as it has both direct (local) nodes and one of the other routers (above).
                TreeNodeBACnetNode outNode = null;
                TreeNodeBACnetNode inNode = null;

                if (mtmInLocal != null)
                    {
                    // Network number 0 is treated as invalid for a routed source. The packet is
                    // reported, and the rest of it is abandoned, with only the channel node
                    // created.
                    if (localNetNumber.Value == 0)
                        {
                        Reports.MessagePanic("m2327 - grok", pkt.ToString());
                        return;
                        }

                    // The router through which the source was reached is registered for the source
                    // network and tagged with the packet index.
                    outNode = mtnc.EstablishTreeNodeRouter(tv, pkt.bacnetManager, new BACnetRouteDirect(commChannel, mtmInLocal), localNetNumber.Value, pkt.packetIndex);
                    }

                if (mtpOutLocal != null)
                    {
                    // The same check is applied for the destination side. A global-broadcast
                    // destination skips router creation, because it names no single network behind
                    // one router.
                    if (remoteNetNumber.Value == 0)
                        {
                        Reports.MessagePanic("m2328 - grok", pkt.ToString());
                        return;

                        }
                    else if (remoteNetNumber.Value != BACnetAddress.GlobalBroadcastNetwork) // don't bother for global broadcast. 
                        inNode = mtnc.EstablishTreeNodeRouter(tv, pkt.bacnetManager, new BACnetRouteDirect(commChannel, mtpOutLocal), remoteNetNumber.Value, pkt.packetIndex);
                    }

                TreeNodeBACnetNode nodeOutRemote;

                // The source endpoint goes directly under the channel when it is local. Otherwise
                // it goes under the network node for its number, which the router established
                // above is expected to have created. If that lookup returns null, the resulting
                // exception is caught and reported below.
                if (localNetNumber == null) // is on the local network.
                    {
                    nodeOutRemote = mtnc.EstablishTreeNodeBACnetNode(pkt.bacnetManager, new BACnetRouteDirect(commChannel, mtpOutRemote), pkt.packetIndex);
                    }
                else
                    {
                    TreeNodeNetwork mtnn = FindTreeNodeNetwork(localNetNumber.Value);
                    nodeOutRemote = mtnn.EstablishTreeNodeBACnetNode(pkt.bacnetManager, new BACnetRouteDirect(commChannel, mtmInLocal, localNetNumber.Value, mtpOutRemote), pkt.packetIndex);
                    }

                TreeNodeBACnetNode nodeInRemote;

                if (remoteNetNumber == null) // is on the local network.
                    {
                    nodeInRemote = mtnc.EstablishTreeNodeBACnetNode(pkt.bacnetManager, new BACnetRouteDirect(commChannel, mtmInRemote), pkt.packetIndex);
                    }
                else
                    {
                    // Broadcast and local-network destination numbers get no endpoint node, so
                    // only a concrete remote network produces one.
                    if (remoteNetNumber.Value != BACnetAddress.GlobalBroadcastNetwork && remoteNetNumber.Value != BACnetAddress.LocalNetwork)
                        {
                        TreeNodeNetwork mtnn = FindTreeNodeNetwork(remoteNetNumber.Value);

                        nodeInRemote = mtnn.EstablishTreeNodeBACnetNode(pkt.bacnetManager, new BACnetRouteDirect(commChannel, mtpOutLocal, remoteNetNumber.Value, mtmInRemote), pkt.packetIndex);
                        }
                    else
                        nodeInRemote = null;
                    }

                // Routers are updated before endpoints, and each update runs only when that node
                // exists for this packet.
                if (outNode != null) UpdateRouterWithOutgoingPacket(outNode, bpkt);
                if (nodeOutRemote != null) UpdateTargetWithOutgoingPacket(nodeOutRemote, bpkt);

                if (inNode != null) UpdateRouterWithIncomingPacket(inNode, bpkt);
                if (nodeInRemote != null) UpdateTargetWithIncomingPacket(nodeInRemote, bpkt);
                }
            catch (Exception e)
                {
                // Any failure inside the pairing logic is reported instead of stopping packet
                // processing in UpdateDeviceTreeView.
                Reports.MessagePanic("m2329", e);
                }
            }


        ////////////////////////////////////////////
        ////////////////////////////////////////////
        /// <summary>
        /// Note that we must preserve any existing router data otherwise if a new cylinder is identified with its local router,
        /// We lose the table entries.
        /// </summary>
        /// <param name="pkt"></param>
        /// <returns></returns>


        protected TreeNodeBACnetNode EstablishTreeNodeBACnetNode(BACnetInPacket pkt)
            {
            try
                {
                // Reuse by route first; only nodes selected as active are matched, so a
                // deactivated node on the same route is not reused here.
                TreeNodeBACnetNode mtnbn = FindTreeNodeBACnetNode(pkt);

                if (mtnbn != null) return mtnbn;

                if (pkt.route.isOnLocalBACnetNetwork)
                    {
                    // Local nodes are built by the factory and hung directly under their channel,
                    // which is expanded to show them.
                    mtnbn = TreeNodeBACnetNode.Factory(this, pkt);

                    TreeNodeChannel mtcd = EstablishTreeNodeChannel(pkt.commChannelBACnet);
                    mtcd.Nodes.Add(mtnbn);
                    mtcd.Expand();
                    }
                else
                    {
                    // This call is made for its effect. For an existing node on that address it
                    // adds the route's network under the router, so the network lookup that
                    // follows finds it there instead of creating a network node loose under the
                    // channel.
                    TreeNodeBACnetNode mtnr = EstablishTreeNodeRouterLocal(pkt.commChannelBACnet, pkt.bacnetManager, new BACnetRouteDirect(pkt.route.commChannel, pkt.route.localMACaddress), pkt.route.bacnetAddress.networkNumber);
                    mtnbn = TreeNodeBACnetNode.Factory(this, pkt);

                    // The new node is attached under the network node and opened up along with
                    // every ancestor, so it is visible at once.
                    TreeNodeNetwork mtnd = EstablishTreeNodeNetwork(pkt);  // creates tvc and a local end router if indicated.
                    mtnd.Nodes.Add(mtnbn);
                    mtnd.ExpandWithAncestors();
                    }
                return mtnbn;
                }
            catch (Exception)
                {
                throw;
                }
            }


        ////////////////////////////////////////////
        ////////////////////////////////////////////
        /// <summary>
        /// Note that we must preserve any existing router data otherwise if a new cylinder is identified with its local router,
        /// We lose the table entries.
        /// </summary>
        /// <param name="pkt"></param>
        /// <returns></returns>

        protected TreeNodeDevice EstablishTreeNodeDevice(BACnetInPacket pkt)
            {
            try
                {
                // The lookup tries the device-specific match first and then falls back to any node
                // on the same route. Either way, a device node found is returned unchanged.
                TreeNodeBACnetNode mtnbn = FindTreeNodeDevice(pkt); // the packet may contain sufficent data t locate a device specifically

                if (mtnbn is TreeNodeDevice)
                    {
                    return mtnbn as TreeNodeDevice;
                    }

                mtnbn = FindTreeNodeBACnetNode(pkt); // otherwise we just use the route.

                if (mtnbn is TreeNodeDevice)
                    {
                    return mtnbn as TreeNodeDevice;
                    }

                // A router that sends an I-Am is also a device. It is upgraded to a router-device
                // carrying the I-Am's instance and is put in the router's place under the same
                // parent.
                if (mtnbn is TreeNodeRouter)
                    {
                    if (pkt.bacnetMessage is APDUUnconfirmedServiceRequestIAm)
                        {
                        APDUUnconfirmedServiceRequestIAm iam = pkt.bacnetMessage as APDUUnconfirmedServiceRequestIAm;

                        TreeNodeRouterDevice mtrd = new TreeNodeRouterDevice(mtnbn as TreeNodeRouter, iam.objectID.objectInstance);

                        TreeNode mtPrevParent = mtnbn.Parent;// shuffle to the point where the global router goes now.
                        mtPrevParent.Nodes.Remove(mtnbn);
                        mtPrevParent.Nodes.Add(mtrd);


                        // The vendor, segmentation and max APDU values from the I-Am are stored on
                        // the new device object. The I-Am reconciliation in ProcessIAm later
                        // compares against these.
                        mtrd.device.bacnetDeviceObject.StoreProperty(iam.vendorID);
                        mtrd.device.bacnetDeviceObject.StoreProperty(PROPERTY_ID.SEGMENTATION_SUPPORTED, iam.segmentationSupported);
                        mtrd.device.bacnetDeviceObject.StoreProperty(PROPERTY_ID.MAX_APDU_LENGTH_ACCEPTED, iam.maxAPDUlen);

                        mtrd.ExpandWithAncestors();

                        return mtrd;
                        }
                    else
                        return new TreeNodeRouterDevice(mtnbn as TreeNodeRouter); // may not know network
                    }
                else
                    {
                    if (mtnbn != null)
                        {
                        // A non-device node on the same route that sends an I-Am is swapped, in
                        // the same parent, for a device node built from it and the packet.
                        if (pkt.bacnetMessage is APDUUnconfirmedServiceRequestIAm)
                            {
                            APDUUnconfirmedServiceRequestIAm iam = pkt.bacnetMessage as APDUUnconfirmedServiceRequestIAm;

                            TreeNodeDevice mtd = new TreeNodeDevice(mtnbn, pkt);
                            TreeNode mtPrevParent = mtnbn.Parent;
                            mtPrevParent.Nodes.Remove(mtnbn);
                            mtPrevParent.Nodes.Add(mtd);

                            return mtd;
                            }
                        else
                            return new TreeNodeDevice(pkt);
                        }

                    TreeNodeBACnetNode mtpNode;

                    // No node exists on this route at all, so placement follows
                    // EstablishTreeNodeBACnetNode: directly under the channel when local, or under
                    // router and network when remote.
                    if (pkt.route.isOnLocalBACnetNetwork)
                        {
                        mtpNode = TreeNodeBACnetNode.Factory(this, pkt) as TreeNodeDevice;

                        TreeNodeChannel mtcd = EstablishTreeNodeChannel(pkt.commChannelBACnet);
                        mtcd.Nodes.Add(mtpNode);
                        mtcd.Expand();
                        }
                    else
                        {
                        // Called for its effect of adding the route's network under the local
                        // router before the network node is looked up.
                        TreeNodeBACnetNode mtnr = EstablishTreeNodeRouterLocal(pkt.commChannelBACnet, pkt.bacnetManager, new BACnetRouteDirect(pkt.route.commChannel, pkt.route.localMACaddress), pkt.route.bacnetAddress.networkNumber);
                        mtpNode = TreeNodeBACnetNode.Factory(this, pkt) as TreeNodeDevice;

                        TreeNodeNetwork mtnd = EstablishTreeNodeNetwork(pkt);  // creates tvc and a local end router if indicated.

                        mtnd.Nodes.Add(mtpNode);
                        mtnd.ExpandWithAncestors();
                        }
                    return mtpNode as TreeNodeDevice;
                    }
                }
            catch (Exception)
                {
                throw;
                }
            }

        TreeNodeObject EstablishTreeNodeObject(BACnetInPacket pkt)
            {
            // Find-or-create; the device is established first so the object always has a parent.
            TreeNodeObject mtpo = FindTreeNodeObject(pkt);

            if (mtpo != null) return mtpo;

            TreeNodeDevice mtpd = EstablishTreeNodeDevice(pkt);

            // Without a device there is nowhere to attach an object, so null flows back to
            // property establishment.
            if (mtpd == null)
                {
                return null;
                }

            // manually create a new object from here, so we can use custom creation
            // combining the innocuous create() and add object steps.  

            TreeNodeObject mtnto = new TreeNodeObject(mtpd.device, pkt);

            // The device node's own add method inserts the object, instead of a direct Nodes.Add.
            mtpd.AddTreeNodeObject(mtnto);
            return mtnto;
            }

        TreeNodeProperty FindTreeNodeProperty(BACnetInPacket pkt)
            {
            // Property lookup needs both the object node and a property identifier decoded from
            // the APDU.
            TreeNodeObject mtpd = FindTreeNodeObject(pkt);

            if (mtpd == null) return null;
            BACnetProperty bppi = ((BACnetPacket)pkt).messageAPDU.GetBacnetProperty(); // may need to go to specific info to obtain this data - not sure

            if (bppi == null)
                {
                // An APDU with no decodable property is reported with the packet text, and null is
                // returned.
                Reports.MessagePanic("m0876 - " + pkt.ToString());
                return null;
                }
            return mtpd.FindTreeNodeProperty(bppi.propertyID.Value);
            }

        protected TreeNodeProperty EstablishTreeNodeProperty(BACnetInPacket pkt)
            {
            // Each level, from object to device to channel, is created on demand. The chain stops
            // with null if the object or the property cannot be determined.
            TreeNodeProperty mtnpr = FindTreeNodeProperty(pkt);

            if (mtnpr != null) return mtnpr;

            TreeNodeObject mtpo = EstablishTreeNodeObject(pkt);

            if (mtpo == null)
                {
                return null;
                }

            BACnetProperty bppi = ((BACnetPacket)pkt).messageAPDU.GetBacnetProperty(); // may need to go to specific info to obtain this data - not sure

            if (bppi == null)
                {
                return null;
                }

            // The new property node is stamped with the index of the packet that produced it.
            TreeNodeProperty mpi = new TreeNodeProperty(bppi, pkt.packetIndex);

            mtpo.Nodes.Add(mpi);

            return mpi;
            }

        private void UpdateDeviceTreeviewDetailReadPropertyAck(TreeNodeDevice tnDevice, MessageTypeApp mapdu, BACnetInPacket pkt) // APDUComplexAck
            {
            // Uses the device node's own property establishment, which is scoped to that device,
            // instead of the view-wide packet search.
            TreeNodeProperty mtpi = tnDevice.EstablishTreeNodeProperty(pkt); // even more chances to connect on this one

            BACnetProperty bppi = mapdu.GetBacnetProperty(); // this may not be the correct data, need to check the object property identifier.

            String version = null, type = null;

            if (bppi != null && mtpi != null)
                {
                try
                    {
                    // A failed value update is reported, but the subitem refresh, parent text and
                    // device checks below still run.
                    mtpi.UpdateTreeNodeProperty(bppi, pkt.packetIndex);
                    }
                catch (Exception e)
                    {
                    Reports.MessagePanic("m1963", e);
                    }

                if (bppi.hasSubitems)
                    {
                    // Subitems are rebuilt from scratch on each ack, so entries from an earlier
                    // read do not linger. The unique add also drops repeats within one list.
                    mtpi.Nodes.Clear();
                    foreach (String s in mtpi.associatedProperty.GetSubitems(false))
                        {
                        mtpi.AddMyTreeNodeTextUnique(s);
                        }
                    }
                (mtpi.Parent as TreeNodeObject).UpdateText(bppi); // whenever we get a new one of these we update all the parents.

                mtpi.DecorateMetacomments(pkt.metaComments);

                // Only device-object properties go on to update the device model and run the
                // status and version checks.
                if (mapdu.objectID.objectType == BACnetEnums.OBJECT_TYPE.DEVICE)
                    {
                    // The device node sits two levels up: property, then object, then device.
                    TreeNodeDevice tndbnd = mtpi.Parent.Parent as TreeNodeDevice;
                    if (tndbnd != null)
                        {
                        if (tndbnd.device.bacnetDeviceObject == null)
                            {
                            BACnetProperty p = pkt.GetPropertyFromPacket();
                            // The device object is created from the acked object ID when it is
                            // missing, so the property store that follows has a target.
                            tndbnd.device.EstablishObject(mapdu.objectID);
                            }

                        try
                            {
                            tndbnd.device.bacnetDeviceObject.EstablishPropertyWithUpdate(bppi);
                            }
                        catch (Exception e)
                            {
                            // If storing fails, the status and version checks and the text refresh
                            // for this ack are skipped.
                            Reports.MessagePanic("m1035 - Fix this", e);
                            return;
                            }
                        }

                    // On a SYSTEM_STATUS read, a device whose model name property equals the fixed
                    // model string checked here and whose status is not "Operational" is
                    // highlighted yellow and given a tooltip.
                    if (mtpi.associatedProperty.propertyID.Value == PROPERTY_ID.SYSTEM_STATUS)
                        {
                        BACnetProperty bp = tndbnd.device.bacnetDeviceObject.FindProperty(typeof(BACnetPropertyModelName));

                        if (bp != null && bp.Equals("SSBI01"))
                            {
                            if (!(mapdu.GetBacnetProperty().ToString().Equals("Operational")))
                                {
                                tndbnd.BackColor = System.Drawing.Color.Yellow;
                                tndbnd.ToolTipText = "Not Authorized, will only run for 72 hours. Contact support@vendor.example";
                                }
                            }
                        }

                    // The version check needs both firmware revision and model name. Whichever of
                    // the two arrives second triggers it, so the check runs regardless of read
                    // order. When CheckVersion fails, an orange tooltip reports the read value,
                    // the expected version, and the type note when one is given.
                    if (mtpi.associatedProperty.propertyID.Value == PROPERTY_ID.FIRMWARE_REVISION)
                        {
                        BACnetProperty modelName = tndbnd.device.bacnetDeviceObject.FindProperty(typeof(BACnetPropertyModelName));

                        if (modelName != null)
                            {
                            if (!VersionCheck.CheckVersion(modelName.ToString(), mapdu.GetBacnetProperty().ToString(), out version, out type))
                                {
                                String text = "Obsolete Version - Reported: " + mapdu.GetBacnetProperty().ToString() + ", expected " + version;
                                if (type != null) text += ". " + type;
                                tndbnd.AddToolTipText(Color.Orange, text);
                                }
                            }
                        }
                    else if (mtpi.associatedProperty.propertyID.Value == PROPERTY_ID.MODEL_NAME)
                        {
                        BACnetProperty firmWare = tndbnd.device.bacnetDeviceObject.FindProperty(typeof(BACnetPropertyFirmwareRevision));

                        // The firmware value is only trusted once it has actually been read; a
                        // property that exists but was never read is ignored.
                        if (firmWare != null && !firmWare.neverRead)
                            {
                            if (!VersionCheck.CheckVersion(mapdu.GetBacnetProperty().ToString(), firmWare.ToString(), out version, out type))
                                {
                                String text = "Obsolete Version - Reported: " + firmWare.ToString() + ", expected " + version;
                                if (type != null) text += ". " + type;
                                tndbnd.AddToolTipText(Color.Orange, text);
                                }
                            }
                        }

                    // The device label is refreshed after any device-object property change.
                    tndbnd.UpdateText();
                    }
                }
            }

        // ************************************************************************************************
        // This is the big one.  We get every packet through here.
        // ************************************************************************************************

        public void UpdateDeviceTreeView(BACnetInPacket pkt)
            {
            // Lets a debugging session stop on every packet when the matching break flag is set.
            if (BaseLib.CheckBreakPointFlag(BreakType.Device_Rings_A_Bell))
                Debugger.Break();

            // False means the I-Am was absorbed by an existing node, whether matched, filled in or
            // reactivated. No new node should be created for it, so processing ends.
            if (!ProcessIAm(pkt)) // MAY DEACTIVATE TREEVIEW NODES.
                {
                return;
                }

            // Packets with a direction are handled as a source and destination pair. Returning
            // here keeps them from also being processed as a single target below.
            if (pkt.isIncoming || pkt.isOutgoing) // junction router here - handles both incoming and outgoing.
                {
                ProcessBothNodes(this, pkt); // may also set up routers.
                return;
                }


            // Everything else is attached to the node for its route, created if necessary, and
            // then decoded into that node.
            TreeNodeBACnetNode mtnbn = EstablishTreeNodeBACnetNode(pkt);

            UpdateTargetWithOutgoingPacket(mtnbn, pkt);
            }

        private void DeactivateInstance(TreeNodeDevice tnd, uint deviceInstance, BACnetRoute route)
            {
            // The message names the claiming device's instance and address. It does not use the
            // address of the node being deactivated.
            tnd.DecorateWarningText(String.Format("Deactivated because Device with an identical Instance Dev:{0}, BACnet Address [{1}] claims this Instance with an I-Am message", deviceInstance, route.bacnetAddress), false);
            // This flag marks the node as deactivated. Clearing it is how ProcessIAm reactivates a
            // node.
            tnd.deactivated2 = true;
            }

        private void DeactivateRoute(TreeNodeDevice tnd, BACnetRoute route, uint deviceInstance)
            {
            tnd.DecorateWarningText(String.Format("Deactivated because another Dev:{1} with an identical BACnet Address [{0}] claims this BACnet Address with an I-Am message", route.bacnetAddress, deviceInstance), false);
            tnd.deactivated2 = true;
            }

        private void Deactivate(TreeNodeDevice tnd, String reason)
            {
            // The reason is passed through string.Format with no arguments, so it is shown as
            // written apart from format processing of braces.
            tnd.DecorateWarningText(string.Format(reason), false);
            tnd.deactivated2 = true;
            }


        /// <summary>
        /// Marks every device node, among those selected as active, that has a BACnet node and a
        /// device object whose instance equals deviceInstance. Returns true if at least one was
        /// marked. The route only appears in the warning text.
        /// </summary>
        private bool DeactivateDevID(uint deviceInstance, BACnetRouteDirect route) // finds all the matching instances
            {
            bool reactivated = false;
            // For each Ping, even ones we don't see I-Am for.  Ping is sufficient.
            foreach (TreeNodeDevice tnd in AllTreeNodeDevices(true))
                {
                if (tnd.bacnetNode != null)
                    {
                    if (tnd.device.bacnetDeviceObject != null)
                        {
                        if (tnd.device.bacnetDeviceObject.propObjectID.objectID.objectInstance == deviceInstance)
                            {
                            DeactivateInstance(tnd, deviceInstance, route);
                            reactivated = true;
                            }
                        }
                    }
                }

            return reactivated;
            }

        /// <summary>
        /// Marks every device node, among those selected as active, whose device route Equals the
        /// given route, and returns true if any was marked.
        /// </summary>
        private bool DeactivateBACaddr(BACnetRoute route, uint deviceInstance) // finds all the matching BACnet Addresses
            {
            // For each Ping, even ones we don't see I-Am for.  Ping is sufficient.
            bool reactivated = false;

            foreach (TreeNodeDevice tnd in AllTreeNodeDevices(true))
                {
                if (tnd.bacnetNode != null)
                    {
                    if (tnd.device.bacnetRoute.Equals(route))
                        {
                        DeactivateRoute(tnd, route, deviceInstance);
                        reactivated = true;
                        }
                    }
                }
            return reactivated;
            }

        private bool ProcessIAm(BACnetInPacket pkt)
            {
            // Only unconfirmed I-Am APDUs are reconciled. Every other packet returns true so
            // normal processing continues.
            MessageTypeApp mapdu = pkt.bacnetMessage as MessageTypeApp;

            if (mapdu == null || mapdu.pduType != MessageTypeApp.PDU_TYPE.UnconfirmedRequest || mapdu.unconfirmedServiceChoice != APDUUnconfirmedService.UNCONFIRMED_SERVICE.I_AM)
                {
                return true;
                }

            APDUUnconfirmedServiceRequestIAm iam = mapdu as APDUUnconfirmedServiceRequestIAm;

            // The PDU type and service checks above should guarantee this cast. A mismatch is
            // treated as a ProgrammingException.
            if (iam == null)
                {
                throw new ProgrammingException("m2336 - why are we even trying this then? " + mapdu);
                }
            try
                {
                TreeNodeDevice tnd = null;

                // Works on a snapshot of the devices selected as active while deactivation flags
                // are changed on them.
                List<TreeNodeDevice> mtpdList = new List<TreeNodeDevice>(AllTreeNodeDevices(true));

                foreach (TreeNodeDevice mtpd in mtpdList)
                    {
                    if (mtpd.bacnetNode != null)
                        {

                        // Same instance: on the same route the node can be matched; on a different
                        // route it is deactivated as an instance clash.
                        if (mtpd.device.bacnetDeviceObject != null && mtpd.device.bacnetDeviceObject.propObjectID.objectID.objectInstance == iam.objectID.objectInstance)
                            {
                            #region Device Instance Match
                            if (mtpd.bacnetNode.bacnetRoute.Equals(pkt.route))
                                {
                                BACnetProperty bp1 = mtpd.device.bacnetDeviceObject.FindProperty(PROPERTY_ID.VENDOR_IDENTIFIER);
                                BACnetProperty bp2 = mtpd.device.bacnetDeviceObject.FindProperty(PROPERTY_ID.MAX_APDU_LENGTH_ACCEPTED);

                                bool pass = true;

                                // A device missing either the stored vendor ID or the stored max
                                // APDU cannot be confirmed as the same device, so it does not
                                // match. It is also not deactivated.
                                if (bp1 == null || bp2 == null)
                                    {
                                    pass = false;
                                    }
                                else
                                    {
                                    pass &= mtpd.device.bacnetDeviceObject != null;


                                    // Vendor is checked before max APDU, so a node that differs on
                                    // both gets the vendor message only.
                                    if (!bp1.Equals(iam.vendorID)) // if the vendor ID changes we are dealing with a replacement
                                        {
                                        Deactivate(mtpd, String.Format("New Vendor ID [{0}] does not match original [{1}], we are no longer certain we are referencing the same device. Deactivating.", iam.vendorID, bp1));
                                        pass = false;
                                        }
                                    else if (!bp2.Equals(iam.maxAPDUlen))
                                        {
                                        Deactivate(mtpd, String.Format("New Max APDU len [{0}] does not match original [{1}], we are no longer certain we are referencing the same device. Deactivating.", iam.maxAPDUlen, bp2));
                                        pass = false;
                                        }
                                    }

                                if (pass)
                                    {
                                    tnd = mtpd;
                                    }
                                }
                            else
                                {
                                // Another node already claims this instance from a different
                                // address, so that node is marked with its own route in the
                                // message.
                                DeactivateInstance(mtpd, iam.objectID.objectInstance, mtpd.device.bacnetRoute);
                                }
                            #endregion
                            }
                        else if (mtpd.device.bacnetDeviceObject == null && mtpd.bacnetNode.bacnetRoute.Equals(iam.parentBACnetInPacket.route))
                            {
                            mtpd.device.EmbellishWithIAm(iam); // just fills in the device's property values. Adds a device object.
                            tnd = mtpd;
                            }
                        }
                    }

                // The loop does not stop at the first match, so later nodes may still be
                // deactivated. tnd holds the last match.
                if (tnd != null) // means MATCH was successful
                    {
                    return false; // IAm was succesfully recycled, so there is no need to process it here to create a new device node.
                    }



                // this is the BACnet IP node without a BACnet instance, we want to update this node now that the same MAC has an instance.




                foreach (TreeNodeDevice mtpd in AllTreeNodeDevices(false)) // will be false ---->  ignore the deadnodes that are ones we got I-Ams for
                    {
                    if (mtpd.bacnetNode != null)
                        {
                        BACnetProperty bp1 = mtpd.device.bacnetDeviceObject?.FindProperty(PROPERTY_ID.VENDOR_IDENTIFIER);
                        BACnetProperty bp2 = mtpd.device.bacnetDeviceObject?.FindProperty(PROPERTY_ID.MAX_APDU_LENGTH_ACCEPTED);

                        if (bp1 != null && bp2 != null && mtpd.bacnetNode.bacnetRoute.Equals(pkt.route) && mtpd.device.bacnetDeviceObject != null && mtpd.device.bacnetDeviceObject.propObjectID.objectID.objectInstance == iam.objectID.objectInstance && bp1.Equals(iam.vendorID) && bp2.Equals(iam.maxAPDUlen))
                            {
                            // Before reactivating, any active node holding the same instance is
                            // deactivated. Failing that, any active node on the same route is
                            // deactivated. The warning text records which case happened.
                            if (DeactivateDevID(mtpd.device.bacnetDeviceObject.propObjectID.objectID.objectInstance, pkt.route)) // finds all the matching instances
                                {
                                mtpd.DecorateWarningText(String.Format("Reactivated - very likely to be an identical Device Instance [{0}]", iam.objectID.objectInstance), false);
                                }
                            else if (DeactivateBACaddr(mtpd.bacnetNode.bacnetRoute, iam.objectID.objectInstance))
                                {
                                mtpd.DecorateWarningText(String.Format("Reactivated - very likely to be an identical BACnet Address [{0}]", pkt.route.bacnetAddress), false);
                                }
                            else
                                {
                                mtpd.DecorateWarningText(String.Format("Reactivated"), false);
                                }

                            // Clearing the flag is the reactivation itself. Returning false stops
                            // the I-Am from creating a duplicate node.
                            mtpd.deactivated2 = false;
                            return false;
                            }
                        }
                    }

                // so if we got this far, there was no match.
                // look for any devices that match that instance or route.


                foreach (TreeNodeDevice mtpd in AllTreeNodeDevices(true)) // will be true ---->  ignore the deadnodes that are ones we got I-Ams for
                    {
                    // No existing node matched. Active nodes that conflict with the new claim are
                    // marked, and then true lets the I-Am create or update a node. The
                    // null-conditional chain skips nodes without a device object or identifier.
                    if (mtpd?.device?.bacnetDeviceObject?.propObjectID?.objectID?.objectInstance != null)
                        {
                        // Same address but a different instance.
                        if (mtpd.bacnetNode.bacnetRoute.Equals(pkt.route) && mtpd.device.bacnetDeviceObject.propObjectID.objectID.objectInstance != iam.objectID.objectInstance) // same route but different Device Id
                                                                                                                                                                               {
                            DeactivateInstance(mtpd, iam.objectID.objectInstance, pkt.route);
                            }
                        else if (!(mtpd.bacnetNode.bacnetRoute.Equals(pkt.route)) && mtpd.device.bacnetDeviceObject.propObjectID.objectID.objectInstance == iam.objectID.objectInstance) // different route but same Device Id
                                                                                                                                                                                      {
                            DeactivateRoute(mtpd, pkt.route, iam.objectID.objectInstance);
                            }
                        }
                    }

                // True means the I-Am still needs normal processing to create or update its node.
                return true;
                }
            catch (Exception e)
                {
                throw e;
                }
            }

        /// <summary>
        /// Dispatch priority is network-layer message first, then application APDU, then BVLC
        /// content. A packet with none of these throws. The target for meta comments starts as the
        /// given node and can be redirected to an upgraded device node.
        /// </summary>
        public void UpdateTargetWithOutgoingPacket(TreeNodeBACnetNode mtnbn, BACnetInPacket pkt)
            {

            // outgoing packet.
            myTreeNode mosTarget = mtnbn;

            // ************************************************************************************************

            if (pkt.networkMessage != null)
                {
                if (pkt.networkMessage is NetworkMessageNetworkNumberIs)
                    {
                    // A Network-Number-Is message records the network number on the channel the
                    // packet arrived on and refreshes the channel node.
                    TreeNodeChannel mtnc = EstablishTreeNodeChannel(pkt.route.commChannel);
                    mtnc.networkNumber = ((NetworkMessageNetworkNumberIs)pkt.networkMessage).networkNumber;
                    mtnc.Update();
                    }
                else if (pkt.networkMessage is NetworkMessageIAmRouterToNetwork) // read back response from a global broadcast read from the router, containing all connections.
                    {
                    // The sender is upgraded to a router node if needed, and each advertised
                    // network is established under it. For example, a list {5, 7} yields two
                    // network nodes. A failure on one network is reported, and the loop continues
                    // with the rest.
                    TreeNodeBACnetNode mtnr = TreeNodeBACnetNode.UpgradeToRouterIfNecessary(mtnbn);

                    // make sure every single connection exists.
                    foreach (ushort networkNumber in ((NetworkMessageIAmRouterToNetwork)pkt.networkMessage).networks)
                        {
                        try
                            {
                            mtnr.EstablishTreeNodeNetwork(this, networkNumber);
                            }
                        catch (Exception)
                            {
                            Reports.MessagePanic("m1962");
                            }
                        }
                    }
                else if (pkt.networkMessage is NetworkMessageInitializeRoutingTableAck) // read back response from a global broadcast read from the router, containing all connections.
                    {
                    TreeNodeBACnetNode mtnr = TreeNodeBACnetNode.UpgradeToRouterIfNecessary(mtnbn);

                    // Builds the routing table subtree from the ack. The meta comments go on it
                    // only when onlyReportIssuesWithIUT is false.
                    myTreeNode mtnrt = mtnr.EstablishTreeNodeRouterTable(this, (pkt.networkMessage as NetworkMessageInitializeRoutingTableAck).routingTable);

                    if (!onlyReportIssuesWithIUT)
                        {
                        mtnrt.DecorateMetacomments(pkt.metaComments);
                        }

                    if ((pkt.networkMessage as NetworkMessageInitializeRoutingTableAck).routingTable != null)
                        {
                        // A null table leaves the stored routing entries untouched, although a
                        // routing table node is still established.
                        mtnr.bacnetNode.routingFeatures.UpdateRoutingTableEntries((pkt.networkMessage as NetworkMessageInitializeRoutingTableAck).routingTable);
                        }

                    mtnr.UpdateText();
                    }


                }
            // ************************************************************************************************
            // ************************************************************************************************
            // More detailed findings here.

            else if (pkt.bacnetMessage is MessageTypeApp)
                {
                MessageTypeApp mapdu = pkt.bacnetMessage as MessageTypeApp;

                if (mapdu == null) throw new ProgrammingException("m0236");

                // Every application PDU upgrades its node to a device node, even for services that
                // are otherwise ignored below.
                TreeNodeDevice mtnd = TreeNodeBACnetNode.UpgradeToDeviceIfNecessary(mtnbn);

                switch (mapdu.pduType)
                    {

                    // unconfirmed ACKS
                    case MessageTypeApp.PDU_TYPE.UnconfirmedRequest:

                        switch (mapdu.unconfirmedServiceChoice)
                            {
                            case APDUUnconfirmedService.UNCONFIRMED_SERVICE.I_AM:
                                APDUUnconfirmedServiceRequestIAm iam = pkt.bacnetMessage as APDUUnconfirmedServiceRequestIAm;
                                mtnd.AddIam(iam, pkt.packetIndex);
                                // Meta comments for an I-Am go to the upgraded device node instead
                                // of the original node.
                                mosTarget = mtnd;
                                break;

                            case APDUUnconfirmedService.UNCONFIRMED_SERVICE.UNCONFIRMED_COV_NOTIFICATION:
                                Reports.MessageLogStepOnce(String.Format("Received Unconf COV         from {0} [{1}]", pkt.route.localMACaddress, pkt), true, false);

                                APDUunconfirmedServiceRequestCOVnotification covn = pkt.messageAPDU as APDUunconfirmedServiceRequestCOVnotification;
                                // The COV notification's object is established under the device,
                                // so the object node appears even though the values are not yet
                                // applied.
                                TreeNodeObject tno = mtnd.EstablishTreeNodeObject(covn.objectID);

                                foreach (BACnetProperty bop in covn.listOfValues)
                                    {
                                    Reports.MessagePanic("m2682 - todo");
                                    }

                                break;

                            case APDUUnconfirmedService.UNCONFIRMED_SERVICE.WHO_IS:
                            case APDUUnconfirmedService.UNCONFIRMED_SERVICE.I_HAVE:
                            case APDUUnconfirmedService.UNCONFIRMED_SERVICE.WHO_HAS:
                                break;

                            case APDUUnconfirmedService.UNCONFIRMED_SERVICE.UNCONFIRMED_PRIVATE_TRANSFER:
                                break;

                            case APDUUnconfirmedService.UNCONFIRMED_SERVICE.UNCONFIRMED_EVENT_NOTIFICATION:
                                Reports.MessageLogStepOnce(String.Format("Received Event Notification [{0}] from {1}", pkt, pkt.route.localMACaddress), true, false);

                                break;

                            default:
                                // Services decoded as UNKNOWN are dropped silently. Any other
                                // unhandled service is reported.
                                if (mapdu.unconfirmedServiceChoice != APDUUnconfirmedService.UNCONFIRMED_SERVICE.UNKNOWN) // ignore this message entirely
                                    {
                                    Reports.MessageTodoBecauseSomeoneInTheFieldGotHere("m0237 - Implement: " + mapdu.unconfirmedServiceChoice.ToString());
                                    }
                                break;
                                }

                    break;

                case MessageTypeApp.PDU_TYPE.ComplexAck:
                    switch (mapdu.confirmedServiceChoice_local)
                        {
                        case APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY:

                            // Read-property acks share the detailed handler that also runs the
                            // device status and version checks.
                            UpdateDeviceTreeviewDetailReadPropertyAck(mtnd, mapdu, pkt);
                            break;

                        case APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY_MULTIPLE:

                            UpdateDeviceTreeviewDetailReadPropertyMultipleAck(mtnd, mapdu, pkt);
                            break;

                        case APDUConfirmedService.CONFIRMED_SERVICE.GET_ALARM_SUMMARY:
                        case APDUConfirmedService.CONFIRMED_SERVICE.GET_EVENT_INFORMATION:
                            break;

                        case APDUConfirmedService.CONFIRMED_SERVICE.READ_RANGE:
                            // Read-range uses the view-wide property establishment, which walks
                            // object, device and channel from the packet. Failures of the value
                            // update are swallowed without a report.
                            TreeNodeProperty mtpi = EstablishTreeNodeProperty(pkt);

                            BACnetProperty bppi = mapdu.GetBacnetProperty(); // may need to go to specific info to obtain this data - not sure

                            if (bppi != null && mtpi != null)
                                {
                                try
                                    {
                                    mtpi.UpdateTreeNodeProperty(bppi, pkt.packetIndex);
                                    }
                                catch (Exception)
                                    {
                                    }

                                if (bppi.hasSubitems)
                                    {
                                    mtpi.Nodes.Clear();
                                    // Subitems here come from the decoded property itself, and the
                                    // node list is cleared first so only the latest range is
                                    // shown.
                                    foreach (String s in bppi.GetSubitems(false))
                                        {
                                        mtpi.AddMyTreeNodeTextUnique(s);
                                        }
                                    }
                                }

                            break;
                        case APDUConfirmedService.CONFIRMED_SERVICE.CONFIRMED_PRIVATE_TRANSFER:
                            Reports.MessageTodo("m1845", new System.DateTime(2021, 04, 25, 00, 00, 00));
                            break;

                        default:
                            // An unrecognised confirmed ack throws out of this method. The caller
                            // then sees the exception, and meta comments for the packet are not
                            // applied.
                            throw new ProgrammingException("m1036-Todo: " + mapdu.confirmedServiceChoice_local.ToString());
                        }




                    break;
                case MessageTypeApp.PDU_TYPE.ConfirmedRequest:
                    // Confirmed requests only produce a one-time log entry per kind; read requests
                    // are ignored. Nothing in the tree changes.
                    switch ((mapdu as APDUConfirmedService).confirmedServiceChoice_local)
                        {
                        case APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROPERTY:
                            Reports.MessageLogStepOnce(String.Format("Received Write Property   from {0} [{1}]", pkt.route.localMACaddress, pkt), true, false);
                            break;
                        case APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROPERTY_MULTIPLE:
                            Reports.MessageLogStepOnce(String.Format("Received Write Prop Mult  from {0} [{1}]", pkt.route.localMACaddress, pkt), true, false);
                            break;

                        case APDUConfirmedService.CONFIRMED_SERVICE.CONFIRMED_COV_NOTIFICATION:
                            Reports.MessageLogStepOnce(String.Format("Received Confirmed COV    from {0} [{1}]", pkt.route.localMACaddress, pkt), true, false);

                            break;
                        case APDUConfirmedService.CONFIRMED_SERVICE.CONFIRMED_EVENT_NOTIFICATION:
                            Reports.MessageLogStepOnce(String.Format("Received Event Notification    {0} [{1}]", pkt.route.localMACaddress, pkt), true, false);
                            break;

                        case APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY:
                        case APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY_MULTIPLE:
                            break;

                        default:
                            Reports.MessageLogStepOnce(String.Format("Received {2} from {0} [{1}]", pkt.route.localMACaddress, pkt, (mapdu as APDUConfirmedService).confirmedServiceChoice_local), true, false);
                            break;
                        }

                    break;




                // ************************************************************************************************
                // ************************************************************************************************
                // ************************************************************************************************
                // For basic confirmed messages that don't bother us very much.


                case MessageTypeApp.PDU_TYPE.SimpleAck:
                // Simple, segment, error, reject and abort PDUs carry nothing the tree shows.
                case MessageTypeApp.PDU_TYPE.SegmentAck:
                case MessageTypeApp.PDU_TYPE.Error:
                case MessageTypeApp.PDU_TYPE.Reject:
                case MessageTypeApp.PDU_TYPE.Abort:
                    break;
                default:
                    // Any other PDU type is reported, and processing goes on to the meta comments.
                    Reports.MessageTodo("m1037 - Device Treeview needs to parse this message still: " + pkt.messageAPDU.pduType.ToString());
                    break;
                }
            }
        else if (pkt.bvlcInfo != null)
            {
            // BVLC registration, results and BDT reads only expand the sender's node.
            if (pkt.bvlcInfo is BVLCinfoRegisterForeignDevice)
                {
                mtnbn.Expand();
                }
            else if (pkt.bvlcInfo is BVLCinfoResult)
                {
                mtnbn.Expand();
                }
            else if (pkt.bvlcInfo is BVLCinfoReadBDTAck)
                {
                // The BDT is shown as a child node with a table icon. Entries are established by
                // their text and the list is not cleared, so an entry already present is reused.
                myTreeNode mtnbdt = mtnbn.EstablishMyTreeNodeText("Broadcast Distribution Table");
                mtnbdt.SelectedImageKey = mtnbdt.ImageKey = "Table_32x.png";

                foreach (BDTentry entry in (pkt.bvlcInfo as BVLCinfoReadBDTAck).bdt)
                    {
                    mtnbdt.EstablishMyTreeNodeText(entry.ToString());
                    }
                }
            else if (pkt.bvlcInfo is BVLCinfoReadFDTAck)
                {
                myTreeNode mtnbdt = mtnbn.EstablishMyTreeNodeText("Foreign Device Table");
                mtnbdt.SelectedImageKey = mtnbdt.ImageKey = "Table_32x.png";

                // The FDT list is cleared first, so it always reflects the latest ack only. Both
                // the table and its owner are expanded.
                mtnbdt.Nodes.Clear();
                foreach (FDTentry entry in (pkt.bvlcInfo as BVLCinfoReadFDTAck).foreignDeviceTable)
                    {
                    mtnbdt.EstablishMyTreeNodeText(entry.ToString());
                    }
                mtnbdt.Expand();
                mtnbn.Expand();
                }
            else if (pkt.bvlcInfo is BVLCinfoReadBDT)
                {
                mtnbn.Expand();
                }
            else
                {
                // Only decoded packets of an unhandled BVLC kind are reported. In both cases any
                // meta comments are written to the log.
                if (pkt.decoded)
                    {
                    String errorString = pkt.ToString();
                    Reports.MessagePanic("m0385 - implement " + pkt.bvlcInfo.ToString());
                    }

                if (pkt.metaComments != null)
                    {
                    foreach (MetaCommentEntry item in pkt.metaComments.commentList)
                        {
                        Reports.MessageLog(item.ToString()); // we no longer want to lose this type of comment
                        }
                    }

                }
            }
        else
            {
            // A packet with no network message, no application APDU and no BVLC info cannot be
            // placed.
            throw new ProgrammingException("m0539");
            }


            // ***************************************************************************************************************
            // SECONDARY PROCESSING
            // ***************************************************************************************************************

            mosTarget.DecorateMetacomments(pkt.metaComments);
            }

        // ************************************************************************************************
        // This is to apply a packet received incoming to the router.
        // ************************************************************************************************

        public void UpdateRouterWithOutgoingPacket(TreeNodeBACnetNode mtnbn, BACnetInPacket pkt)
            {
            Reports.MessageTodo("m2359");
            }

        private void UpdateTargetWithIncomingPacket(TreeNodeBACnetNode mtnbn, BACnetInPacket pkt)
            {
            if (pkt?.messageAPDU is APDUconfirmedServiceRequestSubscribeCOV)
                {
                }
            else if (pkt?.messageAPDU is APDUconfirmedServiceRequestWriteProperty || pkt?.messageAPDU is APDUconfirmedServiceRequestWritePropertyMultiple)
                {
                }
            }

        // ************************************************************************************************
        // This is to apply a packet received incoming to the router.
        // ************************************************************************************************

        public void UpdateRouterWithIncomingPacket(TreeNodeBACnetNode mtnbn, BACnetInPacket pkt)
            {
            Reports.MessageTodo("m2360");
            }

        // ************************************************************************************************
        // and to test it.
        // ************************************************************************************************

        private void Submit_Packet(CommChannelBACnet commChannel, BACnetInPacket pkt)
            {
            // Stamps the packet as an original unicast and binds it to the channel, so it passes
            // through UpdateDeviceTreeView like a captured packet.
            pkt.bvlcInfo = new BVLCinfoOriginalUnicastNPDU();
            pkt.commChannelBACnet = commChannel;

            UpdateDeviceTreeView(pkt);
            }

        private void Submit_IAm(CommChannelBACnet commChannel, BACnetInPacket pkt, uint instance)
            {
            // A device I-Am for the given instance, with fixed max APDU, no segmentation and a
            // fixed vendor ID. It is stored as the packet's APDU before submission.
            APDUUnconfirmedServiceRequestIAm iam = new APDUUnconfirmedServiceRequestIAm(
                new BACnetPropertyObjectIdentifier(BACnetEnums.OBJECT_TYPE.DEVICE, instance),
                1024,
                new BACnetPropertySegmentation(BACnetPropertySegmentation.SEGMENTATION.NoSegmentation),
                (VendorID)343);

            pkt.messageAPDU = iam;

            Submit_Packet(commChannel, pkt);
            }

        public void Submit_IAm_Routed(CommChannelBACnet commChannel, BACnetMACaddress routerMacAddress, BACnetMACaddress endMacAddress, ushort networkNumber, uint instance)
            {

            // Routed variant: the NPCI carries the end device's address on the given network, and
            // the directly connected MAC is the router's.
            BACnetInPacket pkt = new BACnetInPacket();
            NPCI npci = new NPCI(new BACnetAddress((int)networkNumber, endMacAddress));

            pkt.npci = npci;
            pkt.directlyConnectedBACnetMACAddress = routerMacAddress;

            Submit_IAm(commChannel, pkt, instance);
            }

        public void Submit_IAm_Routed(CommChannelBACnet commChannel, ushort networkNumber, uint instance)
            {

            BACnetInPacket pkt = new BACnetInPacket();
            // Fixed router endpoint and MS/TP device MAC, so a routed device can be submitted from
            // only a network number and an instance.
            BACnetMACaddressIPEP direct = new BACnetMACaddressIPEP(System.Net.IPAddress.Parse("192.168.1.99"), 47808);
            BACnetMACAddressMSTP device = new BACnetMACAddressMSTP(77);
            NPCI npci = new NPCI(new BACnetAddress((int)networkNumber, device));

            pkt.npci = npci;
            pkt.directlyConnectedBACnetMACAddress = direct;

            Submit_IAm(commChannel, pkt, instance);
            }

        public void Submit_IAm_Direct(CommChannelBACnet commChannel, BACnetMACaddress endMacAddress, uint instance)
            {

            // Direct variant: there is no NPCI, and the directly connected MAC is the device
            // itself.
            BACnetInPacket pkt = new BACnetInPacket();
            pkt.directlyConnectedBACnetMACAddress = endMacAddress;

            Submit_IAm(commChannel, pkt, instance);
            }

        public void Submit_IAm_Direct(CommChannelBACnet commChannel, uint instance)
            {

            BACnetInPacket pkt = new BACnetInPacket();
            // Fixed IP endpoint used as the device address for a direct I-Am with only an instance
            // given.
            BACnetMACaddressIPEP direct = new BACnetMACaddressIPEP(System.Net.IPAddress.Parse("10.10.10.79"), 47809);

            Submit_IAm_Direct(commChannel, direct, instance);
            }

        }
    }
