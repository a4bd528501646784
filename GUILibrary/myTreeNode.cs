using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using Reporters;

using BaseLibrary;
using BACnetLibrary;

namespace GUILibrary
{
    /// <summary>
    /// Base of every node in the device tree. It holds the leaf type used by the leaf lookups, a
    /// diagnostic priority and, for device-like nodes, the BACnet node shown.
    /// </summary>
    public class myTreeNode : TreeNode
    {
        /// <summary>
        /// Numbering starts at 7. Each Description is the label AddMyTreeNodeLeaf puts before the
        /// text.
        /// </summary>
        public enum TREENODE_LEAF_TYPE
        {
            /// <summary>
            /// A route
            /// </summary>
            [Description("Route")]
            Route = 7,

            /// <summary>
            /// A heading indicating a list of tests
            /// </summary>
            [Description("List of Tests")]
            DiagnosticList,

            /// <summary>
            /// The name of a test
            /// </summary>
            [Description("Test")]
            Diagnostic,

            /// <summary>
            /// A comment, such as "failed the test because ..."
            /// </summary>
            [Description("Comment")]
            DiagnosticComment,

            /// <summary>
            /// Leaf type should be retained from original tree node(s)
            /// </summary>
            Inherited,

            /// <summary>
            /// Don't create a comment at all
            /// </summary>
            NoComment,
            /// <summary>
            /// These aliases share values with the members above, so they compare equal to them,
            /// and both names cannot be used as case labels in one switch.
            /// </summary>
            [Description("List of Tests")] DIAGNOSTIC_LIST = DiagnosticList, [Description("List of Tests")] ANA_DIAGNOSTICS = DiagnosticList, [Description("Comment")] USER_TEXT = DiagnosticComment
        }

        public enum DiagPriority
        {
            NotSet,

            /// <summary>
            /// A note with no pass or fail significance
            /// </summary>
            Note,

            /// <summary>
            /// A test passed, good color
            /// </summary>
            Success,

            /// <summary>
            /// something was ignored, nothing to see here
            /// </summary>
            Ignored,

            /// <summary>
            /// The recommendation is -1
            /// </summary>
            NotBTLrecommended,
            NotBITSrecommended,

            /// <summary>
            /// This has been skipped for some reason, and no decision has been made on the test.
            /// </summary>
            Skipped,

            EKHtodo,

            /// <summary>
            /// flagged as an error in our code
            /// or is something in the stack_branch that really shouldn't have happened?
            /// </summary>
            ProgrammingError,

            /// <summary>
            /// Failed a test, bad color
            /// </summary>
            Fail,
            /// <summary>
            /// Aliases with the same values as the members above, e.g. FAILURE == Fail.
            /// </summary>
            NOTTESTED = NotSet, NOTE = Note, SUCCESS = Success, IGNORING = Ignored, NOTBTLRECOMMENDED = NotBTLrecommended, NOTBITSRECOMMENDED = NotBITSrecommended, SKIPPING = Skipped, TODEBUG = EKHtodo, PROGRAMMINGERROR = ProgrammingError, FAILURE = Fail
        }

        public TREENODE_LEAF_TYPE leafType { get; private set; }

        public DiagPriority diagnosticErrorPriority;

        /// <summary>
        /// If this is a Device tree node:
        /// A device (child) has a parent tree structure of routes (not networks)
        /// This version of "this" is kept up-to-date. Probably not necessary to also keep bacnetNode for this purpose.
        /// </summary>
        public BACnetNode bacnetNode; 
        
        /// <summary>
        /// The device associated with this node, or null.
        /// For a one-hop device, this might be substitutable for bacnetDeviceNode, but not for multi-hop devices.
        /// </summary>
        public BACnetDevice device
        {
            // Throws for any bacnetNode that is not a BACnetDevice, including null. Read
            // bacnetNode directly when the type is unknown.
            get { if (bacnetNode is BACnetDevice) return (BACnetDevice)bacnetNode; throw new ProgrammingException("m1683", null); }
            set { bacnetNode = value; }
        }

        public virtual string ShowParent { get { return (Parent == null) ? "---" : Parent.ToString(); } }

        /// <summary>
        /// should only be used for derived classes, that aren't using the usual protocols because of complexity.  Otherwise use the default constructor.
        /// </summary>
        protected myTreeNode()
        {
            // Inherited marks the leaf type as carried over from the original node(s).
            leafType = myTreeNode.TREENODE_LEAF_TYPE.Inherited; 
        }

