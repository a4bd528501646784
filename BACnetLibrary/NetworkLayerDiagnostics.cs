// What the network layer / router (10.x) and BVLL / BBMD (14.x) diagnostics call, under the names they spell:
// BVLC_FUNCTION (BVLC_-prefixed BACNET_BVLC_FUNCTION), NPCI.MESSAGE_PRIORITY (MESSAGE_PRIORITY_-prefixed BACNET_MESSAGE_PRIORITY),
// remote broadcast routes, BVLCoutPacket (a BVLL-only request), RespTypeBVLLnak, the network layer sends
// (I-Am-Router, Who-Is-Router, What-Is-Network-Number, I-Am) and the short forms of waits and packet constructors they use.
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibrary;
using static BACnetLibrary.BACnetEnums;

namespace BACnetLibrary
{
    /// <summary>
    /// BACNET_BVLC_FUNCTION (Annex J.2) with the BVLC_ prefix the BVLL diagnostics use
    /// </summary>
    public enum BVLC_FUNCTION
    {
        BVLC_RESULT = 0x00,
        BVLC_WRITE_BROADCAST_DISTRIBUTION_TABLE = 0x01,
        BVLC_READ_BROADCAST_DISTRIBUTION_TABLE = 0x02,
        BVLC_READ_BROADCAST_DISTRIBUTION_TABLE_ACK = 0x03,
        BVLC_FORWARDED_NPDU = 0x04,
        BVLC_REGISTER_FOREIGN_DEVICE = 0x05,
        BVLC_READ_FOREIGN_DEVICE_TABLE = 0x06,
        BVLC_READ_FOREIGN_DEVICE_TABLE_ACK = 0x07,
        BVLC_DELETE_FOREIGN_DEVICE_TABLE_ENTRY = 0x08,
        BVLC_DISTRIBUTE_BROADCAST_TO_NETWORK = 0x09,
        BVLC_ORIGINAL_UNICAST_NPDU = 0x0A,
        BVLC_ORIGINAL_BROADCAST_NPDU = 0x0B,
        BVLC_SECURE_BVLL = 0x0C,
    }

    public partial class NPCI
    {
        /// <summary>
        /// BACNET_MESSAGE_PRIORITY (6.2.2) with the MESSAGE_PRIORITY_ prefix the router diagnostics use
        /// </summary>
        public enum MESSAGE_PRIORITY
        {
            MESSAGE_PRIORITY_NORMAL = 0,
            MESSAGE_PRIORITY_URGENT = 1,
            MESSAGE_PRIORITY_CRITICAL_EQUIPMENT = 2,
            MESSAGE_PRIORITY_LIFE_SAFETY = 3,
        }
    }

    public partial class NPCI
    {
        /// <summary>
        /// hopCount as the router diagnostics spell it
        /// </summary>
        public byte? hopcount
        {
            get { return hopCount; }
            set { hopCount = value; }
        }
    }

    /// <summary>
    /// A broadcast on a remote network (DNET = networkNumber, DLEN 0), sent through the router that route reaches
    /// </summary>
    public class BACnetRouteBroadcastRemote : BACnetRoute
    {
        public BACnetRouteBroadcastRemote(BACnetRoute routerRoute, ushort networkNumber)
        {
            _commChannel = routerRoute?.commChannel;
            _localMACaddress = routerRoute?.localMACaddress;
            _bacnetAddress = new BACnetAddress(networkNumber, new BACnetMACAddressBroadcast());
        }

        /// <summary>
        /// Through no particular router: the packet goes out as a local broadcast carrying DNET
        /// </summary>
        public BACnetRouteBroadcastRemote(CommChannelBACnet commChannel, ushort networkNumber)
        {
            _commChannel = commChannel;
            _bacnetAddress = new BACnetAddress(networkNumber, new BACnetMACAddressBroadcast());
        }

        public override bool isOnLocalBACnetNetwork
        {
            get { return false; }
        }
    }

    /// <summary>
    /// A BVLL-only request (Read-BDT, Read-FDT) to a node: no NPDU
    /// </summary>
    public class BVLCoutPacket : BACnetOutPacket
    {
        public BVLCoutPacket(BACnetNode node, BVLC_FUNCTION function) : base(BVLCinfoFor(function))
        {
            route = node?.bacnetRoute;
        }

