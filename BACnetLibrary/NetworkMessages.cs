// MessageTypeNet family (clause 6.4): network layer messages. The message type octet lives in the NPCI (npci.networkMessageType);
// Encode(bbuf) writes only what follows it. MessageTypeNet.Decode(npci, bbuf) reads the body for npci.networkMessageType.
// Classes: NetworkMessageWhoIsRouterToNetwork, IAmRouterToNetwork, ICouldBeRouterToNetwork, RejectMessageToNetwork,
// RouterBusyToNetwork, RouterAvailableToNetwork, InitializeRoutingTable, InitializeRoutingTableAck, WhatIsNetworkNumber, NetworkNumberIs, Other.
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibrary;
using static BACnetLibrary.BACnetEnums;

namespace BACnetLibrary
{
    public abstract partial class MessageTypeNet : MessageType
    {
        /// <summary>
        /// Every subclass returns a fixed type except NetworkMessageOther, which returns the type
        /// it was built with; the base ToString and the function property both go through this.
        /// </summary>
        public abstract MessageTypeNet.NETWORK_MESSAGE_TYPE messageType { get; }

        /// <summary>
        /// Decodes the body of the network message npci announces, from bbuf.ptr to the end
        /// </summary>
        public static MessageTypeNet Decode(NPCI npci, BuildBufferBase bbuf)
        {
            MessageTypeNet msg;
            // The body starts at bbuf.ptr, after the NPCI, and the type comes from the NPCI
            // because Encode never writes the type octet.
            switch (npci.networkMessageType)
            {
                case MessageTypeNet.NETWORK_MESSAGE_TYPE.WHO_IS_ROUTER_TO_NETWORK:
                    // The DNET is read only when octets remain, so an empty body yields network
                    // null, a request about all networks. A two-octet body yields that network
                    // number.
                    msg = new NetworkMessageWhoIsRouterToNetwork(bbuf.ptr < bbuf.bbuflen ? (ushort?)BACnetTag.GetUInt16(bbuf) : null);
                    break;
                case MessageTypeNet.NETWORK_MESSAGE_TYPE.I_AM_ROUTER_TO_NETWORK:
                    msg = new NetworkMessageIAmRouterToNetwork(DecodeNetworkList(bbuf));
                    break;
                case MessageTypeNet.NETWORK_MESSAGE_TYPE.I_COULD_BE_ROUTER_TO_NETWORK:
                    // On the wire the two-octet DNET comes before the one-octet performance index,
                    // three octets in all, so the DNET is read first.
                    ushort icbNet = BACnetTag.GetUInt16(bbuf);
                    msg = new NetworkMessageICouldBeRouterToNetwork(icbNet, BACnetTag.GetByte(bbuf));
                    break;
                case MessageTypeNet.NETWORK_MESSAGE_TYPE.REJECT_MESSAGE_TO_NETWORK:
                    // The reason octet comes before the two-octet DNET, three octets in all; the
                    // reason is cast without any range check.
                    NETWORK_REJECT_REASON reason = (NETWORK_REJECT_REASON)BACnetTag.GetByte(bbuf);
                    msg = new NetworkMessageRejectMessageToNetwork(reason, BACnetTag.GetUInt16(bbuf));
                    break;
                case MessageTypeNet.NETWORK_MESSAGE_TYPE.ROUTER_BUSY_TO_NETWORK:
                    // Router-Busy and Router-Available share the list decoding, so an empty body
                    // gives an empty list, which these messages treat as all networks.
                    msg = new NetworkMessageRouterBusyToNetwork(DecodeNetworkList(bbuf));
                    break;
                case MessageTypeNet.NETWORK_MESSAGE_TYPE.ROUTER_AVAILABLE_TO_NETWORK:
                    msg = new NetworkMessageRouterAvailableToNetwork(DecodeNetworkList(bbuf));
                    break;
                case MessageTypeNet.NETWORK_MESSAGE_TYPE.INITIALIZE_ROUTING_TABLE:
                    // A body with no octets decodes to an empty table, which is the query form.
                    msg = new NetworkMessageInitializeRoutingTable(DecodeRoutingTable(bbuf));
                    break;
                case MessageTypeNet.NETWORK_MESSAGE_TYPE.INITIALIZE_ROUTING_TABLE_ACK:
                    // Acks are decoded as the NetworkMessageInitRtTableAck subclass, so a received
                    // ack can be cast to that name and read through routerTableList.
                    msg = new NetworkMessageInitRtTableAck(DecodeRoutingTable(bbuf));
                    break;
                case MessageTypeNet.NETWORK_MESSAGE_TYPE.WHAT_IS_NETWORK_NUMBER:
                    msg = new NetworkMessageWhatIsNetworkNumber();
                    break;
                case MessageTypeNet.NETWORK_MESSAGE_TYPE.NETWORK_NUMBER_IS:
                    // The network number comes before one flag octet; any nonzero flag counts as
                    // configured, not only 1.
                    ushort nn = BACnetTag.GetUInt16(bbuf);
                    byte flag = BACnetTag.GetByte(bbuf);
                    msg = new NetworkMessageNetworkNumberIs(nn, flag != 0);
                    break;
                default:
                    // Unknown and proprietary types keep every remaining octet, so ptr always
                    // reaches bbuflen and the length check below passes for them.
                    msg = new NetworkMessageOther(npci.networkMessageType, BACnetTag.GetBytes(bbuf, bbuf.bbuflen - bbuf.ptr));
                    break;
            }
            // Each case must consume the whole body. For example, a Who-Is-Router-To-Network with
            // 4 octets reads 2 and throws, reporting 2 extra octets; a What-Is-Network-Number with
            // any contents throws too.
            if (bbuf.ptr != bbuf.bbuflen)
            {
                throw new ProtocolException("m2970 - " + npci.networkMessageType + " has " + (bbuf.bbuflen - bbuf.ptr) + " extra octets", null, ProtocolException.ExceptionType.Invalid);
            }
            return msg;
        }

