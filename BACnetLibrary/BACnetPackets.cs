// BACnetPacket family: a whole B/IP datagram = bvlcInfo (BVLCinfo) + npci (NPCI, null for BVLL-only messages) + bacnetMessage
// (MessageType: an APDU or a network message, null for BVLL-only messages).
// Decode: BACnetInPacket.Decode(byte[] datagram, myIPEndPoint udpSource) (or a BuildBufferBase) -> BACnetInPacket, or ProtocolException.
// Encode: new BACnetOutPacket(bvlc, npci, message).Encode() -> BuildBufferBase ready for OurSocket.OurSendTo; see also OutgoingMessages.
// Diagnostics build a confirmed request field by field: new BACnetOutPacket(device), Set...(), EncodeAndSendConfirmedServicePacket()
// -> invoke id; the answer lands in their PacketQueue (WaitForPacket / WaitForResponse). BACnetInPacket.ResponseAllocator() types it.
using System;
using System.Collections.Generic;
using BaseLibrary;
using static BACnetLibrary.BACnetEnums;

namespace BACnetLibrary
{
    public abstract class BACnetPacket
    {
        public BVLCinfo bvlcInfo;
        public NPCI npci;
        public MessageType bacnetMessage;

        /// <summary>
        /// The APDU, or null for a network layer or BVLL-only message
        /// </summary>
        public MessageTypeApp messageAPDU
        {
            get { return bacnetMessage as MessageTypeApp; }
            // Accepts null, which clears bacnetMessage, network messages included.
            set { bacnetMessage = value; }
        }

        /// <summary>
        /// The network layer message, or null
        /// </summary>
        public MessageTypeNet messageNet
        {
            get { return bacnetMessage as MessageTypeNet; }
        }

        /// <summary>
        /// The device tree's name for messageNet
        /// </summary>
        public MessageTypeNet networkMessage
        {
            get { return messageNet; }
        }

        /// <summary>
        /// For a packet captured on the wire between two other nodes (a capture file): seen going to, or coming from, the
        /// captured node. Both false for a packet this program received or sent.
        /// </summary>
        public bool isIncoming;
        public bool isOutgoing;

        /// <summary>
        /// The packet's number in a capture or log, if it has one
        /// </summary>
        public uint? packetIndex;

        /// <summary>
        /// Warnings about the packet, noted while it was decoded or checked
        /// </summary>
        public MetaComment metaComments;

        /// <summary>
        /// The UDP source and destination (dstIPEP is known for captured packets only)
        /// </summary>
        public virtual myIPEndPoint srcIPEP
        {
            get { return null; }
        }

        public myIPEndPoint dstIPEP;

        public virtual BACnetManager bacnetManager
        {
            get { return null; }
        }

        public bool decoded
        {
            // True for a BVLL-only packet too, since only the BVLC is needed.
            get { return bvlcInfo != null; }
        }

        public override string ToString()
        {
            string s = bvlcInfo == null ? "" : bvlcInfo.ToString();
            // The NPCI is shown only when it carries an address, so a local packet's string stays
            // short.
            if (npci != null && (npci.sourceAdr != null || npci.destinationAdr != null)) s += " " + npci;
            if (bacnetMessage != null) s += " " + bacnetMessage;
            return s.Trim();
        }
    }

    /// <summary>
    /// A datagram we received, decoded
    /// </summary>
    public partial class BACnetInPacket : BACnetPacket
    {
        /// <summary>
        /// When it was received (UTC)
        /// </summary>
        public DateTime timeStamp = DateTime.UtcNow;
        /// <summary>
        /// The UDP source of the datagram (the BBMD, for a Forwarded-NPDU)
        /// </summary>
        public myIPEndPoint udpSource;
        /// <summary>
        /// The datagram as received
        /// </summary>
        public byte[] rawData;
        /// <summary>
        /// Set by the runtime layer: the route back to the sender, and the channel it came in on
        /// </summary>
        public CommChannelBACnet commChannel;

        BACnetRouteDirect _route;

