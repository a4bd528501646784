/*
 * Turns each incoming packet into an ExchangeType subclass that says what role it plays: a request
 * to somebody, a response to us, or a network layer or BVLL message. Factory first looks at the
 * BVLC header, then at the network layer message, then at the APDU, and stops at the first type
 * test that matches. The subclasses mostly add typed accessors that cast the stored packet's
 * message or BVLC info. The RespType check helpers return false with an explanatory message in the
 * base class, and only the matching error or reject subclasses override them to compare the actual
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static BACnetLibrary.MessageTypeApp;

namespace BACnetLibrary
{
    /// <summary>
    /// An incoming packet as the program sees it: what kind of exchange it is (a request to somebody, a response to a request,
    /// a network layer or BVLL message), from which route, and its contents. ExchangeType.Factory picks the subclass.
    /// Requests and responses we make that got no answer are RespTypeTimeout.
    /// </summary>
    public class ExchangeType
    {
        /// <summary>
        /// Null for the timeout classes, which are built with at most a route and a reason.
        /// </summary>
        public BACnetInPacket bacnetInPacket;
        /// <summary>
        /// Read only when there is no packet, so it matters only for timeouts.
        /// </summary>
        BACnetRoute _route;

        public ExchangeType()
        {
        }

        public ExchangeType(BACnetInPacket pkt)
        {
            bacnetInPacket = pkt;
        }

        /// <summary>
        /// The route back to the sender
        /// </summary>
        public BACnetRoute bacnetRoute
        {
            // The packet's route wins whenever a packet is present, so setting bacnetRoute on a
            // packet-backed exchange has no visible effect.
            get { return bacnetInPacket?.route ?? _route; }
            set { _route = value; }
        }

        /// <summary>
        /// The APDU or network message of the packet (null for a BVLL-only message)
        /// </summary>
        public MessageType GetBACnetAPDU()
        {
            // Null both for timeouts (no packet) and for BVLL-only packets.
            return bacnetInPacket?.bacnetMessage;
        }

        /// <summary>
        /// The property the exchange carries: the value of a ReadProperty-ACK, the device identifier of an I-Am; else null
        /// </summary>
        public virtual BACnetProperty GetBACnetProperty()
        {
            return null;
        }

        /// <summary>
        /// The networks a network layer message lists (I-Am-Router, Router-Busy, Router-Available, I-Could-Be-Router,
        /// Initialize-Routing-Table-Ack); empty for everything else
        /// </summary>
        public List<ushort> networks
        {
            get
            {
                // Every list but one is the message's own list, not a copy, so adding to it
                // changes the message. ICouldBeRouter builds a new one-element list, and the
                // routing table ACK builds a new list of its entries' network numbers.
                MessageType m = bacnetInPacket?.bacnetMessage;
                if (m is NetworkMessageIAmRouterToNetwork iamr) return iamr.networks;
                if (m is NetworkMessageRouterBusyToNetwork rb) return rb.networks;
                if (m is NetworkMessageRouterAvailableToNetwork ra) return ra.networks;
                if (m is NetworkMessageICouldBeRouterToNetwork icb) return new List<ushort> { icb.network };
                // An ACK with a null routing table falls through to the empty list rather than
                // throwing.
                if (m is NetworkMessageInitializeRoutingTableAck ack && ack.routingTable != null) return ack.routingTable.Select(p => p.networkNumber).ToList();
                return new List<ushort>();
            }
        }

        /// <summary>
        /// The exchange subclass for an incoming packet
        /// </summary>
        public static ExchangeType Factory(BACnetInPacket pkt)
        {
            // A null packet yields null, and the per-class Factory methods below turn that into an
            // instance with no packet.
            if (pkt == null) return null;
            BVLCinfo bv = pkt.bvlcInfo;
            // BVLL-only packets are classified here and never reach the NPDU checks. Within a
            // BVLC-Result, the Read-BDT and Read-FDT NAK flags are tested before the generic
            // result class.
            if (bv != null && !bv.carriesNPDU)
            {
                if (bv is BVLCinfoResult res)
                {
                    if (res.isReadBDTNak) return new RespTypeBVLLreadBroadcastDistributionTableNak(pkt);
                    if (res.isReadFDTNak) return new RespTypeBVLLreadForeignDeviceTableNak(pkt);
                    return new ExchTypeBVLLresult(pkt);
                }
                if (bv is BVLCinfoReadBDTAck) return new RespTypeBVLLreadBroadcastDistributionTableAck(pkt);
                if (bv is BVLCinfoReadFDTAck) return new RespTypeBVLLreadForeignDeviceTableAck(pkt);
                return new ExchTypeBVLL(pkt);
            }
            // The network layer branch is tested before the APDU tests, so a network message never
            // lands in an APDU class.
            MessageType m = pkt.bacnetMessage;
            if (m is MessageTypeNet)
            {
                if (m is NetworkMessageIAmRouterToNetwork) return new ExchTypeNetworkMessageIAmRouter(pkt);
                if (m is NetworkMessageICouldBeRouterToNetwork) return new ExchTypeNetworkMessageICouldBeRouter(pkt);
                if (m is NetworkMessageRouterAvailableToNetwork) return new ExchTypeNetworkMessageRouterAvailableToNetwork(pkt);
                // A Router-Busy is classed as a request. Factory never produces
                // RespTypeNetworkMessageRouterBusyToNetwork, RespTypeNetworkMessage,
                // ReqTypeTimeout or ExchangeTypeTimeout.
                if (m is NetworkMessageRouterBusyToNetwork) return new ReqTypeNetworkMessageRouterBusyToNetwork(pkt);
                if (m is NetworkMessageRejectMessageToNetwork) return new RespTypeNetworkMessageRejectMessageToNetwork(pkt);
                if (m is NetworkMessageInitializeRoutingTableAck) return new RespTypeNetworkMessageInitRoutingTableAck(pkt);
                if (m is NetworkMessageNetworkNumberIs) return new ExchTypeNetworkNumberIs(pkt);
                if (m is NetworkMessageWhatIsNetworkNumber) return new ReqTypeNetworkMessageWhatIsNetworkNumber(pkt);
                if (m is NetworkMessageWhoIsRouterToNetwork) return new ReqTypeNetworkMessageWhoIsRouterToNetwork(pkt);
                return new ExchTypeNetworkMessage(pkt);
            }
            // Specific tests come before general ones, such as I-Am before APDUUnconfirmedService
            // and ReadProperty-ACK before APDUComplexAck. Moving a general test higher would send
            // the specific packets to the general class.
            if (m is APDUUnconfirmedServiceRequestIAm) return new ReqTypeIAm(pkt);
            if (m is APDUUnconfirmedServiceRequestWhoIs) return new ReqTypeWhoIs(pkt);
            if (m is APDUUnconfirmedServiceRequestWhoHas) return new ReqTypeWhoHas(pkt);
            if (m is APDUUnconfirmedServiceRequestIHave) return new ReqTypeIHave(pkt);
            if (m is APDUunconfirmedServiceRequestCOVnotification) return new ReqTypeCOVunconfirmed(pkt);
            if (m is APDUUnconfirmedService) return new ReqTypeUnconfirmedRequest(pkt);
            if (m is APDUConfirmedService) return new ReqTypeConfirmedRequest(pkt);
            if (m is APDUSimpleAck) return new RespTypeSimpleAck(pkt);
            if (m is APDUComplexAckReadProperty) return new RespTypeRead(pkt);
            if (m is APDUComplexAck) return new RespTypeComplexAck(pkt);
            if (m is APDUError) return new RespTypeErrorPDU(pkt);
            if (m is APDURejectPDU) return new RespTypeRejectPDU(pkt);
            if (m is APDUAbort) return new RespTypeAbortPDU(pkt);
            if (m is APDUSegmentAck) return new RespTypeSegmentAck(pkt);
            // Anything unrecognised, including a packet with no message at all, becomes a plain
            // ExchangeType.
            return new ExchangeType(pkt);
        }

        public override string ToString()
        {
            // Produces, for example, "RespTypeSimpleAck from <route>: <message>", with each part
            // dropped when absent.
            string s = GetType().Name;
            if (bacnetRoute != null) s += " from " + bacnetRoute;
            MessageType m = GetBACnetAPDU();
            if (m != null) s += ": " + m;
            return s;
        }
    }

    #region Requests (somebody asks)

    public class ReqType : ExchangeType
    {
        public ReqType()
        {
        }

        public ReqType(BACnetInPacket pkt) : base(pkt)
        {
        }
    }

    /// <summary>
    /// Nothing (of the kind waited for) arrived while waiting for a request
    /// </summary>
    public class ReqTypeTimeout : ReqType
    {
        public ReqTypeTimeout()
        {
        }

        public override string ToString()
        {
            return "Timeout (no request)";
        }
    }

    public class ReqTypeConfirmedRequest : ReqType
    {
        public ReqTypeConfirmedRequest(BACnetInPacket pkt) : base(pkt)
        {
        }

        /// <summary>
        /// The packet as a confirmed request (its most specific class)
        /// </summary>
        public static new ReqTypeConfirmedRequest Factory(BACnetInPacket pkt)
        {
            // If the packet classifies as something else, such as a SimpleAck, it is still wrapped
            // as this class. A null packet gives an instance with no packet rather than null.
            return ExchangeType.Factory(pkt) as ReqTypeConfirmedRequest ?? new ReqTypeConfirmedRequest(pkt);
        }
    }

    public class ReqTypeUnconfirmedRequest : ReqType
    {
        public ReqTypeUnconfirmedRequest(BACnetInPacket pkt) : base(pkt)
        {
        }

        /// <summary>
        /// The packet as an unconfirmed request (ReqTypeIAm, ReqTypeIHave... or this class)
        /// </summary>
        public static new ReqTypeUnconfirmedRequest Factory(BACnetInPacket pkt)
        {
            // A WhoIs packet comes back as ReqTypeWhoIs, while a packet that classifies outside
            // this branch gets a plain ReqTypeUnconfirmedRequest wrapper.
            return ExchangeType.Factory(pkt) as ReqTypeUnconfirmedRequest ?? new ReqTypeUnconfirmedRequest(pkt);
        }
    }

    /// <summary>
    /// A network layer message that asks something of its receivers (What-Is-Network-Number, Who-Is-Router-To-Network, Router-Busy)
    /// </summary>
    public class ReqTypeNetworkMessage : ReqType
    {
        public ReqTypeNetworkMessage(BACnetInPacket pkt) : base(pkt)
        {
        }

        public static new ReqTypeNetworkMessage Factory(BACnetInPacket pkt)
        {
            // Only the What-Is-Network-Number, Who-Is-Router and Router-Busy classes pass the
            // cast. Any other packet is wrapped as this base class.
            return ExchangeType.Factory(pkt) as ReqTypeNetworkMessage ?? new ReqTypeNetworkMessage(pkt);
        }
    }

    public class ReqTypeIAm : ReqTypeUnconfirmedRequest
    {
        public ReqTypeIAm(BACnetInPacket pkt) : base(pkt)
        {
        }

        public APDUUnconfirmedServiceRequestIAm iAm
        {
            // Factory creates this class only for I-Am messages, so the cast holds for instances
            // it built. On any other packet it is null, and deviceInstance would then throw.
            get { return bacnetInPacket.bacnetMessage as APDUUnconfirmedServiceRequestIAm; }
        }

        public uint deviceInstance
        {
            get { return iAm.deviceInstance; }
        }

        /// <summary>
        /// The I-Am's device identifier
        /// </summary>
        public BACnetPropertyObjectIdentifier deviceObjectID
        {
            get { return iAm.deviceIdentifier; }
        }

        /// <summary>
        /// The I-Am's device identifier (a BACnetPropertyObjectIdentifier)
        /// </summary>
        public override BACnetProperty GetBACnetProperty()
        {
            return iAm.deviceIdentifier;
        }
    }

    public class ReqTypeWhoIs : ReqTypeUnconfirmedRequest
    {
        public ReqTypeWhoIs(BACnetInPacket pkt) : base(pkt)
        {
        }
    }

    public class ReqTypeWhoHas : ReqTypeUnconfirmedRequest
    {
        public ReqTypeWhoHas(BACnetInPacket pkt) : base(pkt)
        {
        }
    }

    public class ReqTypeIHave : ReqTypeUnconfirmedRequest
    {
        public ReqTypeIHave(BACnetInPacket pkt) : base(pkt)
        {
        }

        /// <summary>
        /// The object the I-Have names
        /// </summary>
        public BACnetPropertyObjectIdentifier bacnetObject
        {
            // A new identifier wrapper is built on each read, so two reads give two distinct
            // objects.
            get { return new BACnetPropertyObjectIdentifier((bacnetInPacket.bacnetMessage as APDUUnconfirmedServiceRequestIHave).objectID); }
        }
    }

    public class ReqTypeCOVunconfirmed : ReqTypeUnconfirmedRequest
    {
        public ReqTypeCOVunconfirmed(BACnetInPacket pkt) : base(pkt)
        {
        }
    }

    public class ReqTypeNetworkMessageWhatIsNetworkNumber : ReqTypeNetworkMessage
    {
        public ReqTypeNetworkMessageWhatIsNetworkNumber(BACnetInPacket pkt) : base(pkt)
        {
        }
    }

    public class ReqTypeNetworkMessageWhoIsRouterToNetwork : ReqTypeNetworkMessage
    {
        public ReqTypeNetworkMessageWhoIsRouterToNetwork(BACnetInPacket pkt) : base(pkt)
        {
        }
    }

    /// <summary>
    /// A Router-Busy-To-Network heard on the wire (RespTypeNetworkMessageRouterBusyToNetwork is the same message answering one of our requests)
    /// </summary>
    public class ReqTypeNetworkMessageRouterBusyToNetwork : ReqTypeNetworkMessage
    {
        public ReqTypeNetworkMessageRouterBusyToNetwork(BACnetInPacket pkt) : base(pkt)
        {
        }
    }

    #endregion

    #region Network layer and BVLL messages that are neither

    public class ExchTypeNetworkMessage : ExchangeType
    {
        public ExchTypeNetworkMessage(BACnetInPacket pkt) : base(pkt)
        {
        }
    }

    public partial class ExchTypeNetworkMessageIAmRouter : ExchTypeNetworkMessage
    {
        public ExchTypeNetworkMessageIAmRouter(BACnetInPacket pkt) : base(pkt)
        {
        }
    }

    public class ExchTypeNetworkMessageICouldBeRouter : ExchTypeNetworkMessage
    {
        public ExchTypeNetworkMessageICouldBeRouter(BACnetInPacket pkt) : base(pkt)
        {
        }
    }

    public class ExchTypeNetworkMessageRouterAvailableToNetwork : ExchTypeNetworkMessage
    {
        public ExchTypeNetworkMessageRouterAvailableToNetwork(BACnetInPacket pkt) : base(pkt)
        {
        }
    }

    public class ExchTypeNetworkNumberIs : ExchTypeNetworkMessage
    {
        public ExchTypeNetworkNumberIs(BACnetInPacket pkt) : base(pkt)
        {
        }

        NetworkMessageNetworkNumberIs nni
        {
            get { return bacnetInPacket.bacnetMessage as NetworkMessageNetworkNumberIs; }
        }

        public ushort networkNumber
        {
            get { return nni.networkNumber; }
        }

        /// <summary>
        /// 1 = configured, 0 = learned
        /// </summary>
        public byte configured
        {
            // The message's bool is turned into 1 or 0 here.
            get { return (byte)(nni.configured ? 1 : 0); }
        }
    }

    /// <summary>
    /// A BVLL message other than a result or table ACK (e.g. somebody's Read-BDT or Register-Foreign-Device)
    /// </summary>
    public class ExchTypeBVLL : ExchangeType
    {
        public ExchTypeBVLL(BACnetInPacket pkt) : base(pkt)
        {
        }
    }

    #endregion

    #region Responses (to us, or timeouts)

    public partial class RespType : ExchangeType
    {
        public RespType()
        {
        }

        public RespType(BACnetInPacket pkt) : base(pkt)
        {
        }

        /// <summary>
        /// The invoke id of an APDU reply, else null
        /// </summary>
        public byte? invokeId
        {
            get
            {
                // Requests, network messages, BVLL messages and timeouts all give null. Only an
                // APDU marked as a reply yields its invoke id.
                MessageTypeApp apdu = bacnetInPacket?.messageAPDU;
                if (apdu == null || !apdu.isReply) return null;
                return apdu.invokeID;
            }
        }

        /// <summary>
        /// True if this is a BACnet-Error-PDU with this class and code
        /// </summary>
        public virtual bool CheckErrorPDU(ERROR_CLASS errorClass, ERROR_CODE errorCode)
        {
            return false;
        }

        public bool IsErrorPDUthatEquals(ERROR_CLASS errorClass, ERROR_CODE errorCode)
        {
            // Delegates to the virtual two-argument check, which RespTypeError overrides; every
            // other response answers false.
            return CheckErrorPDU(errorClass, errorCode);
        }

        /// <summary>
        /// True if this is a BACnet-Error-PDU with this class and code; otherwise message says what came instead
        /// </summary>
        public virtual bool CheckErrorPDU(ERROR_CLASS expectedClass, ERROR_CODE expectedCode, out string message)
        {
            // The default for every response that is not an Error PDU. RespTypeErrorPDU is the
            // only override of this three-argument form, so a Reject or Abort asked this gets
            // false plus this text.
            message = string.Format("tpde01703 - Expected an Error PDU [{0}/{1}] but received {2}", expectedClass, expectedCode, this);
            return false;
        }

        public bool CheckRejectReason(APDURejectPDU.REJECT_REASON expectedReason)
        {
            string message;
            // The explanatory message is discarded; only the verdict is returned.
            return CheckRejectReason(expectedReason, out message);
        }

        /// <summary>
        /// True if this is a Reject PDU with this reason; otherwise message says what came instead
        /// </summary>
        public virtual bool CheckRejectReason(APDURejectPDU.REJECT_REASON expectedReason, out string message)
        {
            // RespTypeRejectPDU is the only class that overrides this, so errors, aborts and
            // timeouts all get false.
            message = string.Format("tpde01704 - Expected a Reject PDU [{0}] but received {1}", expectedReason, this);
            return false;
        }

        /// <summary>
        /// The (first) value read, or null
        /// </summary>
        public BACnetDatatype GetBACnetDatatype()
        {
            // Relies on the virtual GetBACnetProperty: the base returns null, a ComplexAck returns
            // its ReadProperty value, and an I-Am response would return its device identifier.
            return GetBACnetProperty()?.GetBACnetApplicationData();
        }

        /// <summary>
        /// The value read, as a number; ExceptionDiagFail if the response holds none
        /// </summary>
        public int ToInt()
        {
            // A timeout, a SimpleAck or an Error PDU all leave the value null and so throw
            // ExceptionDiagFail instead of returning 0.
            BACnetDatatype value = GetBACnetDatatype();
            if (value == null)
            {
                throw new ExceptionDiagFail("tpde01705 - Expected a number, but received " + this);
            }
            return value.ToInt();
        }
    }

    public class RespTypeTimeout : RespType
    {
        public string reason;

        public RespTypeTimeout()
        {
        }

        public RespTypeTimeout(BACnetRoute route, string reason)
        {
            // With no packet, the setter stores the route in the private field, which the getter
            // then returns.
            bacnetRoute = route;
            this.reason = reason;
        }

        public override string ToString()
        {
            // Gives "Timeout", "Timeout [route]", or "Timeout [route]: reason", depending on which
            // parts are set.
            return "Timeout" + (bacnetRoute != null ? " [" + bacnetRoute + "]" : "") + (reason != null ? ": " + reason : "");
        }
    }

    /// <summary>
    /// Nothing arrived while waiting on a PacketQueue
    /// </summary>
    public class ExchangeTypeTimeout : RespTypeTimeout
    {
        public ExchangeTypeTimeout()
        {
        }

        public ExchangeTypeTimeout(BACnetRoute route, string reason) : base(route, reason)
        {
        }
    }

    public class RespTypeSimpleAck : RespType
    {
        public RespTypeSimpleAck(BACnetInPacket pkt) : base(pkt)
        {
        }
    }

    public class RespTypeComplexAck : RespType
    {
        public RespTypeComplexAck(BACnetInPacket pkt) : base(pkt)
        {
        }

        /// <summary>
        /// The value of a ReadProperty-ACK
        /// </summary>
        public override BACnetProperty GetBACnetProperty()
        {
            // Null for any ComplexAck that is not a ReadProperty-ACK, since the cast fails.
            return (bacnetInPacket.bacnetMessage as APDUComplexAckReadProperty)?.property;
        }

        /// <summary>
        /// The value of a ReadProperty-ACK (the diagnostics' name)
        /// </summary>
        public BACnetProperty propertyRead
        {
            get { return GetBACnetProperty(); }
        }

        /// <summary>
        /// The results of a ReadPropertyMultiple-ACK, null for any other ACK
        /// </summary>
        public ListReadAccessResultList readAccessResult
        {
            get
            {
                APDUComplexAck ack = bacnetInPacket.bacnetMessage as APDUComplexAck;
                // Checking the service choice first keeps GetReadAccessResultList from being used
                // on an ACK of another service.
                if (ack == null || ack.serviceChoice != APDUConfirmedService.CONFIRMED_SERVICE.READ_PROP_MULTIPLE) return null;
                return bacnetInPacket.GetReadAccessResultList();
            }
        }
    }

    /// <summary>
    /// ReadProperty-ACK
    /// </summary>
    public class RespTypeRead : RespTypeComplexAck
    {
        public RespTypeRead(BACnetInPacket pkt) : base(pkt)
        {
        }
    }

    public class RespTypeSegmentAck : RespType
    {
        public RespTypeSegmentAck(BACnetInPacket pkt) : base(pkt)
        {
        }
    }

    /// <summary>
    /// BACnet-Error-PDU (and, as subclasses, Reject and Abort)
    /// </summary>
    public class RespTypeError : RespType
    {
        public RespTypeError(BACnetInPacket pkt) : base(pkt)
        {
        }

        public override bool CheckErrorPDU(ERROR_CLASS errorClass, ERROR_CODE errorCode)
        {
            // Reject and Abort PDUs inherit this, but their message is not an APDUError, so the
            // cast fails and they answer false.
            APDUError err = bacnetInPacket?.bacnetMessage as APDUError;
            return err != null && err.Is(errorClass, errorCode);
        }
    }

    /// <summary>
    /// BACnet-Error-PDU
    /// </summary>
    public partial class RespTypeErrorPDU : RespTypeError
    {
        public RespTypeErrorPDU(BACnetInPacket pkt) : base(pkt)
        {
        }

        APDUError apduError
        {
            get { return bacnetInPacket.bacnetMessage as APDUError; }
        }

        public ERROR_CLASS errorClass
        {
            get { return apduError.errorClass; }
        }

        public ERROR_CODE errorCode
        {
            get { return apduError.errorCode; }
        }

        /// <summary>
        /// True if class and code are the ones expected; otherwise message says what came instead
        /// </summary>
        public override bool CheckErrorPDU(ERROR_CLASS expectedClass, ERROR_CODE expectedCode, out string message)
        {
            // Both class and code must match; a right class with a wrong code still fails with the
            // four-part message.
            if (errorClass == expectedClass && errorCode == expectedCode)
            {
                message = "OK";
                return true;
            }
            message = string.Format("tpde01702 - Expected Error Class/Code [{0}/{1}] but received [{2}/{3}]", expectedClass, expectedCode, errorClass, errorCode);
            return false;
        }
    }

    public class RespTypeRejectPDU : RespTypeError
    {
        public RespTypeRejectPDU(BACnetInPacket pkt) : base(pkt)
        {
        }

        public APDURejectPDU.REJECT_REASON _rejectReason
        {
            // Factory builds this class only for APDURejectPDU messages, so the cast holds for
            // packets it classified.
            get { return (bacnetInPacket.bacnetMessage as APDURejectPDU).rejectReason; }
        }

        public override bool CheckRejectReason(APDURejectPDU.REJECT_REASON expectedReason, out string message)
        {
            // When the reasons match, message is set to "OK" so callers can always log it.
            if (_rejectReason == expectedReason)
            {
                message = "OK";
                return true;
            }
            message = string.Format("tpde01706 - Expected Reject reason [{0}] but received [{1}]", expectedReason, _rejectReason);
            return false;
        }
    }

    public class RespTypeAbortPDU : RespTypeError
    {
        public RespTypeAbortPDU(BACnetInPacket pkt) : base(pkt)
        {
        }

        public ABORT_REASON abortReason
        {
            // As with the reject reason, the cast relies on Factory having chosen this class for
            // an APDUAbort.
            get { return (bacnetInPacket.bacnetMessage as APDUAbort).abortReason; }
        }
    }

    /// <summary>
    /// A network layer message taken as the answer to one of ours (e.g. an I-Am-Router-To-Network after Who-Is-Router)
    /// </summary>
    public class RespTypeNetworkMessage : RespType
    {
        public RespTypeNetworkMessage(BACnetInPacket pkt) : base(pkt)
        {
        }
    }

    public partial class RespTypeNetworkMessageRejectMessageToNetwork : RespType
    {
        public RespTypeNetworkMessageRejectMessageToNetwork(BACnetInPacket pkt) : base(pkt)
        {
        }
    }

    public class RespTypeNetworkMessageRouterBusyToNetwork : RespType
    {
        public RespTypeNetworkMessageRouterBusyToNetwork(BACnetInPacket pkt) : base(pkt)
        {
        }
    }

    public class RespTypeNetworkMessageInitRoutingTableAck : RespType
    {
        public RespTypeNetworkMessageInitRoutingTableAck(BACnetInPacket pkt) : base(pkt)
        {
        }

        public List<RoutingTableEntry> routingTable
        {
            // Null when the message is not an Initialize-Routing-Table-Ack or carries no table.
            get { return (bacnetInPacket.bacnetMessage as NetworkMessageInitializeRoutingTableAck)?.routingTable; }
        }
    }

    /// <summary>
    /// BVLC-Result
    /// </summary>
    public class ExchTypeBVLLresult : RespTypeBVLLresult
    {
        public ExchTypeBVLLresult(BACnetInPacket pkt) : base(pkt)
        {
        }

        public BVLCinfoResult bvll
        {
            // Null if the packet's BVLC info is not a Result.
            get { return bacnetInPacket.bvlcInfo as BVLCinfoResult; }
        }
    }

    public class RespTypeBVLLreadBroadcastDistributionTableNak : RespTypeBVLLnak
    {
        public RespTypeBVLLreadBroadcastDistributionTableNak(BACnetInPacket pkt) : base(pkt)
        {
        }
    }

    public class RespTypeBVLLreadForeignDeviceTableNak : RespTypeBVLLnak
    {
        public RespTypeBVLLreadForeignDeviceTableNak(BACnetInPacket pkt) : base(pkt)
        {
        }
    }

    public class RespTypeBVLLreadBroadcastDistributionTableAck : RespTypeBVLL
    {
        public RespTypeBVLLreadBroadcastDistributionTableAck(BACnetInPacket pkt) : base(pkt)
        {
        }

        public BVLCinfoReadBDTAck bvll
        {
            // The BDT entries read from here are what the BBMD discovery follows to further BBMDs.
            get { return bacnetInPacket.bvlcInfo as BVLCinfoReadBDTAck; }
        }
    }

    public class RespTypeBVLLreadForeignDeviceTableAck : RespTypeBVLL
    {
        public RespTypeBVLLreadForeignDeviceTableAck(BACnetInPacket pkt) : base(pkt)
        {
        }

        public BVLCinfoReadFDTAck bvll
        {
            // Null unless the packet carried a Read-FDT-Ack, which Factory guarantees for
            // instances it built.
            get { return bacnetInPacket.bvlcInfo as BVLCinfoReadFDTAck; }
        }
    }

    #endregion
}
