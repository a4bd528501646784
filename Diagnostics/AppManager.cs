namespace Diagnostics
{
    /// <summary>
    /// Handed to the older diagnostics' (AppManager, CommChannelBACnet, myTreeNode) constructors. No caller uses a member of it.
    /// </summary>
    public class AppManager
    {
        /// <summary>
        /// Parameterless and empty, so constructing one has no side effects.
        /// </summary>
        public AppManager()
        {
        }
    }
}