        /// <summary>
        /// The route back to the sender. When the runtime layer has not set it, it is made from directlyConnectedBACnetMACAddress
        /// (and the NPCI's source address, for a packet from a remote network).
        /// </summary>
        public BACnetRouteDirect route
        {
            get
            {
                // Built once and cached, and only if the runtime layer has not set a route and the
                // MAC address is known; otherwise null. Later changes to npci or the MAC do not
                // reach a cached route.
                if (_route == null && directlyConnectedBACnetMACAddress != null)
                {
                    BACnetRouteDirect direct = new BACnetRouteDirect(commChannel, directlyConnectedBACnetMACAddress);
                    BACnetAddress sadr = npci?.sourceAdr;
                    // No SADR, or network 0, means the sender is on our own network, so the direct
                    // route serves. Otherwise the route goes through the forwarding router to
                    // SADR.
                    _route = sadr == null || sadr.networkNumber == 0 ? direct : new BACnetRouteDirect(direct, sadr);
                }
                return _route;
            }
            set { _route = value; }
        }

        /// <summary>
        /// The B/IP (or other data link) address the packet came from: the sender itself, or the router that forwarded it
        /// </summary>
        public BACnetMACaddress directlyConnectedBACnetMACAddress;

        public CommChannelBACnet commChannelBACnet
        {
            get { return commChannel; }
            set { commChannel = value; }
        }

        public override myIPEndPoint srcIPEP
        {
            get { return udpSource; }
        }

        public override BACnetManager bacnetManager
        {
            get { return commChannel?.bacnetManager; }
        }

        /// <summary>
        /// The property a ReadProperty-ACK (or other single-property APDU) carries, or null
        /// </summary>
        public BACnetProperty GetPropertyFromPacket()
        {
            return messageAPDU?.GetBacnetProperty();
        }

        public BACnetInPacket()
        {
        }

        /// <summary>
        /// The B/IP address of the device that sent the NPDU: the Forwarded-NPDU's original source, else the UDP source
        /// </summary>
        public myIPEndPoint originatingIPEP
        {
            get
            {
                BVLCinfoForwardedNPDU fwd = bvlcInfo as BVLCinfoForwardedNPDU;
                // For a Forwarded-NPDU the UDP source is the BBMD, so the original source names
                // the device.
                if (fwd != null && fwd.originalSource != null) return fwd.originalSource;
                return udpSource;
            }
        }

        /// <summary>
        /// The BACnet address of the sender: SNET/SADR if a router put them in, else network 0 and the originating B/IP address
        /// </summary>
        public BACnetAddress sourceAddress
        {
            get
            {
                if (npci != null && npci.sourceAdr != null) return npci.sourceAdr;
                myIPEndPoint ipep = originatingIPEP;
                // A new address object on each call, on network 0, the local network.
                return ipep == null ? null : new BACnetAddress(0, new BACnetMACaddressIPEP(ipep));
            }
        }

        /// <summary>
        /// True if the datagram was a broadcast at the B/IP level (Original-Broadcast, Forwarded, Distribute-Broadcast) or the NPCI
        /// names a broadcast destination
        /// </summary>
        public bool isBroadcast
        {
            get
            {
                if (bvlcInfo != null && bvlcInfo.isBroadcast) return true;
                return npci != null && npci.destinationAdr != null && npci.destinationAdr.isBroadcast;
            }
        }

        public static BACnetInPacket Decode(BuildBufferBase datagram, myIPEndPoint udpSource)
        {
            // Only the first bbuflen octets are decoded, not the whole backing array.
            return Decode(datagram.buildbuf, datagram.bbuflen, udpSource);
        }

        public static BACnetInPacket Decode(byte[] datagram, myIPEndPoint udpSource)
        {
            return Decode(datagram, datagram.Length, udpSource);
        }

        /// <summary>
        /// Decodes BVLC, NPCI and APDU / network message of a datagram. Throws ProtocolException if it breaks the rules.
        /// </summary>
        public static BACnetInPacket Decode(byte[] datagram, int length, myIPEndPoint udpSource)
        {
            // Both a short datagram and a length beyond the array are rejected before BlockCopy,
            // which would otherwise throw.
            if (length < BVLCinfo.HeaderLength || length > datagram.Length)
            {
                throw new ProtocolException("m2980 - Datagram of " + length + " octets is too short for BACnet/IP", null, ProtocolException.ExceptionType.Invalid);
            }
            BACnetInPacket pkt = new BACnetInPacket();
            pkt.udpSource = udpSource;
            // The packet keeps its own copy of exactly length octets. Later changes to the
            // caller's buffer reach neither rawData nor the decode.
            pkt.rawData = new byte[length];
            Buffer.BlockCopy(datagram, 0, pkt.rawData, 0, length);
            BuildBufferBase bbuf = new BuildBufferBase(pkt.rawData, 0, length);

            pkt.bvlcInfo = BVLCinfo.Decode(bbuf);
            // A BVLL-only message returns with npci and bacnetMessage null. It still counts as
            // decoded, because bvlcInfo is set.
            if (!pkt.bvlcInfo.carriesNPDU)
            {
                return pkt;
            }
            pkt.npci = NPCI.Decode(bbuf);
            if (pkt.npci.isNetworkMessage)
            {
                pkt.bacnetMessage = MessageTypeNet.Decode(pkt.npci, bbuf);
            }
            else
            {
                // An NPDU must carry at least one APDU octet after the NPCI. An empty remainder is
                // a protocol error, not an empty message.
                if (bbuf.ptr >= bbuf.bbuflen)
                {
                    throw new ProtocolException("m2981 - NPDU without an APDU", null, ProtocolException.ExceptionType.Invalid);
                }
                pkt.bacnetMessage = MessageTypeApp.Decode(bbuf);
            }
            // Linked only after every decode step succeeded. A throw above returns no packet at
            // all.
            pkt.bacnetMessage.parentBACnetInPacket = pkt;
            return pkt;
        }
    }