        /// <summary>
        /// The list has no count octet, so its length comes from the octets left. For example, 4
        /// octets give two networks, 0 give an empty list, and 5 throw before anything is read.
        /// </summary>
        static List<ushort> DecodeNetworkList(BuildBufferBase bbuf)
        {
            if ((bbuf.bbuflen - bbuf.ptr) % 2 != 0)
            {
                throw new ProtocolException("m2971 - Network number list of odd length", null, ProtocolException.ExceptionType.Invalid);
            }
            List<ushort> list = new List<ushort>();
            while (bbuf.ptr < bbuf.bbuflen)
            {
                list.Add(BACnetTag.GetUInt16(bbuf));
            }
            return list;
        }

        /// <summary>
        /// Each entry is a two-octet network, a port ID, an info length and that many info octets.
        /// For example, count 1 followed by 00 05 01 00 gives network 5 on port 1 with no info.
        /// </summary>
        static List<RoutingTableEntry> DecodeRoutingTable(BuildBufferBase bbuf)
        {
            List<RoutingTableEntry> list = new List<RoutingTableEntry>();
            // An empty body returns an empty list without reading a count octet; a single count
            // octet of 0 also gives an empty list.
            if (bbuf.ptr >= bbuf.bbuflen)
            {
                return list;
            }
            int count = BACnetTag.GetByte(bbuf);
            for (int i = 0; i < count; i++)
            {
                ushort net = BACnetTag.GetUInt16(bbuf);
                byte portID = BACnetTag.GetByte(bbuf);
                int infoLen = BACnetTag.GetByte(bbuf);
                list.Add(new RoutingTableEntry(net, portID, BACnetTag.GetBytes(bbuf, infoLen)));
            }
            return list;
        }

        /// <summary>
        /// Each network is written as two octets with no count in front, matching
        /// DecodeNetworkList, which takes the count from the length. An empty list writes nothing.
        /// </summary>
        protected static void EncodeNetworkList(BuildBufferBase bbuf, List<ushort> networks)
        {
            foreach (ushort n in networks)
            {
                bbuf.AddUInt16(n);
            }
        }

