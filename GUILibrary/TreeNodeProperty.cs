/*
 * Builds and refreshes a tree node for one BACnet property. The label puts the property name,
 * padded to 30 columns, before the value text, with an optional packet number. Updating merges new
 * data into the held property, changes the text only if it differs, and rebuilds any subitem
 * children.
 */
using Reporters;
using System;

namespace GUILibrary
{
    using BACnetLibrary;
    using System.CodeDom;
    using System.Windows.Forms;

    public class TreeNodeProperty : myTreeNode
    {
        static string UpdateText(BACnetProperty prop, uint? pktIndex)
        {
            string fat;

            PROPERTY_ID pid = (PROPERTY_ID)prop.propertyID;
            {
                // Ids below 512 get their standard description; higher ids are shown as vendor
                // proprietary with the raw id.
                if ((int)pid < 512)
                    fat = BACnetEnums.EnumToDescription(pid);
                else
                {
                    fat = "Vendor Proprietary: " + pid;
                }
            }
            string thin = prop.ToString();

            // The name is left-aligned in 30 characters, then two spaces, then the value.
            string combined = string.Format("{0,-30}  {1}", fat, thin);

            /// I added # PktNr, because it was a trick when all else failed to identify the packet in the unaltered packet text dump for this test
            if (pktIndex != null)
                combined += " (#" + pktIndex.Value + ")";

            return combined;

        }
        public BACnetProperty associatedProperty;

        /// <summary>
        /// new showstop constructor
        /// </summary>
        /// <param name="prop"></param>
        public TreeNodeProperty(BACnetProperty prop, uint? pktIndex)
            : base(myTreeNode.TREENODE_LEAF_TYPE.DiagnosticComment,
            UpdateText(prop, pktIndex))
        {
            this.associatedProperty = prop;
            this.SelectedImageKey = ImageKey = @"property.png";
        }


        public void UpdateTreeNodeProperty(BACnetProperty bnProp, uint? pktIndex)
        {
            associatedProperty.SetProperty(bnProp);
            string newText = UpdateText(associatedProperty, pktIndex);
            if (!Text.Equals(newText)) this.Text = newText;

            if (bnProp.hasSubitems)
            {
                // Old children are cleared first so stale subitems vanish, and the unique add
                // drops repeated subitem strings.
                Nodes.Clear();
                foreach (string subItem in associatedProperty.GetSubitems())
                {
                    AddMyTreeNodeTextUnique(subItem);

                }
            }
        }
     }
}