        static BVLCinfo BVLCinfoFor(BVLC_FUNCTION function)
        {
            switch (function)
            {
                case BVLC_FUNCTION.BVLC_READ_BROADCAST_DISTRIBUTION_TABLE:
                    return new BVLCinfoReadBDT();
                case BVLC_FUNCTION.BVLC_READ_FOREIGN_DEVICE_TABLE:
                    return new BVLCinfoReadFDT();
                default:
                    throw new ProgrammingException("m3101 - BVLCoutPacket builds only the BVLL-only reads, not " + function, null);
            }
        }

        /// <summary>
        /// Sends the BVLL message to the node (returns 0: there is no invoke id)
        /// </summary>
        public new byte EncodeAndSendPacket()
        {
            BACnetManager mgr = route?.commChannel?.bacnetManager;
            if (mgr == null)
            {
                throw new ProgrammingException("m3102 - The BVLL packet has no route to a comm channel", null);
            }
            mgr.Send(route, Encode());
            return 0;
        }
    }

    /// <summary>
    /// A BVLC-Result NAK answering a BVLL request (Read-BDT NAK, Read-FDT NAK)
    /// </summary>
    public class RespTypeBVLLnak : ExchTypeBVLLresult
    {
        public RespTypeBVLLnak(BACnetInPacket pkt) : base(pkt)
        {
        }
    }

    /// <summary>
    /// Router-Available-To-Network as an answer (WaitForResponse with ROUTER_AVAILABLE_TO_NETWORK)
    /// </summary>
    public class RespTypeNetworkMessageRouterAvailableToNetwork : RespTypeNetworkMessage
    {
        public RespTypeNetworkMessageRouterAvailableToNetwork(BACnetInPacket pkt) : base(pkt)
        {
        }
    }

    /// <summary>
    /// An error as a request queue reports it (never produced by the stack: requests that fail to decode are dropped)
    /// </summary>
    public class ReqTypeError : ReqType
    {
        public ReqTypeError(BACnetInPacket pkt) : base(pkt)
        {
        }
    }

    public partial class BACnetOutPacket
    {
        /// <summary>
        /// route as the router diagnostics spell it
        /// </summary>
        public BACnetRoute bacnetRoute
        {
            get { return route; }
            set { route = value; }
        }

        /// <summary>
        /// A confirmed request along route, for objectID / propertyID (index -1: the whole value)
        /// </summary>
        public BACnetOutPacket(BACnetRoute route, APDUConfirmedService.CONFIRMED_SERVICE service, BACnetDatatypeObjectIdentifier objectID, PROPERTY_ID propertyID, int index)
            : this(route)
        {
            SetApplicationMessageFunction(service);
            SetObjectID(objectID);
            SetPropertyID(propertyID);
            SetIndex(index);
        }

        /// <summary>
        /// An unconfirmed request to node
        /// </summary>
        public BACnetOutPacket(BACnetNode node, APDUUnconfirmedService.UNCONFIRMED_SERVICE service) : this(node)
        {
            SetApplicationMessageFunction(service);
        }

        /// <summary>
        /// The NPCI priority of the packet
        /// </summary>
        public void SetMessagePriority(NPCI.MESSAGE_PRIORITY priority)
        {
            npci.priority = (BACNET_MESSAGE_PRIORITY)priority;
        }
    }

    public partial class BACnetNode
    {
        /// <summary>
        /// Initialize-Routing-Table query, one try with the default timeout
        /// </summary>
        public RespType ReadRoutingTable(bool timeoutsTolerated, bool errorsTolerated)
        {
            return ReadRoutingTable(timeoutsTolerated, errorsTolerated, 1, defaultTimeoutMs, null);
        }

        /// <summary>
        /// Initialize-Routing-Table carrying entries to the node (a router changes its table and answers with an
        /// Initialize-Routing-Table-Ack, or rejects it). Returns the ack, the reject, or a RespTypeTimeout.
        /// </summary>
        public RespType WriteRoutingTable(List<RoutingTableEntry> entries)
        {
            BACnetManager mgr = bacnetManager;
            if (mgr == null) return new RespTypeTimeout(_bacnetRoute, "no route");
            ExchangeType res = mgr.SendAndWait(_bacnetRoute, false,
                id => OutgoingMessages.Build(new NetworkMessageInitializeRoutingTable(entries ?? new List<RoutingTableEntry>()), _bacnetRoute.destinationAddressForNPCI, false),
                e => FromThisNode(e) && (e is RespTypeNetworkMessageInitRoutingTableAck || e is RespTypeNetworkMessageRejectMessageToNetwork),
                defaultTimeoutMs, 0, null);
            return AsResp(res);
        }

