/*
 * Tree node for one BACnet object of a device. It holds a model object made by
 * BACnetObject.Factory and reads its identifier from that object. Property child nodes are kept
 * unique per property identifier through find-or-add, and Update routes an incoming property into
 * its node. UpdateText merges a property into the model object and rebuilds the label from the
 * identifier, name and description.
 */
using Reporters;
using BaseLibrary;
using System;
using System.Windows.Forms;
using BACnetLibrary;

namespace GUILibrary
    {
    /// <summary>
    /// This class is representing a tree view node of datatype object.
    /// </summary>
    public class TreeNodeObject : myTreeNode
        {
        // 2018-01-05 - changing this to non-internal since application changed
        public BACnetObject referencedBACnetObject;

        /// <summary>
        /// Null when the referenced object or its object-identifier property is missing.
        /// </summary>
        public BACnetDatatypeObjectIdentifier objectID
            {
            get
                {
                return referencedBACnetObject?.propObjectID?.objectID;
                }
            }

        public TreeNodeObject(BACnetDevice device, BACnetInPacket pkt) : this(device, pkt.messageAPDU.objectID)
            {
            }

        /// <summary>
        /// The label starts as the identifier's text, and the model object is created fresh here
        /// rather than looked up.
        /// </summary>
        public TreeNodeObject (BACnetDevice device, BACnetDatatypeObjectIdentifier oID) : base (TREENODE_LEAF_TYPE.DiagnosticComment, oID.ToString())
            {
            // Set up object's device only if object made from device constructor -- Not intrinsically referenced
            this.device = device;
            referencedBACnetObject = BACnetObject.Factory(device, oID);
            SelectedImageKey = ImageKey = "object.png";
            }

        /// <summary>
        /// The clone gets a new model object from the Factory and no child nodes.
        /// </summary>
        public override object Clone()
            {
            return new TreeNodeObject(device, objectID);
            }

        public void AddTreeNodeProperty(TreeNodeProperty tnp)
            {
            Nodes.Add(tnp);
            }

        /// <summary>
        /// Returns the first direct child property node whose property identifier matches; every
        /// TreeNodeProperty child must have an associated property with an identifier.
        /// </summary>
        public TreeNodeProperty FindTreeNodeProperty(PROPERTY_ID prop)
            {
            foreach (TreeNode nd in Nodes)
                {
                if (nd is TreeNodeProperty)
                    if ((nd as TreeNodeProperty).associatedProperty.propertyID.Value.Equals(prop))
                        return nd as TreeNodeProperty;
                }
            return null;
            }

        /// <summary>
        /// A property without an identifier cannot be matched, so each such call reports it and
        /// adds a further new node.
        /// </summary>
        public TreeNodeProperty EstablishTreeNodeProperty(BACnetProperty prop, uint? pktIndex)
            {
            if (prop == null || ! prop.propertyID.HasValue)
                {
                // Happens when we emulate a device e.g. Repulsor because we do not have property ID.
                Reports.MessageTodo("m2225");
                }
            else
                {
                TreeNodeProperty tnp = FindTreeNodeProperty(prop.propertyID.Value);
                if (tnp != null)
                    return tnp;
                }

            return AddTreeNodeProperty (prop, pktIndex);
            }

        private TreeNodeProperty AddTreeNodeProperty(BACnetProperty prop, uint? pktIndex)
            {
            TreeNodeProperty tnp1 = new TreeNodeProperty(prop, pktIndex);
            Nodes.Add(tnp1);

            return tnp1;
            }

        public override string ToString()
            {
            return objectID.ToString();
            }

#pragma warning disable S907 // "goto" statement should not be used
        /// <summary>
        /// Example: with both present the label reads identifier / name / description; a missing
        /// name or description is simply left out.
        /// </summary>
        public void UpdateText(BACnetProperty property)
            {
            BACnetProperty bOP = referencedBACnetObject.EstablishPropertyWithUpdate(property);
            Text = referencedBACnetObject.propObjectID.ToString();
            if (referencedBACnetObject.propObjectName != null)
                {
                Text += " / " + referencedBACnetObject.propObjectName.ToString();
                }
            if (referencedBACnetObject.propDescription != null)
                {
                Text += " / " + referencedBACnetObject.propDescription.ToString();
                }
            }
#pragma warning restore S907 // "goto" statement should not be used

        /// <summary>
        /// Find-or-add the property node, then update its value and packet index; a null node is
        /// reported instead of throwing.
        /// </summary>
        public void Update(BACnetProperty property, uint? pktIndex)
            {
            TreeNodeProperty tnp = EstablishTreeNodeProperty(property, pktIndex);
            if (tnp== null)
                {
                Reports.MessagePanic("m2226 - " + property);
                }
            else
                tnp.UpdateTreeNodeProperty(property, pktIndex);
            }


        }
    }
