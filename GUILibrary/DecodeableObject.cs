namespace GUILibrary
{
    /// <summary>
    /// Anything decoded from a packet that a tree node can show; named by myTreeNode's UpdateMyTreeNodeDecodeableCallback
    /// </summary>
    public abstract class DecodeableObject
    {
    }
}