        public myTreeNode(TREENODE_LEAF_TYPE lt)
        {
            leafType = lt;
        }

        public myTreeNode(TREENODE_LEAF_TYPE leaftype, string text)
            : base(text)
        {
            this.leafType = leaftype;
        }

        /// <summary>
        /// Deep-copies the subtree, but only myTreeNode children. Each copy is a plain myTreeNode,
        /// and bacnetNode is shared, not copied. Selected image, colors and tooltip are not
        /// carried.
        /// </summary>
        internal myTreeNode(myTreeNode oldnode)
        {
            this.leafType = oldnode.leafType;
            this.bacnetNode = oldnode.bacnetNode;

            this.Text = oldnode.Text;

            this.ImageIndex = oldnode.ImageIndex;
            this.ImageKey = oldnode.ImageKey;

            foreach (TreeNode tn in oldnode.Nodes)
                if (tn is myTreeNode)
                {
                    myTreeNode savenode = new myTreeNode((myTreeNode)tn);
                    this.Nodes.Add(savenode);
                }
        }

        /// <summary>
        /// Returns the existing child node with this text, or adds a new one.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public myTreeNode AddMyTreeNodeTextUnique(string text)
        {
            /// sometimes we add duplicate classes
            /// mostly a comestic thing, but not the way things should be
            foreach (myTreeNode tn in this.Nodes)
            {
                // Case-sensitive exact match. The foreach casts every child, so a plain TreeNode
                // child throws InvalidCastException.
                if (tn.Text.Equals(text))
                    return tn; /// note, maybe? it would be better the first time it's evaluated to make this new node to be expandable to dig in nicely to the detail
            }
            return AddMyTreeNodeText(text);
        }


        public myTreeNode AddMyTreeNodeText(string text)
        {
            // Text children always get leaf type DiagnosticComment.
            myTreeNode ntn = new myTreeNode(TREENODE_LEAF_TYPE.DiagnosticComment, text);
            this.Nodes.Add(ntn);
            return ntn;
        }

        /// <summary>
        /// The base version of this function shall be invoked *only* from myTreeNode ==> myParentViewTN ==> myDraw Logic
        /// Or pretty sure that it should be public visible.  It is public visible.
        /// </summary>
        public myTreeNode FindmyTreeNodeLeaf(TREENODE_LEAF_TYPE tnoType)
        {
            // A child that is not a myTreeNode makes the cast throw. That ends the search with
            // null, even if a later child matches.
            try
            {
                foreach (myTreeNode omytn in this.Nodes)
                {
                    if (omytn.leafType == tnoType) return (omytn);
                }
            }
            catch
            {
                // ignore all problems
            }
            return null;
        }


        public myTreeNode FindmyTreeNode(string stringType)
        {
            foreach (myTreeNode cmytn in this.Nodes)
            {
                // Exact, case-sensitive match on direct children. Unlike FindmyTreeNodeLeaf, a
                // non-myTreeNode child throws here.
                if (cmytn.Text == stringType) return (cmytn);
            }
            return null;
        }


        public myTreeNode AddMyTreeNodeLeaf(
            TREENODE_LEAF_TYPE leafType, string text, bool noLabel = false, string image = "")
        {
            string displayText;

            if (noLabel)
            {
                displayText = text;
            }
            else
            {
                // Label and text are separated by two spaces, e.g. "Route  <text>". The label is
                // the enum's Description, so DiagnosticList gives "List of Tests".
                displayText = String.Format(
                    "{0}  {1}",
                    BACnetEnums.EnumToDescription(leafType), text);
            }

            myTreeNode conn = new myTreeNode(TREENODE_LEAF_TYPE.DiagnosticComment, displayText);
            // Replaces the DiagnosticComment set by the constructor, so the leaf can be found by
            // its real type.
            conn.leafType = leafType;
            if (!string.IsNullOrEmpty(image))
                conn.ImageKey = conn.SelectedImageKey = image;

            this.Nodes.Add(conn);
            return conn;
        }


