// What the Who-Is (range, bad message) and BVLL / foreign device diagnostics (BITS_0045x-0046x, BITS_00045, 00053, 00054,
// 01300, 02001) ask of the stack: Services (the owner they name UNCONFIRMED_SERVICE under), Who-Is requests encoded tag by tag
// (deliberately malformed ones among them), datagrams whose BVLL header is written octet by octet (bbuf, BVLC_TYPE), the BVLL
// replies as RespTypeBVLL / RespTypeBVLLresult, the global broadcast address ADR_BROADCAST_GLOBAL and the foreign device channel.
using System;
using System.Diagnostics;
using BaseLibrary;
using static BACnetLibrary.BACnetEnums;

namespace BACnetLibrary
{
    /// <summary>
    /// The owner the Who-Is diagnostics name the service enumeration under: Services.UNCONFIRMED_SERVICE is
    /// APDUUnconfirmedService.UNCONFIRMED_SERVICE (the same type)
    /// </summary>
    public abstract class Services : APDUUnconfirmedService
    {
    }

    /// <summary>
    /// The BVLC type octet (Annex J.2): 0x81 for BACnet/IP
    /// </summary>
    public enum BVLC_TYPE
    {
        BACNET_IP_TYPE = BVLCinfo.BVLL_TYPE_BACNET_IP,
    }

    /// <summary>
    /// BACNET_BVLC_RESULT (Annex J.2.1.1) under the BVLC_RESULT_ prefix the BVLL diagnostics use
    /// </summary>
    public enum BVLC_RESULT
    {
        BVLC_RESULT_READ_BROADCAST_DISTRIBUTION_TABLE_NAK = BACNET_BVLC_RESULT.READ_BROADCAST_DISTRIBUTION_TABLE_NAK,
    }

    /// <summary>
    /// A BVLL-only reply (no NPDU): BVLC-Result, Read-BDT-Ack, Read-FDT-Ack
    /// </summary>
    public abstract class RespTypeBVLL : RespType
    {
        protected RespTypeBVLL(BACnetInPacket pkt) : base(pkt)
        {
        }
    }

    /// <summary>
    /// A BVLC-Result (ACK or NAK), with its result code
    /// </summary>
    public abstract class RespTypeBVLLresult : RespTypeBVLL
    {
        protected RespTypeBVLLresult(BACnetInPacket pkt) : base(pkt)
        {
        }

        public BVLC_RESULT result
        {
            get { return (BVLC_RESULT)(bacnetInPacket.bvlcInfo as BVLCinfoResult).resultCode; }
        }
    }

    /// <summary>
    /// The global broadcast address (DNET 65535, DLEN 0)
    /// </summary>
    public class ADR_BROADCAST_GLOBAL : ADR
    {
        public ADR_BROADCAST_GLOBAL() : base(GlobalBroadcastNetwork, new BACnetMACAddressBroadcast())
        {
        }
    }

    /// <summary>
    /// A B/IP channel of ours that is a foreign device client of a BBMD
    /// </summary>
    public class CommChannelBACnetFDClient : CommChannelBACnetIP
    {
        public CommChannelBACnetFDClient(BACnetManager bacnetManager, string name, string interfaceName, int port, System.Net.IPAddress broadcastAddress, int broadcastPort, ushort networkNumber)
            : base(bacnetManager, name, interfaceName, port, broadcastAddress, broadcastPort, networkNumber)
        {
        }
    }

    /// <summary>
    /// Requests encoded tag by tag for unconfirmed services (Who-Is with limits of the diagnostic's choosing, malformed ones too),
    /// and datagrams whose BVLL header is written octet by octet into bbuf
    /// </summary>
    public partial class BACnetOutPacket
    {
        BuildBufferBase _bbuf;

        /// <summary>
        /// The datagram written by hand: a diagnostic writes the BVLL header (type, function, room for the length; then
        /// bvlcInfo.bvlcLengthPosition and bvlcInfo.started), FinalizeEncoding appends the NPDU and fills in the length, SendPacket sends it
        /// </summary>
        public BuildBufferBase bbuf
        {
            get
            {
                if (_bbuf == null) _bbuf = new BuildBufferBase();
                return _bbuf;
            }
        }

        /// <summary>
        /// Starts an unconfirmed request of this service encoded tag by tag (EncodeContextTag..., FinalizeEncoding)
        /// </summary>
        public void EncodeAPDUheader(APDUUnconfirmedService.UNCONFIRMED_SERVICE service)
        {
            SetApplicationMessageFunction(service);
            EncodeAPDUheader();
        }

        /// <summary>
        /// A context tagged Unsigned (e.g. a Who-Is limit); a negative value goes out as its 32-bit two's complement
        /// </summary>
        public void EncodeContextTag(int tagNumber, int value)
        {
            if (manualServiceRequest == null) EncodeAPDUheader();
            BACnetDatatype.EncodeContextUnsigned(manualServiceRequest, tagNumber, (uint)value);
        }