        /// <summary>
        /// The count is written as one octet ahead of the entries, so even an empty table writes a
        /// single 0 octet, which decodes back to an empty list.
        /// </summary>
        protected static void EncodeRoutingTable(BuildBufferBase bbuf, List<RoutingTableEntry> table)
        {
            bbuf.AddByte(table.Count);
            foreach (RoutingTableEntry e in table)
            {
                bbuf.AddUInt16(e.networkNumber);
                bbuf.AddByte(e.BACnetRouterPortID);
                // A null portInfo is written as an info length of 0 with no info octets, the same
                // as an empty array.
                byte[] info = e.portInfo ?? new byte[0];
                bbuf.AddByte(info.Length);
                bbuf.AddBytes(info);
            }
        }

        /// <summary>
        /// This gives the bare enum name for any subclass that does not override it.
        /// </summary>
        public override string ToString()
        {
            return messageType.ToString();
        }
    }

    /// <summary>
    /// Who-Is-Router-To-Network (6.4.1): an optional DNET; without one it asks for all reachable networks
    /// </summary>
    public class NetworkMessageWhoIsRouterToNetwork : MessageTypeNet
    {
        /// <summary>
        /// When this is null, Encode writes no DNET at all.
        /// </summary>
        public ushort? network;

        public NetworkMessageWhoIsRouterToNetwork(ushort? network)
        {
            this.network = network;
        }

        public override MessageTypeNet.NETWORK_MESSAGE_TYPE messageType
        {
            get { return MessageTypeNet.NETWORK_MESSAGE_TYPE.WHO_IS_ROUTER_TO_NETWORK; }
        }

        /// <summary>
        /// The body is either 0 or 2 octets, depending on whether a DNET is set.
        /// </summary>
        public override void Encode(BuildBufferBase bbuf)
        {
            if (network != null)
            {
                bbuf.AddUInt16(network.Value);
            }
        }

        public override string ToString()
        {
            return "Who-Is-Router-To-Network" + (network != null ? " " + network : "");
        }
    }

    /// <summary>
    /// I-Am-Router-To-Network (6.4.2): the networks reachable through the sender
    /// </summary>
    public class NetworkMessageIAmRouterToNetwork : MessageTypeNet
    {
        public List<ushort> networks;

        /// <summary>
        /// A null list becomes an empty one, so Encode, ToString and AddNetworkNumber can use
        /// networks without a null check; Factory relies on this when it passes null.
        /// </summary>
        public NetworkMessageIAmRouterToNetwork(List<ushort> networks)
        {
            this.networks = networks ?? new List<ushort>();
        }

        public override MessageTypeNet.NETWORK_MESSAGE_TYPE messageType
        {
            get { return MessageTypeNet.NETWORK_MESSAGE_TYPE.I_AM_ROUTER_TO_NETWORK; }
        }

        public override void Encode(BuildBufferBase bbuf)
        {
            EncodeNetworkList(bbuf, networks);
        }

        public override string ToString()
        {
            return "I-Am-Router-To-Network " + string.Join(",", networks);
        }
    }

    /// <summary>
    /// I-Could-Be-Router-To-Network (6.4.3): DNET and performance index
    /// </summary>
    public class NetworkMessageICouldBeRouterToNetwork : MessageTypeNet
    {
        public ushort network;
        public byte performanceIndex;

        public NetworkMessageICouldBeRouterToNetwork(ushort network, byte performanceIndex)
        {
            this.network = network;
            this.performanceIndex = performanceIndex;
        }

        public override MessageTypeNet.NETWORK_MESSAGE_TYPE messageType
        {
            get { return MessageTypeNet.NETWORK_MESSAGE_TYPE.I_COULD_BE_ROUTER_TO_NETWORK; }
        }

        /// <summary>
        /// Always 3 octets: the DNET, then the performance index.
        /// </summary>
        public override void Encode(BuildBufferBase bbuf)
        {
            bbuf.AddUInt16(network);
            bbuf.AddByte(performanceIndex);
        }

        public override string ToString()
        {
            return "I-Could-Be-Router-To-Network " + network + " perf " + performanceIndex;
        }
    }

    /// <summary>
    /// Reject-Message-To-Network (6.4.4): reason and DNET
    /// </summary>
    public partial class NetworkMessageRejectMessageToNetwork : MessageTypeNet
    {
        public NETWORK_REJECT_REASON reason;
        public ushort network;

        public NetworkMessageRejectMessageToNetwork(NETWORK_REJECT_REASON reason, ushort network)
        {
            this.reason = reason;
            this.network = network;
        }

