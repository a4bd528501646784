using System;
using BaseLibrary;

namespace BACnetLibrary
{
    /// <summary>
    /// How to reach a BACnet node: the comm channel (our UDP port) to send on, the MAC address of the next hop on that channel's
    /// network (the node itself, or the router in front of it), and the node's full BACnet address (network number and MAC).
    /// Network number 0 in bacnetAddress means "on the local network of commChannel".
    /// </summary>
    public class BACnetRoute : IComparable<BACnetRoute>, IComparable
    {
        protected CommChannelBACnet _commChannel;
        protected BACnetAddress _bacnetAddress;
        protected BACnetMACaddress _localMACaddress;

        /// <summary>
        /// Hop count seen in the NPCI of a packet that came along this route, if any
        /// </summary>
        public int? hopcount;

        protected BACnetRoute()
        {
        }

        public virtual CommChannelBACnet commChannel
        {
            get { return _commChannel; }
            set { _commChannel = value; }
        }

        public virtual BACnetAddress bacnetAddress
        {
            get { return _bacnetAddress; }
        }

        /// <summary>
        /// The next hop on the local network: the node itself when it is local, else the router in front of it
        /// </summary>
        public virtual BACnetMACaddress localMACaddress
        {
            get { return _localMACaddress; }
        }

        public virtual bool isOnLocalBACnetNetwork
        {
            get
            {
                if (bacnetAddress == null) return false;
                if (bacnetAddress.networkNumber == 0) return true;
                CommChannelBACnet cc = commChannel;
                return cc != null && cc.PredefinedLocalNetworkNumber != 0 && cc.PredefinedLocalNetworkNumber == bacnetAddress.networkNumber;
            }
        }

        /// <summary>
        /// The UDP endpoint of the next hop, or null if the next hop is not a B/IP node
        /// </summary>
        public myIPEndPoint localIPEndPoint
        {
            get
            {
                BACnetMACaddressIPEP ipmac = localMACaddress as BACnetMACaddressIPEP;
                return ipmac?.ipEndPoint;
            }
        }

        /// <summary>
        /// The destination address for the NPCI (DNET/DADR), or null when the node is on the local network
        /// </summary>
        public BACnetAddress destinationAddressForNPCI
        {
            get
            {
                if (isOnLocalBACnetNetwork) return null;
                return bacnetAddress;
            }
        }

        public int CompareTo(BACnetRoute other)
        {
            if (other == null) return 1;
            BACnetAddress a = bacnetAddress;
            BACnetAddress b = other.bacnetAddress;
            if (a == null || b == null) return (a == null ? 0 : 1) - (b == null ? 0 : 1);
            int c = NormalisedNetwork().CompareTo(other.NormalisedNetwork());
            if (c != 0) return c;
            c = CompareMACs(a.mac, b.mac);
            if (c != 0) return c;
            return CompareMACs(localMACaddress, other.localMACaddress);
        }

        public int CompareTo(object obj)
        {
            return CompareTo(obj as BACnetRoute);
        }

        static int CompareMACs(BACnetMACaddress a, BACnetMACaddress b)
        {
            BACnetMACaddressIPEP ia = a as BACnetMACaddressIPEP;
            BACnetMACaddressIPEP ib = b as BACnetMACaddressIPEP;
            if (ia != null && ib != null)
            {
                byte[] x = ia.ipEndPoint.Address.GetAddressBytes();
                byte[] y = ib.ipEndPoint.Address.GetAddressBytes();
                for (int i = 0; i < Math.Min(x.Length, y.Length); i++)
                {
                    if (x[i] != y[i]) return x[i].CompareTo(y[i]);
                }
                return ia.ipEndPoint.Port.CompareTo(ib.ipEndPoint.Port);
            }
            return string.Compare("" + a, "" + b, StringComparison.Ordinal);
        }

        /// <summary>
        /// The network number, with any network number that means "our local network" as 0
        /// </summary>
        ushort NormalisedNetwork()
        {
            if (bacnetAddress == null || isOnLocalBACnetNetwork) return 0;
            return bacnetAddress.networkNumber;
        }

        /// <summary>
        /// Two routes are equal if they lead to the same BACnet address (local network numbers count as 0)
        /// </summary>
        public override bool Equals(object obj)
        {
            BACnetRoute other = obj as BACnetRoute;
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            if (bacnetAddress == null || other.bacnetAddress == null) return false;
            if (NormalisedNetwork() != other.NormalisedNetwork()) return false;
            return Equals(bacnetAddress.mac, other.bacnetAddress.mac);
        }

