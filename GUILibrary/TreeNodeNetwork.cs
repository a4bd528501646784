using System.Collections.Generic;
using BACnetLibrary;

namespace GUILibrary
{
    /// <summary>
    /// A BACnet network: under a router's "Accessible Networks", or under a channel for a network reached through a router.
    /// The nodes seen on that network hang below it.
    /// </summary>
    public class TreeNodeNetwork : myTreeNode
    {
        /// <summary>
        /// null for the directly connected network while its number is unknown
        /// </summary>
        public ushort? networkNumber;

        /// <summary>
        /// The depth at which this node was last found by CreateSortedDescendingNetworkList
        /// </summary>
        public int nodeHeight;

        /// <summary>
        /// True when built from a route on the local BACnet network. Such a node matches any local
        /// route in FindTreeNodeNetwork.
        /// </summary>
        public bool isDirectlyConnected;

        public TreeNodeNetwork(ushort networkNumber)
        {
            this.networkNumber = networkNumber;
            SetupCommon();
        }

        /// <summary>
        /// For a local route the number stays null even when the route carries an address, so the
        /// text reads "Directly connected network".
        /// </summary>
        public TreeNodeNetwork(BACnetRouteDirect route)
        {
            isDirectlyConnected = route.isOnLocalBACnetNetwork;
            if (!isDirectlyConnected && route.bacnetAddress != null)
            {
                networkNumber = route.bacnetAddress.networkNumber;
            }
            SetupCommon();
        }

        void SetupCommon()
        {
            ImageKey = SelectedImageKey = TreeViewIcons.NetworkIcon;
            Update();
        }

        public override void Update()
        {
            if (networkNumber != null)
            {
                Text = "Network " + networkNumber.Value;
            }
            else
            {
                Text = "Directly connected network";
            }
        }

        /// <summary>
        /// The devices (including router devices) on this network and the networks below it
        /// </summary>
        public IEnumerable<TreeNodeDevice> AllTreeNodeDevicesOnNetwork()
        {
            // Deactivated nodes are left out, and the walk does not descend below Route or List of
            // Tests nodes.
            foreach (TreeNodeBACnetNode tnb in AllTreeNodeBACnetNodes())
            {
                if (tnb is TreeNodeDevice)
                {
                    yield return tnb as TreeNodeDevice;
                }
            }
        }
    }
}