    /// <summary>
    /// A datagram we build to send
    /// </summary>
    public partial class BACnetOutPacket : BACnetPacket
    {
        /// <summary>
        /// A packet with an NPDU: bvlc must be one that carries an NPDU (Original-Unicast / Original-Broadcast / Distribute-Broadcast / Forwarded)
        /// </summary>
        public BACnetOutPacket(BVLCinfo bvlcInfo, NPCI npci, MessageType message)
        {
            this.bvlcInfo = bvlcInfo;
            // A null NPCI becomes an empty one, so PrepareNPCI and the NPCI encode always have
            // one.
            this.npci = npci ?? new NPCI();
            this.bacnetMessage = message;
        }

        /// <summary>
        /// A BVLL-only packet (Read-BDT, Read-FDT, Register-Foreign-Device, ...)
        /// </summary>
        public BACnetOutPacket(BVLCinfo bvlcInfo)
        {
            this.bvlcInfo = bvlcInfo;
        }

        /// <summary>
        /// An NPDU to destination (null = a node or broadcast on the local network), sent as Original-Broadcast-NPDU if
        /// localBroadcast, else Original-Unicast-NPDU. hopCount goes into the NPCI only with a destination.
        /// </summary>
        public BACnetOutPacket(MessageType message, BACnetAddress destination, bool localBroadcast, byte hopCount = 255)
        {
            bvlcInfo = localBroadcast ? (BVLCinfo)new BVLCinfoOriginalBroadcastNPDU() : new BVLCinfoOriginalUnicastNPDU();
            npci = new NPCI();
            npci.destinationAdr = destination;
            if (destination != null)
            {
                // The hop count only goes with a destination. Without one it stays unset.
                npci.hopCount = hopCount;
            }
            bacnetMessage = message;
        }

        /// <summary>
        /// Fills in the NPCI fields the message decides (network message type, expecting reply)
        /// </summary>
        void PrepareNPCI()
        {
            MessageTypeNet net = bacnetMessage as MessageTypeNet;
            if (net != null)
            {
                npci.isNetworkMessage = true;
                npci.networkMessageType = net.messageType;
            }
            else
            {
                npci.isNetworkMessage = false;
                if (bacnetMessage is APDUConfirmedService)
                {
                    // Only set, never cleared here, so an NPCI reused after a confirmed request
                    // keeps expectingReply true.
                    npci.expectingReply = true;
                }
            }
            // Covers a destination set after construction without a hop count.
            if (npci.destinationAdr != null && npci.hopCount == null)
            {
                npci.hopCount = 255;
            }
        }

        /// <summary>
        /// The NPDU octets (NPCI + message), or null for a BVLL-only packet
        /// </summary>
        public byte[] EncodeNPDU()
        {
            // This runs before the carriesNPDU check, so a BVLL-only packet never reaches it.
            if (bacnetMessage == null)
            {
                return null;
            }
            if (!bvlcInfo.carriesNPDU)
            {
                throw new ProgrammingException("m2982 - " + bvlcInfo.function + " cannot carry an NPDU", null);
            }
            // PrepareNPCI rewrites the same fields each time, so encoding twice gives the same
            // NPDU.
            PrepareNPCI();
            BuildBufferBase nbuf = new BuildBufferBase();
            npci.Encode(nbuf);
            bacnetMessage.Encode(nbuf);
            return nbuf.ToArray();
        }