        /// <summary>
        /// Initialize-Routing-Table carrying one entry
        /// </summary>
        public RespType WriteRoutingTableEntry(RoutingTableEntry entry)
        {
            return WriteRoutingTable(new List<RoutingTableEntry> { entry });
        }

        /// <summary>
        /// What-Is-Network-Number to the node
        /// </summary>
        public void SendWhatIsNetworkNumber()
        {
            BACnetManager mgr = bacnetRoute?.commChannel?.bacnetManager;
            if (mgr == null) return;
            mgr.Send(bacnetRoute, OutgoingMessages.Build(new NetworkMessageWhatIsNetworkNumber(), bacnetRoute.destinationAddressForNPCI, false));
        }
    }

    /// <summary>
    /// The network layer sends and short waits the router and BVLL diagnostics call
    /// </summary>
    public static class NetworkLayerForDiagnostics
    {
        /// <summary>
        /// I-Am-Router-To-Network for networks, to route (a broadcast route broadcasts it)
        /// </summary>
        public static void SendIAmRouter(this BACnetManager mgr, BACnetRoute route, List<ushort> networks)
        {
            SendNetworkMessage(mgr, route, new NetworkMessageIAmRouterToNetwork(networks ?? new List<ushort>()));
        }

        /// <summary>
        /// Who-Is-Router-To-Network for network, to route
        /// </summary>
        public static void SendWhoIsRouter(this BACnetManager mgr, BACnetRoute route, ushort network)
        {
            SendNetworkMessage(mgr, route, new NetworkMessageWhoIsRouterToNetwork(network));
        }

        /// <summary>
        /// I-Am for instance (vendor 0, 1476-octet APDUs, no segmentation), to route
        /// </summary>
        public static void SendIAm(this BACnetManager mgr, BACnetRoute route, uint instance)
        {
            if (route == null) return;
            BuildBufferBase bbuf = OutgoingMessages.IAm(new BACnetDatatypeObjectIdentifier(OBJECT_TYPE.OBJECT_DEVICE, instance), 1476,
                BACnetPropertySegmentation.SEGMENTATION.NO_SEGMENTATION, (VendorID)0, route.destinationAddressForNPCI, route is BACnetRouteBroadcastRemote);
            mgr.Send(route, bbuf);
        }

        /// <summary>
        /// Who-Is for all devices, global broadcast
        /// </summary>
        public static void SendWhoIsGlobalBroadcast(this BACnetManager mgr)
        {
            mgr.SendWhoIsGlobalBroadcast(null);
        }

        /// <summary>
        /// I-Am-Router-To-Network for networks, broadcast on the local network of every channel (as a router announces itself, 6.6.3.3)
        /// </summary>
        public static void SendIAmRouter(this BACnetManager mgr, List<ushort> networks)
        {
            mgr.BroadcastOnAllChannels(cc => OutgoingMessages.Build(new NetworkMessageIAmRouterToNetwork(new List<ushort>(networks ?? new List<ushort>())), null, true));
        }

        /// <summary>
        /// What-Is-Network-Number, broadcast on the local network of every channel (it is never routed, 6.4.19)
        /// </summary>
        public static void SendWhatIsNetworkNumber(this BACnetManager mgr)
        {
            mgr.SendWhatIsNetworkNumberLocalBroadcast();
        }

        /// <summary>
        /// Who-Is for the device instances low..high, along route (a node, or a remote network's broadcast through its router)
        /// </summary>
        public static void SendWhoIs(this BACnetManager mgr, BACnetRoute route, uint low, uint high)
        {
            if (route == null) return;
            mgr.Send(route, OutgoingMessages.WhoIs(route.destinationAddressForNPCI, 255, low, high, false));
        }

        /// <summary>
        /// Whether the node at route is on one of our local networks, so that a router's local broadcasts reach us
        /// </summary>
        public static bool IsNearSideRouter(this BACnetRoute route)
        {
            return route != null && route.isOnLocalBACnetNetwork;
        }

        static void SendNetworkMessage(BACnetManager mgr, BACnetRoute route, MessageTypeNet message)
        {
            if (route == null) return;
            bool broadcast = route is BACnetRouteBroadcastGlobal || route is BACnetRouteBroadcastLocal || route is BACnetRouteBroadcastRemote;
            BuildBufferBase bbuf = OutgoingMessages.Build(message, route.destinationAddressForNPCI, broadcast);
            if (broadcast && route.localMACaddress == null)
            {
                route.commChannel?.Broadcast(bbuf);
            }
            else
            {
                mgr.Send(route, bbuf);
            }
        }