        public override MessageTypeNet.NETWORK_MESSAGE_TYPE messageType
        {
            get { return MessageTypeNet.NETWORK_MESSAGE_TYPE.REJECT_MESSAGE_TO_NETWORK; }
        }

        public override void Encode(BuildBufferBase bbuf)
        {
            // The reason goes out as its numeric value in one octet, in front of the DNET.
            bbuf.AddByte((int)reason);
            bbuf.AddUInt16(network);
        }

        public override string ToString()
        {
            return "Reject-Message-To-Network " + network + " " + reason;
        }
    }

    /// <summary>
    /// Router-Busy-To-Network (6.4.5): the networks (empty = all) the router cannot take traffic for now
    /// </summary>
    public class NetworkMessageRouterBusyToNetwork : MessageTypeNet
    {
        public List<ushort> networks;

        /// <summary>
        /// A null list becomes an empty list, which encodes as no octets and means all networks.
        /// </summary>
        public NetworkMessageRouterBusyToNetwork(List<ushort> networks)
        {
            this.networks = networks ?? new List<ushort>();
        }

        public override MessageTypeNet.NETWORK_MESSAGE_TYPE messageType
        {
            get { return MessageTypeNet.NETWORK_MESSAGE_TYPE.ROUTER_BUSY_TO_NETWORK; }
        }

        public override void Encode(BuildBufferBase bbuf)
        {
            EncodeNetworkList(bbuf, networks);
        }

        public override string ToString()
        {
            return "Router-Busy-To-Network " + (networks.Count == 0 ? "(all)" : string.Join(",", networks));
        }
    }

    /// <summary>
    /// Router-Available-To-Network (6.4.6): the networks (empty = all) the router takes traffic for again
    /// </summary>
    public class NetworkMessageRouterAvailableToNetwork : MessageTypeNet
    {
        public List<ushort> networks;

        public NetworkMessageRouterAvailableToNetwork(List<ushort> networks)
        {
            this.networks = networks ?? new List<ushort>();
        }

        public override MessageTypeNet.NETWORK_MESSAGE_TYPE messageType
        {
            get { return MessageTypeNet.NETWORK_MESSAGE_TYPE.ROUTER_AVAILABLE_TO_NETWORK; }
        }

        public override void Encode(BuildBufferBase bbuf)
        {
            EncodeNetworkList(bbuf, networks);
        }

        public override string ToString()
        {
            return "Router-Available-To-Network " + (networks.Count == 0 ? "(all)" : string.Join(",", networks));
        }
    }

    /// <summary>
    /// Initialize-Routing-Table (6.4.7). An empty routingTable (Number of Ports = 0) is a query: the router answers with its whole table.
    /// </summary>
    public class NetworkMessageInitializeRoutingTable : MessageTypeNet
    {
        public List<RoutingTableEntry> routingTable;

        public NetworkMessageInitializeRoutingTable()
        {
            routingTable = new List<RoutingTableEntry>();
        }

        /// <summary>
        /// A null table becomes empty, so the message goes out as a query.
        /// </summary>
        public NetworkMessageInitializeRoutingTable(List<RoutingTableEntry> routingTable)
        {
            this.routingTable = routingTable ?? new List<RoutingTableEntry>();
        }

        public override MessageTypeNet.NETWORK_MESSAGE_TYPE messageType
        {
            get { return MessageTypeNet.NETWORK_MESSAGE_TYPE.INITIALIZE_ROUTING_TABLE; }
        }

        /// <summary>
        /// The count octet is always written, so a query goes out as the single octet 0.
        /// </summary>
        public override void Encode(BuildBufferBase bbuf)
        {
            EncodeRoutingTable(bbuf, routingTable);
        }

        public override string ToString()
        {
            return "Initialize-Routing-Table " + (routingTable.Count == 0 ? "(query)" : string.Join(", ", routingTable));
        }
    }

    /// <summary>
    /// Initialize-Routing-Table-Ack (6.4.8): the router's table, when it answers a query
    /// </summary>
    public class NetworkMessageInitializeRoutingTableAck : MessageTypeNet
    {
        public List<RoutingTableEntry> routingTable;

