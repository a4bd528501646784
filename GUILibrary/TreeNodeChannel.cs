using BACnetLibrary;

namespace GUILibrary
{
    /// <summary>
    /// The root of the device tree for one comm channel: the devices and routers seen on it hang below it.
    /// </summary>
    public class TreeNodeChannel : myTreeNode
    {
        public CommChannelBACnet channel;

        /// <summary>
        /// The local network's number, once a Network-Number-Is told it (null while unknown)
        /// </summary>
        public ushort? networkNumber;

        public TreeNodeChannel(CommChannelBACnet channel)
        {
            this.channel = channel;
            // A predefined number of 0 counts as not set, so networkNumber stays null until a
            // Network-Number-Is supplies it.
            if (channel != null && channel.PredefinedLocalNetworkNumber != 0)
            {
                networkNumber = channel.PredefinedLocalNetworkNumber;
            }
            ImageKey = SelectedImageKey = TreeViewIcons.Connection;
            Update();
        }

        public override void Update()
        {
            // The text is rebuilt in full on each call, so calling Update again after
            // networkNumber changes never repeats the suffix, e.g. "<channel>, Network 5".
            string text = channel == null ? "Channel" : channel.ToString();
            if (networkNumber != null)
            {
                text += ", Network " + networkNumber.Value;
            }
            Text = text;
        }
    }
}