        /// <summary>
        /// The whole datagram; ptr is its length (ready for OurSocket.OurSendTo(bbuf, ipep, sw))
        /// </summary>
        public BuildBufferBase Encode()
        {
            BuildBufferBase bbuf = new BuildBufferBase();
            // The NPDU is encoded first, so the BVLC can write a length that includes it.
            bvlcInfo.Encode(bbuf, EncodeNPDU());
            return bbuf;
        }

        public byte[] ToBytes()
        {
            return Encode().ToArray();
        }
    }

    #region What the diagnostic framework asks of packets

    public partial class BACnetInPacket
    {
        /// <summary>
        /// Decode problems noted for the user (errors and warnings); null if none
        /// </summary>
        public MetaComment metaComments;

        /// <summary>
        /// The network layer message, or null (the same as messageNet)
        /// </summary>
        public MessageTypeNet networkMessage
        {
            get { return messageNet; }
        }

        /// <summary>
        /// The value of a ReadProperty-ACK, else null
        /// </summary>
        public BACnetProperty bacnetProperty
        {
            get { return (bacnetMessage as APDUConfirmedServiceComplexAck)?.GetBacnetProperty(); }
        }

        /// <summary>
        /// The packet as a response: RespTypeRead, RespTypeErrorPDU, RespTypeRejectPDU...; a request is not a response, so null
        /// </summary>
        public RespType ResponseAllocator()
        {
            return ExchangeType.Factory(this) as RespType;
        }

        /// <summary>
        /// The results of a ReadPropertyMultiple-ACK; an empty list for any other packet
        /// </summary>
        public ListReadAccessResultList GetReadAccessResultList()
        {
            APDUComplexAck ack = bacnetMessage as APDUComplexAck;
            if (ack == null || ack.serviceChoice != APDUConfirmedService.CONFIRMED_SERVICE.READ_PROP_MULTIPLE || ack.serviceAck == null)
            {
                return new ListReadAccessResultList();
            }
            return ListReadAccessResultList.Decode(ack.serviceAck);
        }

        public ReadAccessResult GetReadAccessResult_temp(int index)
        {
            return GetReadAccessResultList().results[index];
        }
    }

    /// <summary>
    /// A confirmed request built field by field (the diagnostics' way): new BACnetOutPacket(device), SetApplicationMessageFunction(service),
    /// SetObjectID, SetPropertyID, SetIndex, SetPriority, SetBACnetPropertyToWrite, SetReInitalizeState, SetPassword; then
    /// EncodeAndSendConfirmedServicePacket() sends it to the device and returns its invoke id. The answer goes to the PacketQueues.
    /// </summary>
    public partial class BACnetOutPacket
    {
        public BACnetRoute route;
        public APDUConfirmedService.CONFIRMED_SERVICE? confirmedService;
        public BACnetDatatypeObjectIdentifier objectID;
        public PROPERTY_ID? propertyID;
        public uint? arrayIndex;
        public uint? priority;
        public List<BACnetDatatype> valuesToWrite;
        public REINITIALIZED_STATE? reinitializedState;
        public BACnetDatatypeCharacterString password;
        public byte invokeID;

        /// <summary>
        /// Every property a ReadPropertyMultiple asks for, in order, with the object set when it was added (15.7.1.1)
        /// </summary>
        public List<(BACnetDatatypeObjectIdentifier oid, PROPERTY_ID pid, uint? index)> propertyReferences = new List<(BACnetDatatypeObjectIdentifier, PROPERTY_ID, uint?)>();

        /// <summary>
        /// An Original-Unicast-NPDU to the device (through its router, if it is remote)
        /// </summary>
        public BACnetOutPacket(BACnetNode node)
        {
            bvlcInfo = new BVLCinfoOriginalUnicastNPDU();
            npci = new NPCI();
            SetDestinationAddress(node);
        }

        /// <summary>
        /// A ReadProperty request to the device
        /// </summary>
        public BACnetOutPacket(BACnetNode node, BACnetDatatypeObjectIdentifier objectID, PROPERTY_ID propertyID, int index) : this(node)
        {
            confirmedService = APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY;
            this.objectID = objectID;
            this.propertyID = propertyID;
            SetIndex(index);
        }

        public BACnetOutPacket(BACnetNode node, BACnetPropertyObjectIdentifier objectID, PROPERTY_ID propertyID, int index) : this(node, objectID?.objectID, propertyID, index)
        {
        }

        public void SetDestinationAddress(BACnetNode node)
        {
            route = node?.bacnetRoute;
            npci.destinationAdr = route?.destinationAddressForNPCI;
            // 255 with a destination and null without one, so a node on our own network gets no
            // DNET.
            npci.hopCount = npci.destinationAdr != null ? (byte?)255 : null;
        }

