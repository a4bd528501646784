/*
 * Keeps what a router has reported about the networks it can reach. UpdateRoutingTableEntries
 * replaces the stored routing table in full and stamps the time. It then passes the table's
 * network numbers on to UpdateRoutableNetworks. That method only adds networks not yet listed and
 * never removes any, so routableNetworks grows to hold every network from any announcement or
 * table seen. Each list is locked on itself while it changes.
 */
using System;
using System.Collections.Generic;

namespace BACnetLibrary
{
    /// <summary>
    /// What we know about a router: the networks it says it can reach (I-Am-Router-To-Network) and its routing table (Initialize-Routing-Table-Ack)
    /// </summary>
    public class RoutingFeatures
    {
        public List<RoutableNetworkEntry> routableNetworks = new List<RoutableNetworkEntry>();
        public List<RoutingTableEntry> routingTableEntries = new List<RoutingTableEntry>();
        public DateTime lastRoutingTableUpdate;

        public void UpdateRoutableNetworks(IEnumerable<ushort> networks)
        {
            if (networks == null) return;
            lock (routableNetworks)
            {
                foreach (ushort net in networks)
                {
                    // Each network is listed once. With {5} held and input {5, 7, 7}, only one 7
                    // is added, because the second 7 finds the entry just made.
                    if (!routableNetworks.Exists(p => p.net == net))
                    {
                        routableNetworks.Add(new RoutableNetworkEntry(net));
                    }
                }
            }
        }

        public void UpdateRoutingTableEntries(List<RoutingTableEntry> routingTable)
        {
            if (routingTable == null) return;
            lock (routingTableEntries)
            {
                // Clearing first drops entries missing from the new table, though their networks
                // stay in routableNetworks.
                routingTableEntries.Clear();
                routingTableEntries.AddRange(routingTable);
                lastRoutingTableUpdate = DateTime.UtcNow;
            }
            // The network numbers are collected after the table lock is released, so the two list
            // locks are not held at the same time.
            List<ushort> nets = new List<ushort>();
            foreach (RoutingTableEntry rte in routingTable)
            {
                nets.Add(rte.networkNumber);
            }
            UpdateRoutableNetworks(nets);
        }
    }

    /// <summary>
    /// A network that a router says it can reach
    /// </summary>
    public class RoutableNetworkEntry : IComparable<RoutableNetworkEntry>
    {
        public ushort net;

        public RoutableNetworkEntry(ushort net)
        {
            this.net = net;
        }

        public int CompareTo(RoutableNetworkEntry other)
        {
            // A null entry sorts before any entry.
            if (other == null) return 1;
            return net.CompareTo(other.net);
        }

        public override string ToString()
        {
            return net.ToString();
        }
    }

    /// <summary>
    /// One entry of a router's routing table, as an Initialize-Routing-Table-Ack reports it (clause 6.4.8)
    /// </summary>
    public partial class RoutingTableEntry : IComparable<RoutingTableEntry>
    {
        public ushort networkNumber;
        public byte BACnetRouterPortID;
        public byte[] portInfo;

        public RoutingTableEntry(ushort networkNumber, byte portID, byte[] portInfo)
        {
            this.networkNumber = networkNumber;
            this.BACnetRouterPortID = portID;
            this.portInfo = portInfo;
        }

        public int CompareTo(RoutingTableEntry other)
        {
            if (other == null) return 1;
            // Orders by port first, so port 1 NN 20 sorts before port 2 NN 5.
            int c = BACnetRouterPortID.CompareTo(other.BACnetRouterPortID);
            if (c != 0) return c;
            return networkNumber.CompareTo(other.networkNumber);
        }

        public override string ToString()
        {
            return string.Format("Port {0} NN {1}", BACnetRouterPortID, networkNumber);
        }
    }
}
