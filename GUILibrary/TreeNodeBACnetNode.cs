/*
 * Models one discovered BACnet node as a WinForms tree node and is the base for the device and
 * router node types. Factory picks the node type from how an incoming packet decodes, and each
 * constructor records the first packet index and a Route leaf. Child containers "Accessible
 * Networks" and "Router Table" are found by their text or created on demand. Networks reached
 * through this node hang under Accessible Networks, and EstablishTreeNodeNetwork can pull nodes
 * from other networks down under a newly established network. The two Upgrade methods swap a node
 * in place for a router or device variant at the same index in its parent.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using BaseLibrary;
using BACnetLibrary;
using Reporters;

namespace GUILibrary
    {
    // The two types of TreeNodeBACnetNode are TreeNodeDevice (normal) or TreeNodeRouter (router)
    public class TreeNodeBACnetNode : myTreeNode
        {
        /// <summary>
        /// Public state that derived constructors copy when a node is converted;
        /// TreeNodeRouterDevice.SetupCommon shares both filter lists by reference.
        /// </summary>
        public bool deactivated2;
        public List<string> includeFilterList;
        public List<string> excludeFilterList;

        /// <summary>
        /// Index of the first packet that caused this node, shown as a leaf and appended to the
        /// label; once set it is not overwritten.
        /// </summary>
        internal uint? firstPacketIndex;
        /// <summary>
        /// Shared by all instances: holds the Accessible Networks container created most recently
        /// by any node, and is replaced each time a new one is created.
        /// </summary>
        public static myTreeNode watchedNode;

        /// <summary>
        /// Called at the start of every constructor body and again by
        /// TreeNodeDevice(BACnetInPacket); a null index adds no leaf.
        /// </summary>
        protected void ConstructorCommon (uint? packetIndex)
            {
            // Keeps an index that is already set, so a second call cannot replace the first packet
            // index.
            if (firstPacketIndex == null)
                firstPacketIndex = packetIndex;

            if (firstPacketIndex != null)
                {
                // When we add a node for a device, we need to have a leaf with the index, and maybe a better way of doing this.
                EstablishMyTreeNodeLeaf(TREENODE_LEAF_TYPE.NoComment, firstPacketIndex.Value.ToString(), false, "property.png");
                }
            }
        
        /// <summary>
        /// The only constructor that is handed a ready BACnetNode, so the route is known and the
        /// Route leaf can be added at once.
        /// </summary>
        public TreeNodeBACnetNode (BACnetNode bacnetNode, uint? packetIndex = null)
            {
            ConstructorCommon (packetIndex);

            // 2021-05-04 I guess this is the only constructor where the node already has been setup
            this.bacnetNode = bacnetNode;
            EstablishMyTreeNodeLeaf (TREENODE_LEAF_TYPE.Route, bacnetNode.bacnetRoute.ToString(), false, "at_sign-t.gif");
            }

        /// <summary>
        /// Builds a fresh BACnetNode from the manager and route, so the node starts with the
        /// unknown-type icon and a generic label until it is upgraded.
        /// </summary>
        public TreeNodeBACnetNode(BACnetManager bacnetManager, BACnetRouteDirect route, uint? packetIndex)
            {
            if (firstPacketIndex == null)
                firstPacketIndex = packetIndex;

            ConstructorCommon (packetIndex);

            bacnetNode = new BACnetNode(bacnetManager, route);
            ImageKey = SelectedImageKey = "unknownNodeType.png";
            EstablishMyTreeNodeLeaf(TREENODE_LEAF_TYPE.Route, route.ToString(), false, "at_sign-t.gif");
            UpdateText();
            }
        
        /// <summary>
        /// Builds the BACnetNode from the packet alone, so the packet must carry the route; a
        /// failure is reported through MessagePanic and the node is left without a bacnetNode.
        /// </summary>
        public TreeNodeBACnetNode(BACnetInPacket pkt)
            {
            ConstructorCommon (pkt.packetIndex);
            // 2025-04-16 Reporting a problem with discovery results, where the underlying problem is I am creating
            // the node with no route. There is only one BACnetNode constructor that does not require a route,
            // and the only caller is here, and the intention evidently is to use the packet.
            // So the packet must have the route.
            try
                {
                bacnetNode = new BACnetNode(pkt);
                ImageKey = SelectedImageKey = "unknownNodeType.png";
                UpdateText();
                }
            catch (Exception e)
                {
                Reports.MessagePanic(e.ToString());
                }
            }

        /// <summary>
        /// Router-related network-layer messages give a TreeNodeRouter, and a
        /// Reject-Message-To-Network gives a plain node. Any other network message throws.
        /// Application messages give a TreeNodeDevice when an APDU was decoded and a plain node
        /// otherwise. Packets with neither kind of message also give a plain node.
        /// </summary>
        static public TreeNodeBACnetNode Factory (DeviceTreeView tv, BACnetInPacket pkt)
            {
            // Network-layer messages are checked before application messages, so a packet carrying
            // both kinds is classified as a network message.
            if (pkt.networkMessage != null)
                {
                if (   pkt.networkMessage is NetworkMessageIAmRouterToNetwork
                    || pkt.networkMessage is NetworkMessageNetworkNumberIs
                    || pkt.networkMessage is NetworkMessageWhoIsRouterToNetwork
                    || pkt.networkMessage is NetworkMessageWhatIsNetworkNumber
                    || pkt.networkMessage is NetworkMessageNetworkNumberIs
                    || pkt.networkMessage is NetworkMessageInitializeRoutingTableAck)
                    {
                    return new TreeNodeRouter (tv, pkt);
                    }
                else if (pkt.networkMessage is NetworkMessageRejectMessageToNetwork)
                    {
                    return new TreeNodeBACnetNode (pkt);
                    }
                else
                    throw new ProgrammingException("m1777: " + pkt.networkMessage);
                }
            else if (pkt.bacnetMessage != null)
                {
                if (pkt.messageAPDU != null)
                    {
                    return new TreeNodeDevice(pkt);
                    }
                else
                    {
                    return new TreeNodeBACnetNode(pkt);
                    }
                }
            else
                {
                // This can happen on reflections from BAResta
                return new TreeNodeBACnetNode(pkt);
                }
            }

        /// <summary>
        /// Returns the first DiagnosticList leaf, or whatever FindmyTreeNodeLeaf gives when there
        /// is none.
        /// </summary>
        public myTreeNode FindTreeNodeDiagnostics()
            {
            return FindmyTreeNodeLeaf(TREENODE_LEAF_TYPE.DiagnosticList);            
            }

        public myTreeNode FindAccessibleNetworks()
            {
            return FindmyTreeNode("Accessible Networks");
            }

        /// <summary>
        /// Find-or-create by text: repeated calls return the same container, so a node holds at
        /// most one Accessible Networks child made through this method.
        /// </summary>
        public myTreeNode EstablishAccessibleNetworks()
            {
            myTreeNode mtn = FindAccessibleNetworks();
            if (mtn == null)
                {
                mtn = new myTreeNode (TREENODE_LEAF_TYPE.DiagnosticComment, "Accessible Networks");
                mtn.ImageKey = mtn.SelectedImageKey = "network.png";
                this.Nodes.Add(mtn);
                watchedNode = mtn;
                }
            return mtn;
            }

        /// <summary>
        /// Same find-or-create pattern as EstablishAccessibleNetworks, keyed on the text "Router
        /// Table", but does not touch watchedNode.
        /// </summary>
        public myTreeNode EstablishRouterTable()
            {
            myTreeNode mtn = FindmyTreeNode("Router Table");
            if (mtn == null)
                {
                mtn = new myTreeNode(TREENODE_LEAF_TYPE.DiagnosticComment, "Router Table");
                mtn.ImageKey = mtn.SelectedImageKey = "Table_32x.png";
                this.Nodes.Add(mtn);
                }
            return mtn;
            }


        // This is only called on root level TreeNodeBACnetNodes
        public IEnumerable <TreeNodeBACnetNode> AllHigherTreeNodeBACnetNodes()
            {
            myTreeNode mtn = FindmyTreeNode("Accessible Networks");
#pragma warning disable S3973 // A conditional execution should be followed by curly braces
            if (mtn == null)
                yield break;
#pragma warning restore S3973 // A conditional execution should be followed by curly braces

            // Children that are not TreeNodeNetwork are skipped; each network supplies its own
            // nodes through AllTreeNodeBACnetNodes.
            foreach (TreeNode mtn2 in mtn.Nodes)
                if (mtn2 is TreeNodeNetwork)
                    {
                    foreach (TreeNodeBACnetNode tnd in ((mtn2 as TreeNodeNetwork)).AllTreeNodeBACnetNodes())
                        yield return tnd;
                    }
            yield break;
            }

        // This is only called on root level TreeNodeBACnetNodes
        public IEnumerable <TreeNodeBACnetNode> AllHigherTreeNodeDevices()
            {
            myTreeNode mtn = FindmyTreeNode("Accessible Networks");
#pragma warning disable S3973 // A conditional execution should be followed by curly braces
            if (mtn == null)
                yield break;
#pragma warning restore S3973 // A conditional execution should be followed by curly braces

            foreach (TreeNode mtn2 in mtn.Nodes)
                if (mtn2 is TreeNodeNetwork)
                    {
                    foreach (TreeNodeBACnetNode tnd in ((mtn2 as TreeNodeNetwork)).AllTreeNodeDevicesOnNetwork())
                        yield return tnd;
                    }
            yield break;
            }


        /// <summary>
        /// The tree view argument is not read. A null list leaves the table container empty but
        /// still creates and returns it.
        /// </summary>
        public myTreeNode EstablishTreeNodeRouterTable(DeviceTreeView tv, List<RoutingTableEntry> rte)
            {
            myTreeNode mtn = EstablishRouterTable();
            if (rte == null)
                return mtn ;
            
            // Each entry is added by its string form through EstablishMyTreeNodeText, so entries
            // with equal text are matched to the same child rather than added twice.
            foreach (RoutingTableEntry rt in rte)
                mtn.EstablishMyTreeNodeText (rt.ToString());

            return mtn;
            }

        // Not sure that we are returning a new node, or an existing that matches -- sometimes you get this combination...
        public TreeNodeNetwork EstablishTreeNodeNetwork(DeviceTreeView tv, UInt16 networkNumber)
            {
            // The container is established before the network number is checked, so it already
            // exists even when the call throws.
            myTreeNode mtn = EstablishAccessibleNetworks();
            if (networkNumber == BACnetAddress.GlobalBroadcastNetwork)
                throw new ProtocolException ("m2332", ProtocolException.ExceptionType.MustNotBeZero);

            TreeNodeNetwork tnNetwork = null;
            
            // Get the tree node network we want
            foreach (TreeNodeNetwork tnw in mtn.Nodes)
                if (tnw.networkNumber == networkNumber)
                    {
                    tnNetwork = tnw;
#pragma warning disable S3973 // A conditional execution should be followed by curly braces
                    break;
#pragma warning restore S3973 // A conditional execution should be followed by curly braces
                    }
// If we do not establish the right network, then bring all of the devices from the descending network down to this network

            if (tnNetwork == null)
                {
                tnNetwork = new TreeNodeNetwork (networkNumber);
                mtn.Nodes.Add(tnNetwork);
                }

            List<TreeNodeNetwork> ldn ;
            // Asks the tree view for the network nodes that match this number. Pulling down
            // happens only when at least two were found and the first one is this node's own
            // network.
            if (tv.FindDescendingNetworks (networkNumber, out ldn))
                {
                if (ldn.Count > 1)
                    {
                    // Search through for all adjacent for this leaf
                    // Does this really work on the last match?
                    if (ldn[0] == tnNetwork)
                        {
                        // Starts at 1 because ldn[0] is the target network itself; every other
                        // match gives up its BACnet nodes.
                        for (int index = 1; index < ldn.Count; index++)
                            {
                            // Make a list of the nodes we plan to move, so we are not adding to the list as we are iterating
                            List<TreeNodeBACnetNode> pullDown = new List<TreeNodeBACnetNode>();

                            // Nodes that already sit below the target network stay in place, and
                            // all others are detached and queued for the move.
                            for (int lp =0; lp < ldn[index].Nodes.Count; lp++)
                                {
                                TreeNodeBACnetNode tnBacnet = ldn[index].Nodes[lp] as TreeNodeBACnetNode;
                                if (!tnNetwork.isAncestor(tnBacnet))
                                    {
                                    // Remove it from its current home
                                    tnBacnet.Remove();
                                    pullDown.Add(tnBacnet);
                                    // Removing the node shifts the rest of the collection left, so
                                    // the index steps back. Example: with children A, B, C,
                                    // removing A at lp 0 sets lp to -1, the loop raises it to 0,
                                    // and B is examined next.
                                    lp--;
                                    }
                                }

                            // Now move them down
                            foreach (TreeNodeBACnetNode tnBacnet in pullDown)
                                {
                                // 2020-02-24 moving this forcefully down as this is the first arrival, 
                                // and until discovery of discovery (who is asking whom) I cannot know differently
                                tnNetwork.Nodes.Add(tnBacnet);
                                // Expands the moved node and its ancestors so it is visible in its
                                // new place.
                                tnBacnet.ExpandWithAncestors();
                                }
                            }                           
                        }
                    }
                }

            return tnNetwork;
            }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "S1144:Unused private types or members should be removed", Justification = "Not sure why this scares Sonar")]
        public bool isRealDevice
            {
            get
                {
                // True unless the node's channel is a pcap-file channel. If bacnetNode, its route
                // or its channel is null, the test against the pcap type fails and the result is
                // true.
                return (! (this?.bacnetNode?.bacnetRoute?.commChannel is CommChannelBACnetPcapFile));
                }
            }


        /// <summary>
        /// Derived node types override this to pass their own type word to UpdateDeviceText.
        /// </summary>
        public virtual void UpdateText()
            {
            UpdateDeviceText("Generic");
            }
        
        /// <summary>
        /// Rebuilds Text from scratch, so anything appended to Text earlier is lost when this runs
        /// again.
        /// </summary>
        public void UpdateDeviceText(string DeviceType)
            {
                // Left-aligns the type word in 13 characters so labels line up. Example: "Router"
                // (6 characters) becomes "Router" followed by 7 spaces.
                Text = String.Format("{0,-13}", DeviceType);     // "Device" is 6, "RouterDevice" is 12, Generic is 7
            String sep = " ǁ ";
            // For TreeNodeDevice
            if (this is TreeNodeDevice && bacnetNode is BACnetDevice)           // 2019-11-21 THIS REFERS TO A DEVICE ONLY!
                {
                // Properties are shown only when the device object has an object identifier; a
                // device without one keeps only the type word and the packet index.
                BACnetPropertyObjectIdentifier obi = device?.bacnetDeviceObject?.propObjectID;
                
                if (obi != null)
                    {
                    BACnetPropertyModelName modelName = device.bacnetDeviceObject.FindProperty (typeof(BACnetPropertyModelName)) as BACnetPropertyModelName;
                    BACnetPropertyDescription desc = device.bacnetDeviceObject.FindProperty (typeof(BACnetPropertyDescription)) as BACnetPropertyDescription;

                    BACnetProperty name = device.bacnetDeviceObject.FindProperty(PROPERTY_ID.PROP_OBJECT_NAME);
                    BACnetProperty vendorName = device.bacnetDeviceObject.FindProperty (PROPERTY_ID.PROP_VENDOR_IDENTIFIER);
                    myTreeNode mtnParent = Parent as myTreeNode;
                    
                    // Model is padded to 15 characters; a missing model property formats as empty
                    // text.
                    Text += sep + String.Format("Model: {0,-15}", modelName);
                    Text += sep + PadRight (ref padVendorName, vendorName, "Vendor:" );
                    Text += sep + PadRight(ref padName, name, "Name:");

                    Text += sep +  PadRight(ref padDescription, desc, "Desc:");
                    }
                }
            else
                {
                // Every node other than a TreeNodeDevice with a BACnetDevice shows its route
                // instead. This reads bacnetNode.bacnetRoute directly, so both must be set.
                Text += ", " + bacnetNode.bacnetRoute.ToString();
                }
            // Example: a generic node first seen in packet 42 ends its label with ", (42)".
            if (firstPacketIndex != null)
                Text += String.Format(", ({0})", firstPacketIndex.Value);
            }

        static int padDescription = 0;
        static int padName = 0;
        static int padVendorName = 0;
        /// <summary>
        /// Returns the clue, a space and the value's string form, for example "Name: " followed by
        /// the object name; the ref argument does not affect the result.
        /// </summary>
        string PadRight(ref int currentPad, object desc, string clue)
            {
            return clue + " " + desc;
            }


        /// <summary>
        /// A router or router-device node is returned unchanged. A device becomes a
        /// TreeNodeRouterDevice, and any other node becomes a TreeNodeRouter. The new node takes
        /// the old one's index in its parent, and callers must use the returned node from then on.
        /// </summary>
        static public TreeNodeBACnetNode UpgradeToRouterIfNecessary(TreeNodeBACnetNode originalTreeNode)
            {
            if (originalTreeNode is TreeNodeRouter || originalTreeNode is TreeNodeRouterDevice)
                return originalTreeNode;
            else
                {
                TreeNodeBACnetNode ndNew = null;

                if (originalTreeNode is TreeNodeDevice)
                    {
                    ndNew = new TreeNodeRouterDevice (originalTreeNode as TreeNodeDevice);
                    }
                else
                    {
                    ndNew = new TreeNodeRouter (originalTreeNode);
                    }

                TreeNode ndParent = originalTreeNode.Parent;

                // Only a node already placed in the tree can be upgraded, since the parent
                // collection is needed for the swap.
                if (ndParent == null)
                    throw new ProgrammingException("m2334", null);

                // Get the location in the parent
                int location = ndParent.Nodes.IndexOf (originalTreeNode);
                // Removing by index and inserting at the same index keeps the node's sibling
                // order.
                ndParent.Nodes.RemoveAt(location);
                ndParent.Nodes.Insert(location, ndNew);
                return ndNew;
                }
            }

        /// <summary>
        /// Counterpart of UpgradeToRouterIfNecessary: a device node is returned as is, a router
        /// becomes a TreeNodeRouterDevice, and any other node becomes a TreeNodeDevice. The
        /// replacement takes the same slot in the parent.
        /// </summary>
        static public TreeNodeDevice UpgradeToDeviceIfNecessary(TreeNodeBACnetNode originalTn)
            {
            // TreeNodeRouterDevice derives from TreeNodeDevice, so the as-cast returns it
            // unchanged rather than null.
            if (originalTn is TreeNodeDevice || originalTn is TreeNodeRouterDevice)
                return originalTn as TreeNodeDevice;
            else
                {
                TreeNodeDevice ndNew = null;

                if (originalTn is TreeNodeRouter)
                    {
                    ndNew = new TreeNodeRouterDevice (originalTn as TreeNodeRouter);
                    }
                else
                    {
                    ndNew = new TreeNodeDevice (originalTn);
                    }

                TreeNode ndParent = originalTn.Parent;

                if (ndParent == null)
                    throw new ProgrammingException("m2335", null);

                // Get the location in the parent
                int location = ndParent.Nodes.IndexOf(originalTn);
                ndParent.Nodes.RemoveAt(location);
                ndParent.Nodes.Insert(location, ndNew);
                return ndNew;
                }
            }
        }
    }