        public void SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE service)
        {
            confirmedService = service;
            if (service == APDUConfirmedService.CONFIRMED_SERVICE.ADD_LIST_ELEMENT || service == APDUConfirmedService.CONFIRMED_SERVICE.REMOVE_LIST_ELEMENT)
            {
                // Only Add/Remove-List-Element get their own message here. Other services leave
                // bacnetMessage as it was and are built at send time.
                bacnetMessage = new APDUconfirmedServiceRequestListElement(this, service);
            }
        }

        public void SetObjectID(BACnetDatatypeObjectIdentifier oid)
        {
            objectID = oid;
        }

        public void SetObjectID(BACnetPropertyObjectIdentifier oid)
        {
            objectID = oid?.objectID;
        }

        public void SetPropertyID(PROPERTY_ID pid)
        {
            propertyID = pid;
            // Each call appends a reference holding the objectID set at that moment. Call
            // SetObjectID before SetPropertyID for the object to be right. The index stays null
            // until SetIndex.
            propertyReferences.Add((objectID, pid, null));
        }

        /// <summary>
        /// Array index; negative means none (the whole value)
        /// </summary>
        public void SetIndex(int index)
        {
            // Only the most recently added reference gets the index. For example, SetPropertyID(A)
            // then SetIndex(3) makes the last entry (oid, A, 3). Before any SetPropertyID, only
            // arrayIndex changes.
            arrayIndex = index < 0 ? (uint?)null : (uint)index;
            if (propertyReferences.Count > 0)
            {
                var last = propertyReferences[propertyReferences.Count - 1];
                propertyReferences[propertyReferences.Count - 1] = (last.oid, last.pid, arrayIndex);
            }
        }

        public void SetPriority(int? writePriority)
        {
            // A lifted comparison: null, 0 or a negative number all mean no priority. For example,
            // 0 gives none and 8 gives 8.
            priority = writePriority > 0 ? (uint?)writePriority.Value : null;
        }

        public void SetBACnetPropertyToWrite(BACnetDatatype value)
        {
            valuesToWrite = new List<BACnetDatatype>();
            if (value != null) valuesToWrite.Add(value);
        }

        public void SetBACnetPropertyToWrite(BACnetProperty property)
        {
            valuesToWrite = property == null ? new List<BACnetDatatype>() : new List<BACnetDatatype>(property.values);
            // The property's own priority is used only when none is set yet. A later SetPriority
            // still overrides it.
            if (property?.priority != null && priority == null) priority = property.priority;
        }

        public void SetReInitalizeState(REINITIALIZED_STATE state)
        {
            reinitializedState = state;
        }

        public void SetPassword(BACnetDatatypeCharacterString pw)
        {
            password = pw;
        }

