// Network layer messages built field by field, as the router diagnostics (RouterDiagnosticsUnderConstruction.cs,
// BACnetBlind/Diagnostic_SAck_NetworkLayer.cs, BC_10_2_1, BC_10_2_4_8, BITS_00309, BTL IG 2.15-A) build them (clause 6.4):
// new BACnetOutPacket(node or manager, [route,] NETWORK_MESSAGE_TYPE), networkMessage.AddNetworkNumber, SetSourceAddress (SNET/SADR,
// as a router forwarding from a remote network), SetVendorID, SetNetworkLayerMessageFunction; then EncodeAndSendPacket().
// Also the waits and short names those diagnostics call.
using System;
using System.Collections.Generic;
using BaseLibrary;
using static BACnetLibrary.BACnetEnums;

namespace BACnetLibrary
{
    public partial class BACnetOutPacket
    {
        /// <summary>
        /// A network layer message of this type to node (through its router, if it is remote): Original-Unicast-NPDU.
        /// performanceIndex goes into an I-Could-Be-Router-To-Network; the networks follow with networkMessage.AddNetworkNumber.
        /// </summary>
        public BACnetOutPacket(BACnetNode node, MessageTypeNet.NETWORK_MESSAGE_TYPE messageType, byte performanceIndex = 0) : this(node)
        {
            SetNetworkLayerMessageFunction(messageType);
            NetworkMessageICouldBeRouterToNetwork icb = bacnetMessage as NetworkMessageICouldBeRouterToNetwork;
            if (icb != null)
            {
                icb.performanceIndex = performanceIndex;
            }
        }

        /// <summary>
        /// A network layer message of this type about node (the router under test), sent along route (e.g. a BACnetRouteBroadcastLocal:
        /// Original-Broadcast-NPDU); node's route if route is null. destinationNetworkNumber, if given, is the first DNET the message lists.
        /// </summary>
        public BACnetOutPacket(BACnetNode node, BACnetRoute route, MessageTypeNet.NETWORK_MESSAGE_TYPE messageType, ushort? destinationNetworkNumber = null)
            : this(route ?? node?.bacnetRoute)
        {
            SetNetworkLayerMessageFunction(messageType);
            if (destinationNetworkNumber != null)
            {
                networkMessage.AddNetworkNumber(destinationNetworkNumber.Value);
            }
        }

        /// <summary>
        /// A network layer message of this type along route, from the manager's channel (the route's channel names the manager)
        /// </summary>
        public BACnetOutPacket(BACnetManager bacnetManager, BACnetRoute route, MessageTypeNet.NETWORK_MESSAGE_TYPE messageType) : this(route)
        {
            SetNetworkLayerMessageFunction(messageType);
        }

        /// <summary>
        /// An unconfirmed request of this service along route (e.g. a Who-Is to a BACnetRouteBroadcastRemote), from the manager's channel
        /// </summary>
        public BACnetOutPacket(BACnetManager bacnetManager, BACnetRoute route, APDUUnconfirmedService.UNCONFIRMED_SERVICE service) : this(route)
        {
            SetApplicationMessageFunction(service);
        }

        /// <summary>
        /// Makes the packet a network layer message of this type, with no networks yet (a reserved or proprietary type: no contents)
        /// </summary>
        public void SetNetworkLayerMessageFunction(MessageTypeNet.NETWORK_MESSAGE_TYPE messageType)
        {
            confirmedService = null;
            bacnetMessage = MessageTypeNet.Factory(messageType);
        }

        /// <summary>
        /// The NPCI Vendor ID; it goes on the wire only with a proprietary message type (0x80..0xFF, 6.2.2)
        /// </summary>
        public void SetVendorID(VendorID vendorID)
        {
            npci.vendorID = (ushort)vendorID;
        }

        /// <summary>
        /// The NPCI SNET/SLEN/SADR: the packet says it comes from this address on a remote network (as a router forwards it)
        /// </summary>
        public void SetSourceAddress(BACnetAddress sourceAddress)
        {
            npci.sourceAdr = sourceAddress;
        }
    }

    public abstract partial class MessageTypeNet
    {
        /// <summary>
        /// A message of this type with no networks or table entries yet; a type without a class here (reserved, proprietary) has no contents
        /// </summary>
        public static MessageTypeNet Factory(NETWORK_MESSAGE_TYPE messageType)
        {
            switch (messageType)
            {
                case NETWORK_MESSAGE_TYPE.WHO_IS_ROUTER_TO_NETWORK:
                    return new NetworkMessageWhoIsRouterToNetwork(null);
                case NETWORK_MESSAGE_TYPE.I_AM_ROUTER_TO_NETWORK:
                    return new NetworkMessageIAmRouterToNetwork(null);
                case NETWORK_MESSAGE_TYPE.I_COULD_BE_ROUTER_TO_NETWORK:
                    return new NetworkMessageICouldBeRouterToNetwork(0, 0);
                case NETWORK_MESSAGE_TYPE.ROUTER_BUSY_TO_NETWORK:
                    return new NetworkMessageRouterBusyToNetwork(null);
                case NETWORK_MESSAGE_TYPE.ROUTER_AVAILABLE_TO_NETWORK:
                    return new NetworkMessageRouterAvailableToNetwork(null);
                case NETWORK_MESSAGE_TYPE.INITIALIZE_ROUTING_TABLE:
                    return new NetworkMessageInitializeRoutingTable();
                case NETWORK_MESSAGE_TYPE.INITIALIZE_ROUTING_TABLE_ACK:
                    return new NetworkMessageInitRtTableAck(null);
                case NETWORK_MESSAGE_TYPE.WHAT_IS_NETWORK_NUMBER:
                    return new NetworkMessageWhatIsNetworkNumber();
                default:
                    return new NetworkMessageOther(messageType, new byte[0]);
            }
        }

