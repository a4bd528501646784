/*
 * Tree node for a BACnet router, built from a router-related network message, from a manager and
 * route with one known network, or by converting an existing node. An I-Am-Router-To-Network
 * message creates a network node for each listed network under Accessible Networks. An
 * Initialize-Routing-Table-Ack fills the Router Table. Conversion moves every child of the old
 * node into the new one.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using BaseLibrary;
using BACnetLibrary;
using Reporters;

namespace GUILibrary
    {
    public class TreeNodeRouter : TreeNodeBACnetNode
        {
        /// <summary>
        /// Texts of the child containers that TreeNodeBACnetNode finds by literal string; these
        /// must stay equal to those strings.
        /// </summary>
        public const string accessibleNetworksText = "Accessible Networks";
        public const string routerTableText = "Router Table";

        /// <summary>
        /// Labelling and route errors are reported through MessagePanic, so construction continues
        /// to set up networks even after a failure.
        /// </summary>
        public TreeNodeRouter (DeviceTreeView tv, BACnetInPacket pkt) : base(new BACnetRouter (pkt), pkt.packetIndex)
            {
            try
                {
                ImageKey = SelectedImageKey = "router.png";
                UpdateText();
                if (pkt.bvlcInfo != null)
                    {
                    if (pkt.bvlcInfo is BVLCinfoForwardedNPDU)
                        {
                        bacnetNode.foreignDevice = true;
                        }
                    }
                else
                    {
                    Reports.MessageTodoBecauseSomeoneInTheFieldGotHere("m0881 - why was this not decoded?");
                    }

                if (bacnetNode.foreignDevice)
                    {
                    Text += " (Foreign Device)";
                    }

                // This Route leaf is added on top of the one the base constructor already
                // established for the same route.
                EstablishMyTreeNodeLeaf(TREENODE_LEAF_TYPE.Route, bacnetNode.bacnetRoute.ToString(), false, "at_sign-t.gif");
                }
            catch (Exception e)
                {
                Reports.MessagePanic(e.ToString());
                }

            SetupRouterCommon();

            if (pkt.networkMessage is NetworkMessageIAmRouterToNetwork)
                {
                NetworkMessageIAmRouterToNetwork iar = pkt.networkMessage as NetworkMessageIAmRouterToNetwork;

                // Already have accessible networks, so just update as needed
                foreach (ushort networkNumber in iar.networks)
                    {
                    EstablishTreeNodeNetwork(tv, networkNumber);
                    }
                }
            else if (pkt.networkMessage is NetworkMessageInitializeRoutingTableAck)
                {
                // 2019-02-27 really don't know how to follow the RtTable, but for now we just create it so that
                // we don't need an exception, and assume it would be updated elsewhere
                EstablishTreeNodeRouterTable(tv, (pkt.networkMessage as NetworkMessageInitializeRoutingTableAck).routingTable);
                }

            }


        /// <summary>
        /// Used when only one network behind the router is known; it appears as the single entry
        /// under Accessible Networks.
        /// </summary>
        public TreeNodeRouter(DeviceTreeView tv, BACnetManager manager, BACnetRouteDirect route, UInt16 singleNetworkNumber, uint? packetIndex = null) : base(new BACnetRouter (manager, route, null, singleNetworkNumber), packetIndex)
            {
            SetupRouterCommon();

            EstablishTreeNodeNetwork(tv, singleNetworkNumber);
            }

        /// <summary>
        /// Builds a new BACnetRouter on the old node's manager and route. It keeps the first packet
        /// index and takes over all of the old node's children.
        /// </summary>
        public TreeNodeRouter(TreeNodeBACnetNode originalTreeNode) : base(new BACnetRouter(originalTreeNode.bacnetNode.bacnetManager, originalTreeNode.bacnetNode.bacnetRoute, null, null), originalTreeNode.firstPacketIndex)
            {
            SetupRouterCommon();

            // Move all of the children from the original node into this one.
            List<TreeNode> lChildren = new List<TreeNode>();

            // Children are collected first because the collection cannot be changed while it is
            // being enumerated.
            foreach (TreeNode tnGrandChild in originalTreeNode.Nodes)
                {
                lChildren.Add (tnGrandChild);
                }

            // A WinForms tree node can belong to only one collection, so the children are detached
            // from the old node before AddRange re-parents them.
            originalTreeNode.Nodes.Clear();

            Nodes.AddRange(lChildren.ToArray());
            }

        /// <summary>
        /// Calling either Update method always throws a ProgrammingException.
        /// </summary>
        public void UpdateWithOutgoingPacket(BACnetPacket pkt)
            {
            throw new ProgrammingException("m2338");
            }

        public void UpdateWithIncomingPacket(BACnetPacket pkt)
            {
            throw new ProgrammingException("m2339");
            }

        public override void UpdateText()
            {
            UpdateDeviceText("Router"); 
            }

        /// <summary>
        /// Resets the icon and the label; in the packet constructor this runs last and rebuilds the
        /// label from scratch.
        /// </summary>
        void SetupRouterCommon()
            {
            SelectedImageKey = ImageKey = "router.png";
            UpdateText();
            }
        }
    }