        /// <summary>
        /// The confirmed request the fields describe
        /// </summary>
        internal APDUConfirmedService BuildConfirmedRequest()
        {
            if (confirmedService == null)
            {
                throw new ProgrammingException("m2990 - No confirmed service set on the out packet");
            }
            APDUConfirmedService.CONFIRMED_SERVICE svc = confirmedService.Value;
            // COV and alarm services are tried first. A non-null result wins over everything
            // below.
            APDUConfirmedService covOrAlarm = BuildCOVAndAlarmRequest(svc);
            if (covOrAlarm != null)
            {
                return covOrAlarm;
            }
            if (svc == APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY)
            {
                // Invoke id 0 is replaced when the request is sent. An unset propertyID throws
                // InvalidOperationException here.
                return new APDUConfirmedServiceRequestReadProperty(0, objectID, propertyID.Value, arrayIndex);
            }
            // Only a single value takes the WriteProperty message. No values, several values or a
            // null list fall to the tag-by-tag encoding below.
            if (svc == APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROPERTY && valuesToWrite != null && valuesToWrite.Count == 1)
            {
                return new APDUconfirmedServiceRequestWriteProperty(objectID, propertyID.Value, arrayIndex, valuesToWrite[0], priority);
            }
            if (svc == APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROP_MULTIPLE && valuesToWrite != null && valuesToWrite.Count == 1)
            {
                // the value SetBACnetPropertyToWrite gave, to the object and property set
                SetValueToWrite(valuesToWrite[0]);
                return (APDUConfirmedService)bacnetMessage;
            }
            BuildBufferBase b = new BuildBufferBase();
            switch (svc)
            {
                case APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROPERTY:
                    // a list value (e.g. a Recipient_List)
                    objectID.EncodeContext(b, 0);
                    BACnetDatatype.EncodeContextEnumerated(b, 1, (uint)propertyID.Value);
                    if (arrayIndex != null) BACnetDatatype.EncodeContextUnsigned(b, 2, arrayIndex.Value);
                    BACnetTag.EncodeOpening(b, 3);
                    // A null list still writes the opening and closing tag 3, with nothing
                    // between.
                    foreach (BACnetDatatype v in valuesToWrite ?? new List<BACnetDatatype>())
                    {
                        v.Encode(b);
                    }
                    BACnetTag.EncodeClosing(b, 3);
                    if (priority != null) BACnetDatatype.EncodeContextUnsigned(b, 4, priority.Value);
                    break;
                case APDUConfirmedService.CONFIRMED_SERVICE.READ_PROP_MULTIPLE:
                    // one ReadAccessSpecification per run of references to the same object, each with all its properties
                    if (propertyReferences.Count == 0)
                    {
                        propertyReferences.Add((objectID, propertyID.Value, arrayIndex));
                    }
                    for (int i = 0; i < propertyReferences.Count; i++)
                    {
                        // Only adjacent references are grouped. Adding A.x, B.y, A.z gives three
                        // ReadAccessSpecifications, not two, so add each object's properties
                        // together. The static Equals also copes with a null oid.
                        if (i == 0 || !Equals(propertyReferences[i].oid, propertyReferences[i - 1].oid))
                        {
                            if (i > 0) BACnetTag.EncodeClosing(b, 1);
                            propertyReferences[i].oid.EncodeContext(b, 0);
                            BACnetTag.EncodeOpening(b, 1);
                        }
                        BACnetDatatype.EncodeContextEnumerated(b, 0, (uint)propertyReferences[i].pid);
                        if (propertyReferences[i].index != null) BACnetDatatype.EncodeContextUnsigned(b, 1, propertyReferences[i].index.Value);
                    }
                    // Closes the last object's list. The loop closes only the ones before a change
                    // of object.
                    BACnetTag.EncodeClosing(b, 1);
                    break;
                case APDUConfirmedService.CONFIRMED_SERVICE.REINITIALIZE_DEVICE:
                    // WARMSTART when no state was set.
                    BACnetDatatype.EncodeContextEnumerated(b, 0, (uint)(reinitializedState ?? REINITIALIZED_STATE.WARMSTART));
                    if (password != null) password.EncodeContext(b, 1);
                    break;
                default:
                    // Any other service: the object id under tag 0 if one is set, else no
                    // parameters.
                    if (objectID != null) objectID.EncodeContext(b, 0);
                    break;
            }
            return new APDUConfirmedServiceRequestOther(svc, b.ToArray());
        }