        /// <summary>
        /// A null table becomes empty; this is also the path NetworkMessageInitRtTableAck takes
        /// from Factory.
        /// </summary>
        public NetworkMessageInitializeRoutingTableAck(List<RoutingTableEntry> routingTable)
        {
            this.routingTable = routingTable ?? new List<RoutingTableEntry>();
        }

        public override MessageTypeNet.NETWORK_MESSAGE_TYPE messageType
        {
            get { return MessageTypeNet.NETWORK_MESSAGE_TYPE.INITIALIZE_ROUTING_TABLE_ACK; }
        }

        /// <summary>
        /// Unlike Initialize-Routing-Table, an ack with an empty table writes no octets at all, not
        /// even a 0 count; Decode turns that empty body back into an empty table.
        /// </summary>
        public override void Encode(BuildBufferBase bbuf)
        {
            if (routingTable.Count > 0)
            {
                EncodeRoutingTable(bbuf, routingTable);
            }
        }

        public override string ToString()
        {
            return "Initialize-Routing-Table-Ack " + string.Join(", ", routingTable);
        }
    }

    /// <summary>
    /// What-Is-Network-Number (6.4.19): no contents
    /// </summary>
    public class NetworkMessageWhatIsNetworkNumber : MessageTypeNet
    {
        public override MessageTypeNet.NETWORK_MESSAGE_TYPE messageType
        {
            get { return MessageTypeNet.NETWORK_MESSAGE_TYPE.WHAT_IS_NETWORK_NUMBER; }
        }

        /// <summary>
        /// The body is empty; Decode rejects a received one that carries any octets.
        /// </summary>
        public override void Encode(BuildBufferBase bbuf)
        {
        }

        public override string ToString()
        {
            return "What-Is-Network-Number";
        }
    }

    /// <summary>
    /// Network-Number-Is (6.4.20): the local network number, and whether it was configured (true) or learned (false)
    /// </summary>
    public class NetworkMessageNetworkNumberIs : MessageTypeNet
    {
        public ushort networkNumber;
        public bool configured;

        public NetworkMessageNetworkNumberIs(ushort networkNumber, bool configured)
        {
            this.networkNumber = networkNumber;
            this.configured = configured;
        }

        public override MessageTypeNet.NETWORK_MESSAGE_TYPE messageType
        {
            get { return MessageTypeNet.NETWORK_MESSAGE_TYPE.NETWORK_NUMBER_IS; }
        }

        public override void Encode(BuildBufferBase bbuf)
        {
            bbuf.AddUInt16(networkNumber);
            // The flag is written as 1 or 0; on reading, any nonzero octet is taken as configured.
            bbuf.AddByte(configured ? 1 : 0);
        }

        public override string ToString()
        {
            return "Network-Number-Is " + networkNumber + (configured ? " (configured)" : " (learned)");
        }
    }

    /// <summary>
    /// Any other network message (security, connection, proprietary), kept as its encoded contents
    /// </summary>
    public class NetworkMessageOther : MessageTypeNet
    {
        /// <summary>
        /// The type is stored here because the class serves every type that has no class of its
        /// own, and messageType must report it.
        /// </summary>
        MessageTypeNet.NETWORK_MESSAGE_TYPE type;
        public byte[] contents;

        public NetworkMessageOther(MessageTypeNet.NETWORK_MESSAGE_TYPE type, byte[] contents)
        {
            this.type = type;
            this.contents = contents;
        }

        public override MessageTypeNet.NETWORK_MESSAGE_TYPE messageType
        {
            get { return type; }
        }

        /// <summary>
        /// The contents are written unchanged; Decode filled them with every octet that was left.
        /// </summary>
        public override void Encode(BuildBufferBase bbuf)
        {
            bbuf.AddBytes(contents);
        }

        public override string ToString()
        {
            // The type is shown as two hex digits, so a value of 10 prints as Network message
            // 0x0A.
            return "Network message 0x" + ((int)type).ToString("X2");
        }
    }

    public abstract partial class MessageTypeNet
    {
        /// <summary>
        /// The message type (the diagnostics' name for messageType)
        /// </summary>
        public NETWORK_MESSAGE_TYPE function
        {
            // This is only another name for messageType, so it follows the subclass override.
            get { return messageType; }
        }
    }
}