        /// <summary>
        /// used when building a summary tree of overall results.
        /// </summary>
        /// <param name="objType"></param>
        /// <param name="text"></param>
        /// <param name="noLabel"></param>
        /// <returns></returns>
        public myTreeNode EstablishMyTreeNodeLeaf(
            TREENODE_LEAF_TYPE objType,
            string text="",
            bool noLabel=false,
            string image="")
        {
            // Keyed on leaf type alone. If a leaf of that type exists, the new text, label and
            // image are ignored, so this path keeps at most one leaf per type.
            myTreeNode findit = FindmyTreeNodeLeaf(objType);
            if (findit != null) return findit;
            return AddMyTreeNodeLeaf(objType, text, noLabel, image);
        }

        public myTreeNode EstablishMyTreeNodeText(string text)
        {
            myTreeNode findit = FindmyTreeNode(text);
            if (findit!=null)
            {
                findit.Text = text;
                return findit;
            }
            return AddMyTreeNodeText(text);
        }

        /// <summary>
        /// does "this" treeNode appear at some level of the parent structure of tn?
        /// </summary>
        /// <param name="tn"></param>
        /// <returns></returns>
        public bool isAncestor(myTreeNode tn)
        {
            // Walks upward from this node: true when tn is this node or one of its ancestors. A
            // parent that is not a myTreeNode makes the cast throw.
            if (this == tn) return true;
            if (this.Parent != null) return ((myTreeNode)this.Parent).isAncestor(tn);
            return false;

        }

        public bool hasAncestor(UInt16 networkNumber)
        {
            // A network whose number is null never matches.
            if (this is TreeNodeNetwork && ((TreeNodeNetwork)this).networkNumber == networkNumber) return true;
            if (this.Parent != null) return ((myTreeNode)this.Parent).hasAncestor(networkNumber);
            return false;
        }

        /// <summary>
        /// This is an abstract method, which will generates an exception if it's called
        /// This would only be called through inheritance and appear in derived classes.
        /// </summary>
        public virtual void Update()
        {
            throw new ExceptionNeedsAnOverrideMethod("m1347", this);
        }
   

        /// <summary>
        /// Depth-first over the subtree. Every device node visited must have a device object, and
        /// every child must be a myTreeNode, or the call throws.
        /// </summary>
        public TreeNodeDevice FindTreeNodeDevice(int deviceInstance)
        {
            if (this is TreeNodeDevice)
                if ((int)((TreeNodeDevice)this).device.bacnetDeviceObject.propObjectID.objectID.objectInstance == deviceInstance) return this as TreeNodeDevice;
            foreach (myTreeNode child in Nodes)
            {
                TreeNodeDevice tnd = child.FindTreeNodeDevice(deviceInstance);
                if (tnd != null) return tnd;
            }
            return null;
        }

        /// <summary>
        /// Finds the node for this route, or adds a new one.
        /// </summary>
        /// <param name="route"></param>
        /// <param name="packetIndex">which packet from the network contained this information?  makes it possible to go look at the packet later</param>
        /// <returns></returns>
        public TreeNodeBACnetNode EstablishTreeNodeBACnetNode(BACnetManager bacnetManager, BACnetRouteDirect route, uint? packetIndex=null)
        {
            // The search covers this node and all descendants, but a new node is always added
            // directly under this node.
            TreeNodeBACnetNode tnb = FindTreeNodeBACnetNode(route);
            if (tnb == null)
            {
                tnb = new TreeNodeBACnetNode(bacnetManager, route, packetIndex);
                Nodes.Add(tnb);
            }
            return tnb;
        }

        public TreeNodeBACnetNode EstablishTreeNodeRouter(
            DeviceTreeView tv,
            BACnetManager bacnetManager,
            BACnetRouteDirect route, UInt16 networkNumber, uint? packetIndex=null)
        {
            TreeNodeBACnetNode tnb = FindTreeNodeBACnetNode(route);
            if (tnb != null)
            {
                // If the node found is not yet a router, it is upgraded. The network goes on the
                // returned node, and callers must use that node, since the upgrade may replace it.
                if (tnb.bacnetNode.isRouter)
                {
                    tnb.EstablishTreeNodeNetwork(tv, networkNumber); return tnb;
                }
                TreeNodeBACnetNode newtnb = TreeNodeBACnetNode.UpgradeToRouterIfNecessary(tnb);
                newtnb.EstablishTreeNodeNetwork(tv, networkNumber);
                return newtnb;
            }

            tnb = new TreeNodeRouter(tv, bacnetManager, route, networkNumber, packetIndex);

            /// if you remember, this element of the tree doesn't get properly associated to a node in the stack_branch, because there isn't yet a device object to connect it to.
            /// It gets connected when we see a I-am (or maybe later when we see a readpropertyonfirst if no I-am)
            this.Nodes.Add(tnb);
            return tnb;
        }