        /// <summary>
        /// An unconfirmed request encoded tag by tag becomes the packet's message, with exactly the octets written
        /// </summary>
        void FinalizeUnconfirmedEncoding()
        {
            APDUUnconfirmedService u = bacnetMessage as APDUUnconfirmedService;
            if (u == null || manualServiceRequest == null) return;
            bacnetMessage = new APDUUnconfirmedServiceRequestOther(u.serviceChoice, manualServiceRequest.ToArray());
        }

        /// <summary>
        /// After a BVLL header written by hand into bbuf: appends the NPDU (NPCI and message) and fills in the BVLL length
        /// </summary>
        void FinalizeRawEncoding()
        {
            FinalizeUnconfirmedEncoding();
            byte[] npdu = null;
            if (bacnetMessage != null)
            {
                PrepareNPCI();
                BuildBufferBase nbuf = new BuildBufferBase();
                npci.Encode(nbuf);
                bacnetMessage.Encode(nbuf);
                npdu = nbuf.ToArray();
            }
            if (npdu != null) bbuf.AddBytes(npdu);
            bbuf.InsertUInt16(bvlcInfo.bvlcLengthPosition, (uint)bbuf.ptr);
        }

        /// <summary>
        /// Sends the packet (as EncodeAndSendPacket; the stopwatch, if any, restarts as it goes out). A datagram written by hand
        /// into bbuf goes out as it is: broadcast for a BACnetRouteBroadcastGlobal, else to the route's next hop.
        /// </summary>
        public byte SendPacket(Stopwatch latencyStopwatch)
        {
            if (bvlcInfo == null || !bvlcInfo.started)
            {
                return EncodeAndSendPacket(false, latencyStopwatch);
            }
            BACnetManager mgr = route?.commChannel?.bacnetManager;
            if (mgr == null)
            {
                throw new ProgrammingException("m3110 - The out packet has no route to a comm channel");
            }
            latencyStopwatch?.Restart();
            if (route is BACnetRouteBroadcastGlobal)
            {
                route.commChannel.Broadcast(bbuf);
            }
            else
            {
                mgr.Send(route, bbuf);
            }
            return 0;
        }
    }

    public partial class PacketQueue
    {
        /// <summary>
        /// The next request from anyone (as WaitForRequest(timeout, timeoutTolerated)); on timeout a ReqTypeTimeout, or
        /// TimeoutException if not tolerated
        /// </summary>
        public ReqType WaitForRequest(uint timeout, bool timeoutTolerated, bool badDecodeTolerated, bool errorsTolerated)
        {
            return WaitForRequest(timeout, timeoutTolerated, badDecodeTolerated, errorsTolerated, null, null);
        }

        /// <summary>
        /// The next request of the kind expected (an unconfirmed or confirmed service, or a network layer message) from
        /// filterNode (null: anyone); other requests stay queued. On timeout a ReqTypeTimeout (or TimeoutException if not tolerated).
        /// </summary>
        public ReqType WaitForRequest(uint timeout, bool timeoutTolerated, bool badDecodeTolerated, bool errorsTolerated, BACnetNode filterNode,
            APDUUnconfirmedService.UNCONFIRMED_SERVICE? expectedUnconfirmedService, APDUConfirmedService.CONFIRMED_SERVICE? expectedConfirmedService,
            MessageTypeNet.NETWORK_MESSAGE_TYPE? expectedNetworkMessageType)
        {
            if (expectedNetworkMessageType == null)
            {
                return WaitForRequest(timeout, timeoutTolerated, badDecodeTolerated, errorsTolerated, filterNode, expectedUnconfirmedService, expectedConfirmedService);
            }
            ExchangeType x = Take(timeout, e => e is ReqType && FromNode(e, filterNode) && IsNetworkMessage(e, expectedNetworkMessageType));
            if (x != null) return (ReqType)x;
            if (!timeoutTolerated) throw new TimeoutException(name + ": no request within " + timeout + " ms");
            return new ReqTypeTimeout();
        }
    }

    public partial class BACnetDevice
    {
        /// <summary>
        /// The Object_Identifier of the device's Device object
        /// </summary>
        public BACnetPropertyObjectIdentifier propObjectID
        {
            get { return bacnetDeviceObject?.propObjectID; }
        }

        /// <summary>
        /// The device a Device object belongs to
        /// </summary>
        public static explicit operator BACnetDevice(BO_DeviceObject deviceObject)
        {
            if (deviceObject == null) return null;
            if (deviceObject.parentDevice == null)
            {
                throw new ProgrammingException("m3111 - Device object " + deviceObject + " is not attached to its device");
            }
            return deviceObject.parentDevice;
        }
    }
}