        /// <summary>
        /// Sends the confirmed request (the message set on the packet, or the one its fields describe) to the device with a
        /// fresh invoke id, and returns that id
        /// </summary>
        public byte EncodeAndSendConfirmedServicePacket()
        {
            BACnetManager mgr = route?.commChannel?.bacnetManager;
            if (mgr == null)
            {
                throw new ProgrammingException("m2991 - The out packet has no route to a comm channel");
            }
            APDUConfirmedService apdu = bacnetMessage as APDUConfirmedService;
            // && binds tighter than ||, so the request is rebuilt when no confirmed message is
            // set, or when the set one is for another service than confirmedService. A matching
            // message, such as the list element one from SetApplicationMessageFunction, is kept as
            // it is.
            if (apdu == null || confirmedService != null && apdu.serviceChoice != confirmedService.Value)
            {
                apdu = BuildConfirmedRequest();
            }
            // A fresh invoke id is allocated on every send, so a resend gets a new one. It
            // replaces the 0 the built request carries.
            invokeID = mgr.AllocateInvokeId(route);
            apdu.invokeID = invokeID;
            // Stored back so that Encode writes this APDU with the invoke id just set.
            bacnetMessage = apdu;
            mgr.Send(route, Encode());
            return invokeID;
        }
    }

    #endregion

    #region Diagnostics' packet helpers

    public partial class BACnetInPacket
    {
        /// <summary>
        /// How a response packet came back (RESPONSE_OK / RECEIVED_RESPONSE / GOOD and RESPONSE_TIMEOUT are other names for OK and TIMEOUT)
        /// </summary>
        public enum RESPONSE_STATUS
        {
            OK,
            TIMEOUT,
            ERROR_PACKET,
            UNDECODABLE,
            /// <summary>
            /// The aliases share values, so a switch cannot have a case for both OK and GOOD.
            /// ToString of such a value may give any of its names.
            /// </summary>
            RESPONSE_OK = OK,
            RECEIVED_RESPONSE = OK,
            RESPONSE_TIMEOUT = TIMEOUT,
            SUCCESS = OK, ERROR = ERROR_PACKET, BAD_PACKET = UNDECODABLE,
            NO_RESPONSE = TIMEOUT, PACKET_ERROR = ERROR_PACKET,
            GOOD = OK,
        }

        /// <summary>
        /// OK for a decoded reply, ERROR_PACKET for an Error, Reject or Abort PDU, UNDECODABLE if it did not decode
        /// </summary>
        public RESPONSE_STATUS decodeStatus
        {
            get
            {
                if (!decoded) return RESPONSE_STATUS.UNDECODABLE;
                // These are decoded packets that still count as failures. A BVLL-only packet
                // counts as OK.
                if (messageAPDU is APDUError || messageAPDU is APDURejectPDU || messageAPDU is APDUAbort) return RESPONSE_STATUS.ERROR_PACKET;
                return RESPONSE_STATUS.OK;
            }
        }

        /// <summary>
        /// The value of a ReadProperty-ACK as a number (e.g. an array's length read at index 0); ExceptionDiagFail if there is none
        /// </summary>
        public int GetIntFromPacket()
        {
            // For example, an array's length read at index 0.
            BACnetDatatype value = bacnetProperty?.GetBACnetApplicationData();
            if (value == null)
            {
                throw new ExceptionDiagFail("tpde01707 - Expected a number in " + this);
            }
            return value.ToInt();
        }
    }

    /// <summary>
    /// More of the diagnostics' field-by-field building: unconfirmed requests, deliberate errors (an undefined service, an
    /// oversized array index) and a service request encoded tag by tag (EncodeAPDUheader, EncodeContextTag..., FinalizeEncoding, SendPacket)
    /// </summary>
    public partial class BACnetOutPacket
    {
        public enum FORCED_ERRORS
        {
            NONE,
            UNDEFINED_SERVICE,
        }

        /// <summary>
        /// The service choice sent for FORCED_ERRORS.UNDEFINED_SERVICE (no BACnet service has it)
        /// </summary>
        public const byte UndefinedServiceChoice = 99;

        bool oversizeIndex;
        BuildBufferBase manualServiceRequest;

        public BACnetOutPacket(BACnetNode node, APDUConfirmedService.CONFIRMED_SERVICE service) : this(node)
        {
            confirmedService = service;
        }

        /// <summary>
        /// A ReadProperty request for the whole value
        /// </summary>
        public BACnetOutPacket(BACnetNode node, BACnetPropertyObjectIdentifier objectID, PROPERTY_ID propertyID) : this(node, objectID, propertyID, -1)
        {
        }

        /// <summary>
        /// Makes the packet an unconfirmed request of this service (Who-Is: for all devices; others: with no parameters)
        /// </summary>
        public void SetApplicationMessageFunction(APDUUnconfirmedService.UNCONFIRMED_SERVICE service)
        {
            confirmedService = null;
            if (service == APDUUnconfirmedService.UNCONFIRMED_SERVICE.WHO_IS)
            {
                bacnetMessage = new APDUUnconfirmedServiceRequestWhoIs();
            }
            else
            {
                bacnetMessage = new APDUUnconfirmedServiceRequestOther(service, new byte[0]);
            }
        }

        /// <summary>
        /// UNDEFINED_SERVICE: the request goes out with service choice UndefinedServiceChoice and no parameters
        /// </summary>
        public void ForceError(FORCED_ERRORS error)
        {
            if (error != FORCED_ERRORS.UNDEFINED_SERVICE) return;
            if (bacnetMessage is APDUUnconfirmedService)
            {
                bacnetMessage = new APDUUnconfirmedServiceRequestOther((APDUUnconfirmedService.UNCONFIRMED_SERVICE)UndefinedServiceChoice, new byte[0]);
            }
            else
            {
                bacnetMessage = new APDUConfirmedServiceRequestOther((APDUConfirmedService.CONFIRMED_SERVICE)UndefinedServiceChoice, new byte[0]);
                // With confirmedService null, EncodeAndSendPacket still routes this confirmed
                // message to EncodeAndSendConfirmedServicePacket, which keeps it instead of
                // rebuilding a valid request. It also skips the oversized-index branch.
                confirmedService = null;
            }
        }

        /// <summary>
        /// The ReadProperty array index goes out in 5 octets, one more than an Unsigned32 can have
        /// </summary>
        public void OversizeIndex()
        {
            oversizeIndex = true;
        }

        /// <summary>
        /// Sends the packet: a confirmed request as EncodeAndSendConfirmedServicePacket does (returning its invoke id), anything else
        /// as it is (returning 0)
        /// </summary>
        public byte EncodeAndSendPacket()
        {
            if (oversizeIndex && confirmedService == APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY)
            {
                BuildBufferBase b = new BuildBufferBase();
                objectID.EncodeContext(b, 0);
                BACnetDatatype.EncodeContextEnumerated(b, 1, (uint)propertyID.Value);
                // Tag 2 claims 5 octets: a zero octet, then the index as a 32-bit value. The
                // number fits an Unsigned32 but is one octet too long. A null index goes out as 0.
                BACnetTag.Encode(b, 2, true, 5);
                b.AddByte(0);
                b.AddUInt32(arrayIndex ?? 0);
                // This replaces any message already set. It is built with confirmedService's own
                // service, so EncodeAndSendConfirmedServicePacket sends it rather than rebuilding.
                bacnetMessage = new APDUConfirmedServiceRequestOther(confirmedService.Value, b.ToArray());
            }
            // Anything confirmed goes out with an invoke id. Only the unconfirmed path needs the
            // manager checked here.
            if (confirmedService != null || bacnetMessage is APDUConfirmedService)
            {
                return EncodeAndSendConfirmedServicePacket();
            }
            BACnetManager mgr = route?.commChannel?.bacnetManager;
            if (mgr == null)
            {
                throw new ProgrammingException("m2994 - The out packet has no route to a comm channel");
            }
            FinalizeUnconfirmedEncoding();
            SendUnconfirmed(mgr);
            return 0;
        }

        /// <summary>
        /// As EncodeAndSendConfirmedServicePacket(); the stopwatch, if any, is restarted as the request goes out
        /// </summary>
        public byte EncodeAndSendConfirmedServicePacket(System.Diagnostics.Stopwatch latencyStopwatch)
        {
            // Restarted before the request is built and encoded, so the time includes both.
            latencyStopwatch?.Restart();
            return EncodeAndSendConfirmedServicePacket();
        }

        /// <summary>
        /// Starts a service request encoded tag by tag (the APDU header itself is written when the packet is sent)
        /// </summary>
        public void EncodeAPDUheader()
        {
            manualServiceRequest = new BuildBufferBase();
        }

        public void EncodeContextTag(int tagNumber, BACnetPropertyObjectIdentifier objectID)
        {
            EncodeContextTag(tagNumber, objectID.objectID);
        }

        public void EncodeContextTag(int tagNumber, BACnetDatatypeObjectIdentifier objectID)
        {
            // The first tag starts the buffer if EncodeAPDUheader was not called.
            if (manualServiceRequest == null) EncodeAPDUheader();
            objectID.EncodeContext(manualServiceRequest, tagNumber);
        }

        public void EncodeContextTag(int tagNumber, PROPERTY_ID propertyID)
        {
            if (manualServiceRequest == null) EncodeAPDUheader();
            BACnetDatatype.EncodeContextEnumerated(manualServiceRequest, tagNumber, (uint)propertyID);
        }

        /// <summary>
        /// Ends a service request encoded tag by tag: it becomes the packet's confirmed (or unconfirmed) request. A datagram
        /// whose BVLL header was written by hand into bbuf gets its NPDU and its BVLL length instead.
        /// </summary>
        public void FinalizeEncoding()
        {
            // A hand-written BVLL header takes priority over any APDU set on the packet.
            if (bvlcInfo != null && bvlcInfo.started)
            {
                FinalizeRawEncoding();
                return;
            }
            if (confirmedService == null && bacnetMessage is APDUUnconfirmedService)
            {
                FinalizeUnconfirmedEncoding();
                return;
            }
            if (confirmedService == null)
            {
                throw new ProgrammingException("m2995 - No confirmed service set on the out packet");
            }
            // With no tags encoded, the request goes out with empty parameters.
            bacnetMessage = new APDUConfirmedServiceRequestOther(confirmedService.Value, (manualServiceRequest ?? new BuildBufferBase()).ToArray());
        }

        public byte SendPacket()
        {
            return EncodeAndSendPacket();
        }
    }

    #endregion
}