        /// <summary>
        /// The network number of the channel's network: configured, else learned, else 0
        /// </summary>
        public static ushort EstablishLocalNetworkNumber2(this CommChannelBACnet commChannel)
        {
            if (commChannel == null) return 0;
            return commChannel.PredefinedLocalNetworkNumber != 0 ? commChannel.PredefinedLocalNetworkNumber : commChannel.learnedNetworkNumber;
        }

        /// <summary>
        /// The next response; errors returned, not thrown
        /// </summary>
        public static RespType WaitForResponse(this PacketQueue queue, uint timeout, bool timeoutTolerated, bool badDecodeTolerated)
        {
            return queue.WaitForResponse(timeout, timeoutTolerated, badDecodeTolerated, true, null);
        }

        /// <summary>
        /// The next response, of any invoke id
        /// </summary>
        public static RespType WaitForResponse(this PacketQueue queue, uint timeout, bool timeoutTolerated, bool badDecodeTolerated, bool bacnetErrorsOK)
        {
            return queue.WaitForResponse(timeout, timeoutTolerated, badDecodeTolerated, bacnetErrorsOK, null);
        }

        /// <summary>
        /// The next request, 5 s
        /// </summary>
        public static ReqType WaitForRequest(this PacketQueue queue)
        {
            return queue.WaitForRequest(5000);
        }
    }
    public partial class ExchTypeNetworkMessageIAmRouter
    {
        /// <summary>
        /// The networks the I-Am-Router-To-Network lists (networks, as the router diagnostics spell it)
        /// </summary>
        public List<ushort> networkNumberList
        {
            get { return networks; }
        }
    }

    public partial class NetworkMessageRejectMessageToNetwork
    {
        /// <summary>
        /// NETWORK_REJECT_REASON (6.4.4) as the router diagnostics spell it
        /// </summary>
        public enum REJECT_REASON
        {
            OTHER = 0,
            NOT_DIRECTLY_CONNECTED = 1,
            ROUTER_BUSY = 2,
            UNKNOWN_NETWORK_MESSAGE = 3,
            UNKNOWN_NETWORK_LAYER_MESSAGE_TYPE = UNKNOWN_NETWORK_MESSAGE,
            MESSAGE_TOO_LONG = 4,
            SECURITY_ERROR = 5,
            ADDRESSING_ERROR = 6,
        }
    }

    public partial class RespTypeNetworkMessageRejectMessageToNetwork
    {
        /// <summary>
        /// The reason of the Reject-Message-To-Network
        /// </summary>
        public NetworkMessageRejectMessageToNetwork.REJECT_REASON rejectReason
        {
            get { return (NetworkMessageRejectMessageToNetwork.REJECT_REASON)((bacnetInPacket.bacnetMessage as NetworkMessageRejectMessageToNetwork)?.reason ?? 0); }
        }
    }

    public partial class ADR
    {
        /// <summary>
        /// An address on networkNumber with a one-octet MAC (as an MS/TP station behind a router)
        /// </summary>
        public ADR(int networkNumber, int mac) : base(networkNumber, new BACnetMACAddressMSTP((byte)mac))
        {
        }
    }

    public partial class PacketQueue
    {
        /// <summary>
        /// A queue for everything that comes in
        /// </summary>
        public PacketQueue(BACnetManager bacnetManager, string name)
            : this(bacnetManager, name, (BACnetRoute)null, (Type[])null, null, false)
        {
        }
    }

    public partial class APDUUnconfirmedServiceRequestWhoIs
    {
        /// <summary>
        /// A Who-Is for all devices, for pkt (the packet it will go out in)
        /// </summary>
        public APDUUnconfirmedServiceRequestWhoIs(BACnetOutPacket pkt) : this()
        {
        }

        /// <summary>
        /// A Who-Is for one device instance
        /// </summary>
        public APDUUnconfirmedServiceRequestWhoIs(int instance) : this((uint)instance, (uint)instance)
        {
        }
    }

    public partial class RoutingTableEntry
    {
        /// <summary>
        /// An entry without port info
        /// </summary>
        public RoutingTableEntry(ushort networkNumber, byte portID) : this(networkNumber, portID, new byte[0])
        {
        }
    }
}