        /// <summary>
        /// Puts a network number into the message: the DNET of a Who-Is-Router-To-Network or I-Could-Be-Router-To-Network, one more
        /// DNET in the list of an I-Am-Router-To-Network, Router-Busy-To-Network or Router-Available-To-Network
        /// </summary>
        public void AddNetworkNumber(ushort networkNumber)
        {
            switch (this)
            {
                case NetworkMessageWhoIsRouterToNetwork whoIs:
                    whoIs.network = networkNumber;
                    break;
                case NetworkMessageICouldBeRouterToNetwork iCouldBe:
                    iCouldBe.network = networkNumber;
                    break;
                case NetworkMessageIAmRouterToNetwork iAm:
                    iAm.networks.Add(networkNumber);
                    break;
                case NetworkMessageRouterBusyToNetwork busy:
                    busy.networks.Add(networkNumber);
                    break;
                case NetworkMessageRouterAvailableToNetwork available:
                    available.networks.Add(networkNumber);
                    break;
                default:
                    throw new ProgrammingException("m3105 - " + messageType + " carries no network number", null);
            }
        }
    }

    /// <summary>
    /// Initialize-Routing-Table-Ack under the short name the router diagnostics cast a received one to (the decoder makes these)
    /// </summary>
    public class NetworkMessageInitRtTableAck : NetworkMessageInitializeRoutingTableAck
    {
        public NetworkMessageInitRtTableAck(List<RoutingTableEntry> routingTable) : base(routingTable)
        {
        }

        /// <summary>
        /// routingTable, as the router diagnostics spell it
        /// </summary>
        public List<RoutingTableEntry> routerTableList
        {
            get { return routingTable; }
        }
    }

    /// <summary>
    /// A MAC address of any length (1..7 octets, e.g. a LonTalk or VMAC station), taken from part of an array
    /// </summary>
    public class BACnetMACAddressByteArray : BACnetMACaddressGeneric
    {
        public BACnetMACAddressByteArray(byte[] octets, int offset, int length) : base(Slice(octets, offset, length))
        {
        }

        static byte[] Slice(byte[] octets, int offset, int length)
        {
            byte[] mac = new byte[length];
            Array.Copy(octets, offset, mac, 0, length);
            return mac;
        }
    }

    public partial class BACnetNode
    {
        /// <summary>
        /// Initialize-Routing-Table query, one try with the default timeout; the table lands in routingFeatures
        /// </summary>
        public RespType ReadRoutingTable(bool timeoutsTolerated)
        {
            return ReadRoutingTable(timeoutsTolerated, true);
        }

        /// <summary>
        /// Initialize-Routing-Table carrying one entry. Returns the ack, the reject, or a RespTypeTimeout (never thrown).
        /// </summary>
        public RespType WriteRoutingTableEntry(RoutingTableEntry entry, bool timeoutsTolerated)
        {
            return WriteRoutingTableEntry(entry);
        }
    }

    public partial class PacketQueue
    {
        /// <summary>
        /// A diagnostic's queue for one node's traffic that was sent to destinationMACaddress: a broadcast MAC takes only what
        /// came as a broadcast (Original-Broadcast-NPDU or Forwarded-NPDU), any other MAC only what came directed to us
        /// </summary>
        public PacketQueue(BACnetManager bacnetManager, string name, object unused, BACnetNode filterNode, BACnetMACaddress destinationMACaddress)
            : this(bacnetManager, name, unused, filterNode, null, false)
        {
            filterDestinationMACaddress = destinationMACaddress;
        }

        /// <summary>
        /// Only exchanges sent to this MAC address (see the constructor that sets it; null: any)
        /// </summary>
        public BACnetMACaddress filterDestinationMACaddress;

        static bool CameAsBroadcast(ExchangeType exch)
        {
            BVLCinfo bvlc = exch.bacnetInPacket?.bvlcInfo;
            return bvlc is BVLCinfoOriginalBroadcastNPDU || bvlc is BVLCinfoForwardedNPDU;
        }

        /// <summary>
        /// The next unconfirmed request of this service (from filterNode, if given). On timeout: an ExchangeTypeTimeout when
        /// timeoutTolerated, else TimeoutException.
        /// </summary>
        public ExchangeType WaitForExchange(uint timeout, bool timeoutTolerated, bool badDecodeTolerated, bool errorsTolerated,
            APDUUnconfirmedService.UNCONFIRMED_SERVICE service, BACnetNode filterNode)
        {
            ExchangeType x = Take(timeout, e => FromNode(e, filterNode) && e.bacnetInPacket?.messageAPDU?.unconfirmedServiceChoice == service);
            if (x != null) return x;
            if (!timeoutTolerated) throw new TimeoutException(name + ": no " + service + " within " + timeout + " ms");
            return new ExchangeTypeTimeout(filterNode?.bacnetRoute, name + ": no " + service + " within " + timeout + " ms");
        }
    }
}