        public override int GetHashCode()
        {
            if (bacnetAddress == null) return 0;
            return NormalisedNetwork().GetHashCode() ^ (bacnetAddress.mac == null ? 0 : bacnetAddress.mac.GetHashCode());
        }

        public override string ToString()
        {
            if (bacnetAddress == null) return "Unresolved route";
            if (isOnLocalBACnetNetwork) return "" + bacnetAddress.mac;
            return bacnetAddress.networkNumber + ":" + bacnetAddress.mac;
        }

        /// <summary>
        /// The whole path: our channel, the router (if any), and the node
        /// </summary>
        public string ToStringPath()
        {
            string s = commChannel == null ? "(no channel)" : commChannel.ToString();
            if (!isOnLocalBACnetNetwork)
            {
                s += " -> Router " + localMACaddress;
                if (hopcount != null) s += " (hopcount " + hopcount + ")";
            }
            return s + " -> " + ToString();
        }
    }

    /// <summary>
    /// A route whose channel and next hop are fixed
    /// </summary>
    public class BACnetRouteDirect : BACnetRoute
    {
        /// <summary>
        /// A node on the local network of commChannel
        /// </summary>
        public BACnetRouteDirect(CommChannelBACnet commChannel, BACnetMACaddress mac)
        {
            _commChannel = commChannel;
            _localMACaddress = mac;
            _bacnetAddress = new BACnetAddress(0, mac);
        }

        /// <summary>
        /// A node reached through the router at the end of routerRoute
        /// </summary>
        public BACnetRouteDirect(BACnetRoute routerRoute, BACnetAddress bacnetAddress)
        {
            _commChannel = routerRoute.commChannel;
            _localMACaddress = routerRoute.localMACaddress;
            _bacnetAddress = bacnetAddress;
            if (bacnetAddress.networkNumber == 0)
            {
                _localMACaddress = bacnetAddress.mac;
            }
        }

        public BACnetRouteDirect(BACnetRoute routerRoute, ushort networkNumber, BACnetMACaddress mac) : this(routerRoute, new BACnetAddress(networkNumber, mac))
        {
        }

        /// <summary>
        /// To mac on a remote network, through the router at routerMac on the channel's network
        /// </summary>
        public BACnetRouteDirect(CommChannelBACnet commChannel, BACnetMACaddress routerMac, ushort networkNumber, BACnetMACaddress mac)
            : this(new BACnetRouteDirect(commChannel, routerMac), new BACnetAddress(networkNumber, mac))
        {
        }
    }

    /// <summary>
    /// A route known only by network number and MAC (e.g. from an import file). The channel and next hop are looked up
    /// through the BACnetManager each time they are needed, so the route starts to work once the manager learns a router to the network.
    /// </summary>
    public class BACnetRouteDynamic : BACnetRoute
    {
        public BACnetManager bacnetManager;

        public BACnetRouteDynamic(BACnetManager bacnetManager, int networkNumber, BACnetMACaddress mac)
        {
            this.bacnetManager = bacnetManager;
            _bacnetAddress = new BACnetAddress(networkNumber, mac);
        }

        bool IsLocalNetworkNumber(ushort net)
        {
            if (net == 0) return true;
            if (bacnetManager == null) return false;
            return bacnetManager.FindCommChannelForNetworkNumber(net) != null;
        }

        RouterCacheEntry RouterEntry()
        {
            if (bacnetManager == null) return null;
            return bacnetManager.FindRouterCacheEntry(_bacnetAddress.networkNumber);
        }

        public override CommChannelBACnet commChannel
        {
            get
            {
                if (_commChannel != null) return _commChannel;
                if (bacnetManager == null) return null;
                ushort net = _bacnetAddress.networkNumber;
                if (net == 0)
                {
                    return bacnetManager.listOfBACnetChannels.Count > 0 ? bacnetManager.listOfBACnetChannels[0] : null;
                }
                CommChannelBACnet cc = bacnetManager.FindCommChannelForNetworkNumber(net);
                if (cc != null) return cc;
                return RouterEntry()?.bacnetRoute.commChannel;
            }
            set { _commChannel = value; }
        }

        public override BACnetMACaddress localMACaddress
        {
            get
            {
                if (IsLocalNetworkNumber(_bacnetAddress.networkNumber)) return _bacnetAddress.mac;
                return RouterEntry()?.bacnetRoute.localMACaddress;
            }
        }

        public override bool isOnLocalBACnetNetwork
        {
            get { return IsLocalNetworkNumber(_bacnetAddress.networkNumber); }
        }
    }
}