        /// <summary>
        /// This function should not be used to Establish, it's only intent should be to Find
        /// </summary>
        /// <param name="route"></param>
        /// <returns></returns>
        public TreeNodeBACnetNode FindTreeNodeBACnetNode(BACnetRouteDirect route)
        {
            try
            {
                // Any exception during the search is rethrown wrapped in a ProgrammingException.
                if (this is TreeNodeBACnetNode)
                    if (((TreeNodeBACnetNode)this).bacnetNode.bacnetRoute.Equals(route)) return this as TreeNodeBACnetNode;
                foreach (TreeNode tn in Nodes)
                {

                    if (tn is myTreeNode)
                    {
                        TreeNodeBACnetNode tnbn = ((myTreeNode)tn).FindTreeNodeBACnetNode(route);
                        if (tnbn != null) return tnbn;
                    }
                }
            }
            catch (Exception e) { throw new ProgrammingException("m1685", e); }
            return null;
        }


        /// <summary>
        /// Physically identical routes.
        /// </summary>
        /// <param name="route"></param>
        /// <returns></returns>
        public TreeNodeDevice FindTreeNodeDevice(BACnetRouteDirect route)
        {
            // Holds the last child visited, so the error message names where the search failed.
            TreeNode debugthis = null;
            if (route == null) throw new ProgrammingException("m18551", null);
            try
            {
                if (this is TreeNodeDevice)
                {
                    if (((TreeNodeDevice)this).bacnetNode == null) throw new ProgrammingException("m18562", null);
                    if (((TreeNodeDevice)this).bacnetNode.bacnetRoute == null) throw new ProgrammingException("m18573 + " + ((TreeNodeDevice)this).bacnetNode, null);
                    if (((TreeNodeDevice)this).bacnetNode.bacnetRoute.Equals(route)) return this as TreeNodeDevice;
                }
                foreach (TreeNode tnb in Nodes)
                {
                    debugthis = tnb;
                    if (tnb is TreeNodeDevice)
                    {
                        // A device child with no bacnetNode is skipped entirely; its children are
                        // not searched either.
                        if (((TreeNodeDevice)tnb).bacnetNode == null)
                        {
                            continue;
                        }
                        if (((TreeNodeDevice)tnb).bacnetNode.bacnetRoute == null) throw new ProgrammingException("m18596 + " + ((TreeNodeDevice)tnb).bacnetNode, null);
                        if (((TreeNodeDevice)tnb).bacnetNode.bacnetRoute.Equals(route)) return tnb as TreeNodeDevice;
                    }
                    if (tnb is myTreeNode)
                    {
                        TreeNodeDevice tnd = ((myTreeNode)tnb).FindTreeNodeDevice(route);
                        if (tnd != null) return tnd;
                    }
                }
            }
            catch (Exception e) 
            {
                // An exception from a deeper level is wrapped again at each level it passes
                // through.
                if (debugthis == null)
                    throw new ProgrammingException(string.Format("m18607 [{0}] [{1}]", this, route), e);
                else
                    throw new ProgrammingException(string.Format("m1526 [{0}] [{1}] [{2}]", this, route, debugthis), e);
            }
            return null;
        }


        /// <summary>
        /// a network number doesn't uniquely identify a network in bacnet builds
        /// </summary>
        /// <param name="networkNumber"></param>
        /// <returns></returns>
        public TreeNodeNetwork FindTreeNodeNetwork(UInt16 networkNumber)
        {
            // Returns the first match in depth-first order, since the same number can appear more
            // than once.
            if (this is TreeNodeNetwork)
            {
                TreeNodeNetwork tnn = this as TreeNodeNetwork;
                if (tnn.networkNumber == networkNumber) return tnn;
            }

            foreach (myTreeNode child in Nodes)
            {
                TreeNodeNetwork tnn = child.FindTreeNodeNetwork(networkNumber);
                if (tnn != null)
                {
                    return tnn;
                }
            }
            return null;
        }

