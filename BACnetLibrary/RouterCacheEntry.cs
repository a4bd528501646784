using System;
using System.Collections.Generic;

namespace BACnetLibrary
{
    /// <summary>
    /// A remote network and the local router through which we reach it. Other routers that claim the same network are kept in dupHashSet.
    /// </summary>
    public class RouterCacheEntry : IComparable<RouterCacheEntry>
    {
        /// <summary>
        /// The route to the router itself (on one of our local networks)
        /// </summary>
        public BACnetRouteDirect bacnetRoute;
        public ushort networkNumber;
        public HashSet<BACnetRouteDirect> dupHashSet = new HashSet<BACnetRouteDirect>();
        public DateTime lastHeard = DateTime.UtcNow;
        public bool busy;

        public RouterCacheEntry(BACnetRouteDirect routerRoute, ushort networkNumber)
        {
            this.bacnetRoute = routerRoute;
            this.networkNumber = networkNumber;
        }

        public int CompareTo(RouterCacheEntry other)
        {
            if (other == null) return 1;
            return networkNumber.CompareTo(other.networkNumber);
        }

        public override string ToString()
        {
            return string.Format("NN {0} via {1}", networkNumber, bacnetRoute);
        }
    }
}
