/*
 * Tree node for a device that also routes, made only by converting an existing device or router
 * node. Each constructor wraps the old node's BACnet model in a BACnetRouterDevice. SetupCommon
 * then sets the router-device icon and label and shares the old node's filter lists.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using BaseLibrary;
using BACnetLibrary;
using Reporters;

namespace GUILibrary
    {
    public class TreeNodeRouterDevice : TreeNodeDevice
        {
        /// <summary>
        /// The base copy constructor copies the device's children; the model is then swapped for a
        /// router-device that wraps the old device.
        /// </summary>
        public TreeNodeRouterDevice (TreeNodeDevice oldTreeNodeDevice) : base (oldTreeNodeDevice)
            {
            bacnetNode = new BACnetRouterDevice((BACnetDevice)oldTreeNodeDevice.bacnetNode);
            SetupCommon (oldTreeNodeDevice);
            }

        /// <summary>
        /// The base constructor already adds a Route leaf for the route, so the old router's Route
        /// leaves are left out to avoid duplicates.
        /// </summary>
        public TreeNodeRouterDevice (TreeNodeRouter oldTreeNodeRouter) : 
            base (new BACnetRouterDevice (oldTreeNodeRouter.bacnetNode), oldTreeNodeRouter.firstPacketIndex)
            {
            SetupCommon (oldTreeNodeRouter);

            // Collect the children, leaving out the route leaves
            List<TreeNode> tnl = new List<TreeNode>();
            foreach (TreeNode tn in oldTreeNodeRouter.Nodes)
                {
                if (tn is myTreeNode)
                    {
                    if ((tn as myTreeNode).leafType == TREENODE_LEAF_TYPE.Route)
                        continue;
                    }
                tnl.Add (tn);
                }

            // Move all of the children down to the new object device
            oldTreeNodeRouter.Nodes.Clear();
            Nodes.AddRange(tnl.ToArray());
            }

        /// <summary>
        /// Creates the router-device with the given instance number but moves none of the old
        /// router's children.
        /// </summary>
        public TreeNodeRouterDevice(TreeNodeRouter oldTreeNodeRouter, UInt32 instanceNumber) :
            base(new BACnetRouterDevice (oldTreeNodeRouter.bacnetNode, instanceNumber), oldTreeNodeRouter.firstPacketIndex)
            {
            SetupCommon(oldTreeNodeRouter);
            }

        /// <summary>
        /// Like the device-conversion constructor, and additionally records the one network reached
        /// through this router under Accessible Networks.
        /// </summary>
        public TreeNodeRouterDevice(DeviceTreeView tv, TreeNodeDevice oldTreeNodeDevice, UInt16 singleNetworkNumber) : 
            base (oldTreeNodeDevice)
            {
            bacnetNode = new BACnetRouterDevice ( oldTreeNodeDevice.device) ;
            SetupCommon(oldTreeNodeDevice);

            EstablishTreeNodeNetwork(tv, singleNetworkNumber);
            }

        /// <summary>
        /// The filter lists are shared, not copied, so a change made through either node shows in
        /// both.
        /// </summary>
        void SetupCommon(TreeNodeBACnetNode oldNode)
            {
            SelectedImageKey = ImageKey = "routerDevice.png";
            this.includeFilterList = oldNode.includeFilterList;
            this.excludeFilterList = oldNode.excludeFilterList;
            UpdateText();
            }

        public override void UpdateText()
            {
            UpdateDeviceText("RouterDevice") ;
            }
        }
    }
