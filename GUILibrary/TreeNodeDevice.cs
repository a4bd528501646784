/*
 * Tree node for a BACnet device that is built from a packet or converted from an existing node.
 * When converting, it copies the old node's myTreeNode children that are not already present. It
 * labels itself from the device object and marks devices reached through a forwarded NPDU as
 * foreign devices. Object and property children are managed with a find-or-add pattern keyed on
 * object identifier and property identifier, and I-Am data is written into them. Tooltip texts
 * accumulate without duplicates.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using BaseLibrary;
using BACnetLibrary;
using Reporters;

namespace GUILibrary
    {
    public class TreeNodeDevice : TreeNodeBACnetNode
        {
        /// <summary>
        /// Tooltip texts in the order first added, with no repeats; AddToolTipText joins them into
        /// ToolTipText.
        /// </summary>
        private List<string> tooltipStrings = new List<string>();

        public TreeNodeDevice(BACnetNode bacnetNode, uint? packetIndex) : base(bacnetNode, packetIndex)
            {
            }

        /// <summary>
        /// Keeps the same bacnetNode object and copies the source node's children into this one.
        /// </summary>
        public TreeNodeDevice (TreeNodeDevice tnd) : base(tnd.bacnetNode, tnd.firstPacketIndex)
            {
            CheckParameters(tnd);
            }

        /// <summary>
        /// Converts a generic node by wrapping its BACnetNode in a new BACnetDevice, after copying
        /// children so existing leaves carry over.
        /// </summary>
        public TreeNodeDevice (TreeNodeBACnetNode tnd) : base(tnd.bacnetNode, tnd.firstPacketIndex)
            {
            CheckParameters(tnd);
            bacnetNode = new BACnetDevice (tnd.bacnetNode);
            ImageKey = SelectedImageKey = "device.png";
            UpdateText();
            }


        /// <summary>
        /// The device model comes from the packet, not from tnd; tnd only supplies the children to
        /// copy.
        /// </summary>
        public TreeNodeDevice (TreeNodeBACnetNode tnd, BACnetInPacket pkt) : base(new BACnetDevice (pkt),  pkt.packetIndex)
            {
            CheckParameters(tnd);
            SetupDeviceDetails(pkt);
            }

        public TreeNodeDevice (BACnetInPacket pkt) : base(new BACnetDevice (pkt),  pkt.packetIndex)
            {
            // The base constructor has already run ConstructorCommon; this call finds
            // firstPacketIndex already set, so it cannot change it.
            ConstructorCommon (pkt.packetIndex);
            try
                {
                SetupDeviceDetails(pkt);
                }
            catch (Exception e)
                {
                Reports.MessagePanic(e.ToString());
                }
            }

        /// <summary>
        /// UpdateText runs first so the foreign-device suffix is appended to the fresh label rather
        /// than overwritten.
        /// </summary>
        void SetupDeviceDetails(BACnetInPacket pkt)
            {
            ImageKey = SelectedImageKey = "device.png";
            UpdateText();
            if (pkt.bvlcInfo != null)
                {
                // A Forwarded-NPDU BVLC header marks the device as a foreign device.
                if (pkt.bvlcInfo is BVLCinfoForwardedNPDU)
                    {
                    bacnetNode.foreignDevice = true;
                    }
                }
            else
                {
                Reports.MessageTodoBecauseSomeoneInTheFieldGotHere("m1709 - why was this not decoded?");
                }

            if (bacnetNode.foreignDevice)
                {
                Text += " (Foreign Device)";
                }

            // For packets marked outgoing or incoming the Route leaf shows the directly connected
            // MAC address; otherwise it shows the node's full route.
            if (pkt.isOutgoing || pkt.isIncoming)
                {
                EstablishMyTreeNodeLeaf(TREENODE_LEAF_TYPE.Route, pkt.directlyConnectedBACnetMACAddress.ToString(), false, "at_sign-t.gif");
                }
            else
                {
                EstablishMyTreeNodeLeaf(TREENODE_LEAF_TYPE.Route, bacnetNode.bacnetRoute.ToString(), false, "at_sign-t.gif");
                }
            }

        /// <summary>
        /// Copies each myTreeNode child of tnd into this node unless a child with the same string
        /// form is already present. Children of other types are skipped, and tnd keeps its own
        /// children.
        /// </summary>
        void CheckParameters (TreeNodeBACnetNode tnd)
            {
            foreach (TreeNode myTreeNodeChild in tnd.Nodes)
                {
                if (myTreeNodeChild is myTreeNode)
                    {
                    myTreeNode mtn = new myTreeNode(myTreeNodeChild as myTreeNode);
                    bool bTreeNodeFound = false;
                    foreach (TreeNode nd in Nodes)
                        {
                        if (nd is myTreeNode && nd.ToString().Equals(mtn.ToString()))
                            {
                            bTreeNodeFound = true;
                            break;
                            }
                        }
                    if (!bTreeNodeFound)
                        Nodes.Add(mtn);
                    }
                }
            }

        /// <summary>
        /// Example: adding "a", then "b", then "a" gives the tooltip "a / b". The background always
        /// takes the latest color, even when the text was already present.
        /// </summary>
        internal void AddToolTipText(Color color, String text)
            {
            if (!tooltipStrings.Contains(text))
                {
                tooltipStrings.Add(text);
                }
            ToolTipText = tooltipStrings[0];
            for (int index=1;index<tooltipStrings.Count;index++) 
                {
                ToolTipText = ToolTipText + " / " + tooltipStrings[index];
                }
            BackColor = color;
            }

        public void AddTreeNodeObject(TreeNodeObject tno)
            {
            Nodes.Add (tno);
            }

        /// <summary>
        /// Registers the I-Am object in the device model, then ensures its object node and one
        /// property node each for the object identifier, vendor, segmentation and max APDU length.
        /// </summary>
        public void AddIam(APDUUnconfirmedServiceRequestIAm biam, uint? pktIndex)
            {
            device.EstablishObject(biam.objectID);
            TreeNodeObject tno = EstablishTreeNodeObject(biam.objectID);
            TreeNodeProperty tnp = tno.EstablishTreeNodeProperty(new BACnetPropertyObjectIdentifier(biam.objectID), pktIndex);

            tnp = tno.EstablishTreeNodeProperty(biam.vendorID, pktIndex);
            tnp = tno.EstablishTreeNodeProperty(biam.segmentationSupported, pktIndex);
            tnp = tno.EstablishTreeNodeProperty(biam.maxAPDUlen, pktIndex);
            // Only the max-APDU property node is flagged, because tnp holds that node at this
            // point; values below 50 turn it orange.
            if (   ((BACnetPropertyWithSingleValue)biam.maxAPDUlen)
                    .value.ToInt() < 50)
                {
                tnp.BackColor = Color.Orange;
                tnp.ToolTipText = "Max APDU len should be >= 50";
                }
            UpdateText();
            }

        public TreeNodeObject AddTreeNodeObject (BACnetDatatypeObjectIdentifier oid)
            {
            TreeNodeObject tno = new TreeNodeObject(device, oid);
            Nodes.Add (tno);
            return tno;
            }

        /// <summary>
        /// Linear scan of direct children only; returns the first object node whose identifier
        /// equals oid, or null.
        /// </summary>
        public TreeNodeObject FindTreeNodeObject (BACnetDatatypeObjectIdentifier oid)
            {
            foreach (TreeNode nd in Nodes)
                {
                if (nd is TreeNodeObject)
                    {
                    TreeNodeObject tno = (TreeNodeObject) nd;
                    if (tno.objectID.Equals(oid))
                        return tno;
                    }
                }
            return null;
            }

        public TreeNodeObject EstablishTreeNodeObject (BACnetDatatypeObjectIdentifier oid)
            {
            TreeNodeObject tno1 = FindTreeNodeObject (oid) ;
            if (tno1 != null)
                return tno1;
            else
                return AddTreeNodeObject(oid);
            }

        /// <summary>
        /// Throws when the packet's APDU gives no property. An existing property node with the same
        /// identifier is returned untouched; otherwise a new node stamped with this packet's index
        /// is added.
        /// </summary>
        internal TreeNodeProperty EstablishTreeNodeProperty(BACnetInPacket pkt)
            {
            BACnetProperty bp = pkt.messageAPDU?.GetBacnetProperty();
            if (bp == null)
                {
                throw new ProgrammingException("m2337");
                }

            TreeNodeObject tno = EstablishTreeNodeObject(pkt.messageAPDU.objectID);
            if (tno == null)
                {
                return null;
                }
            TreeNodeProperty tnp = tno.FindTreeNodeProperty(bp.propertyID.Value);
            if (tnp != null)
                return tnp;

            bp = pkt.messageAPDU.GetBacnetProperty();
            if (bp == null)
                {
                return null;
                }

            TreeNodeProperty tnpNew = new TreeNodeProperty(bp, pkt.packetIndex);
            tno.Nodes.Add(tnpNew);
            return tnpNew;
            }

        public override string ToString()
            {
            return device.ToString();
            }

        /// <summary>
        /// Uses the device object's identifier in the label when one exists, for example "Device "
        /// followed by the object identifier.
        /// </summary>
        public override void UpdateText()
            {
            if (bacnetNode is BACnetDevice &&  device.bacnetDeviceObject != null)
                {
                UpdateDeviceText("Device " + device.bacnetDeviceObject.propObjectID);
                }
            else
                {
                UpdateDeviceText("Device");
                }
            }
        }
    }