        public override object Clone()
        {
            // Subclasses must override Clone; calling this version on one throws rather than
            // returning a plain myTreeNode.
            if (this.GetType() != typeof(myTreeNode))
            {
                throw new ExceptionNeedsAnOverrideMethod("m1964", System.Reflection.MethodInfo.GetCurrentMethod(), this);
            }
            try
            {
                // Children are cloned through their own Clone, so each subclass child needs an
                // override. bacnetNode is shared, not copied.
                myTreeNode clone = new myTreeNode(this.leafType, this.Text);  /// note this does not duplicate the abstract properties associated with the MTN 
                clone.bacnetNode = this.bacnetNode;
                clone.diagnosticErrorPriority = this.diagnosticErrorPriority;
                // An image key takes precedence over an index, so whichever one is set is copied.
                if (string.IsNullOrEmpty(this.ImageKey)) clone.ImageIndex = this.ImageIndex; else clone.ImageKey = this.ImageKey;
                if (string.IsNullOrEmpty(this.SelectedImageKey)) clone.SelectedImageIndex = this.SelectedImageIndex; else clone.SelectedImageKey = this.SelectedImageKey;
                clone.BackColor = this.BackColor;
                clone.ForeColor = this.ForeColor;
                clone.Name = this.Name;
                clone.Tag = this.Tag;
                clone.ToolTipText = this.ToolTipText;
                // enumerate the nodes and make a list
                foreach (TreeNode tn in (this.Nodes))
                {
                    clone.Nodes.Add(tn.Clone() as TreeNode);
                }
                return clone;
            }
            catch (Exception)
            {
                Reports.MessageTodo("m0295 - Object needs a cloner" + this.ToString());
                throw;
            }
        }


