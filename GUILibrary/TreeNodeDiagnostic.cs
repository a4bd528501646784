namespace GUILibrary
{
    /// <summary>
    /// A diagnostic in a device's "List of Tests": the node shows the diagnostic's name and, once run, its result.
    /// </summary>
    public class TreeNodeDiagnostic : myTreeNode
    {
        /// <summary>
        /// The constructor leaves this null; it has to be set separately.
        /// </summary>
        public Diagnostics.Diagnostic diagnostic;

        /// <summary>
        /// The leaf type is always Diagnostic, so FindmyTreeNodeLeaf(Diagnostic) finds this node.
        /// </summary>
        public TreeNodeDiagnostic(string text) : base(TREENODE_LEAF_TYPE.Diagnostic, text)
        {
        }
    }
}