        // did we find any network that has network nodes with the indicated network number?
        public bool CreateSortedDescendingNetworkList(UInt16 networkNumber, ref int nodeHeight, List<TreeNodeNetwork> sortedNetworks)
        {
            // Paired with the decrement before return, so siblings see the same depth and the
            // caller gets its value back.
            nodeHeight = nodeHeight + 1;
            bool foundone = false;
            try
            {
                if (Nodes.Count > 0)
                {
                    foreach (TreeNode tn in Nodes)
                    {
                        if (tn is myTreeNode)
                        {
                            if ((tn is TreeNodeNetwork) && ((TreeNodeNetwork)tn).networkNumber == networkNumber)
                            {
                                // update the node height indicator of this node, for future guidance.
                                ((TreeNodeNetwork)tn).nodeHeight = nodeHeight;

                                // now insert this node: since we're walking down the tree, let's join the list at the front
                                if (sortedNetworks.Count > 0)
                                {
                                    if (nodeHeight < sortedNetworks[0].nodeHeight)
                                        sortedNetworks.Add(tn as TreeNodeNetwork);
                                    else
                                        sortedNetworks.Insert(0, tn as TreeNodeNetwork);
                                    
                                } else
                                {
                                    sortedNetworks.Add(tn as TreeNodeNetwork);
                                }
                                foundone = true;
                            }
                            if (((myTreeNode)tn).CreateSortedDescendingNetworkList(networkNumber, ref nodeHeight, sortedNetworks)) foundone = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are reported, not thrown. The result so far is returned and the depth is
                // still restored.
                Reports.MessagePanic("m1566", e);
            }
            nodeHeight = nodeHeight - 1;
            return foundone;
        }


        /// <summary>
        /// Find-or-add by route. The search covers the whole subtree, but a new network goes
        /// directly under this node.
        /// </summary>
        public TreeNodeNetwork EstablishTreeNodeNetwork(BACnetRouteDirect route)
        {
            TreeNodeNetwork tnn = FindTreeNodeNetwork(route);
            if (tnn != null)
                return tnn;

            tnn = new TreeNodeNetwork(route);
            Nodes.Add(tnn);
            return tnn;
        }

        delegate void UpdateMyTreeNodeDecodeableCallback(myTreeNode mtn, DecodeableObject decO);

        public void ExpandWithAncestors()
        {
            // Stops at the first parent that is not a myTreeNode.
            myTreeNode t = this;
            while (t != null)
            {
                t.Expand();
                t = t.Parent as myTreeNode;
            }
        }


        /// <summary>
        /// there will be a few of these
        /// but they're the same, because each of them, ultimately, must resolve to : network numbers and a lan
        /// we keep searching until we find it, we should.
        /// This is going to become much more complicated in an indirect sitation.
        /// </summary>
        public TreeNodeNetwork FindTreeNodeNetwork(BACnetRouteDirect route)
        {
            if (this is TreeNodeNetwork)
            {
                TreeNodeNetwork tnn = this as TreeNodeNetwork;
                // A directly connected network matches any local route. A route with no address
                // matches a network of unknown number. Otherwise the network numbers must be
                // equal.
                if (route.isOnLocalBACnetNetwork && tnn.isDirectlyConnected) return tnn;
                if (route.bacnetAddress == null && tnn.networkNumber == null) return tnn;
                if (route.bacnetAddress != null && tnn.networkNumber == route.bacnetAddress.networkNumber) return tnn;
            }
            foreach (myTreeNode child in Nodes)
            {
                // for node-by-node refinement
                if (child is TreeNodeRouter)
                {
                    // the network that it identifies should be accessible by the remote device
                    myTreeNode accessNetTN = child.FindmyTreeNode("Accessible Networks");
                    foreach (TreeNodeNetwork subNet in accessNetTN.Nodes)
                    {
                        TreeNodeNetwork tnn = subNet.FindTreeNodeNetwork(route);
                        if (tnn != null)
                        {
                            return tnn;
                        }
                    }
                }
                else
                {
                    TreeNodeNetwork tnn = child.FindTreeNodeNetwork(route);
                    if (tnn != null)
                    {
                        return tnn;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// This node is yielded unconditionally; the parent filters it. With active null or true,
        /// only nodes that are not deactivated get through; with false, only deactivated ones do.
        /// </summary>
        public IEnumerable<TreeNodeBACnetNode> AllTreeNodeBACnetNodes(bool? active = null)
        {
            if (this is TreeNodeBACnetNode) yield return this as TreeNodeBACnetNode;
            // Route and List of Tests nodes are not descended into.
            if (leafType == TREENODE_LEAF_TYPE.DiagnosticList || leafType == TREENODE_LEAF_TYPE.Route)
            {
                // do nothing, because these are testing reports
                // A DiagnosticList would be a sublist of tests
                // The children of a Route are devices or networks, but the devices are not primary reports

            } else
            {
                foreach (TreeNode tnd in Nodes)
                {
                    if (tnd is myTreeNode)
                    {
                        List<TreeNodeBACnetNode> atnList = new List<TreeNodeBACnetNode>(((myTreeNode)tnd).AllTreeNodeBACnetNodes(active));
                        foreach (TreeNodeBACnetNode tnb in atnList)
                        {
                            bool mustBeActive = active.HasValue ? active.Value : true;
                            if (tnb.deactivated2 != mustBeActive) yield return (tnb); // this lets you turn off any that are deactivated
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Colors this node as a warning and adds the text as a comment child, unless a child already has that text.
        /// A plain warning is colored tan; otherwise the new comment and all its ancestors are colored orange.
        /// </summary>
        public void DecorateWarningText(string text, bool justWarning=false)
        {
            // This node turns orange even when the text is already present and nothing is added.
            BackColor = System.Drawing.Color.Orange;
            List<string> st = new List<string>();

            foreach (TreeNode tb in Nodes)
            {
                st.Add(tb.Text);
            }

            // Only direct children's text is checked.
            if (!st.Contains(text))
            {
                var mtn = new myTreeNode(TREENODE_LEAF_TYPE.DiagnosticComment, text);

                Nodes.Add(mtn);

                if (justWarning == true)
                {
                    mtn.BackColor = Color.Tan;
                    BackColor = Color.Tan;
                }
                else
                {
                    // Colors from the new comment up to the root, overriding any color already on
                    // those nodes.
                    TreeNode itr = mtn;

                    while (itr != null)
                    {
                        itr.BackColor = System.Drawing.Color.Orange;
                        itr = itr.Parent;
                    };
                }

            }


            // Logged on every call, even when the comment already existed.
            Reports.MessageLog(text, true, false);
        }


        public void DecorateMetacomments(MetaComment tmc)
        {
            if (tmc == null) return;
            foreach (MetaCommentEntry mce in tmc.commentList)
            {
                DecorateWarningText(mce.text, mce.justWarning);
            }

            // Logged once per call when there was at least one entry.
            if (tmc.commentList.Count > 0)
            {
                Reports.MessageLog("Additional test(s) requires additional approvals, reporting here", true, false);
            }
        }
    }
}
