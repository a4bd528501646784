// MessageType family, application layer: MessageType is the base of every NPDU body (APDUs here, network messages in
// NetworkMessages.cs). MessageTypeApp is the APDU base; MessageTypeApp.Decode(bbuf) reads one APDU (to the end of the buffer).
// Requests: APDUConfirmedService (ReadProperty, Other), APDUUnconfirmedService (WhoIs, IAm, WhoHas, IHave, COVnotification, Other).
// Replies: APDUSimpleAck, APDUComplexAck (ReadProperty), APDUSegmentAck, APDUError, APDURejectPDU, APDUAbort. Each has Encode(bbuf).
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibrary;
using static BACnetLibrary.BACnetEnums;

namespace BACnetLibrary
{
    /// <summary>
    /// The body of an NPDU: an APDU (MessageTypeApp) or a network layer message (MessageTypeNet)
    /// </summary>
    public abstract class MessageType
    {
        /// <summary>
        /// The packet this message arrived in (null for messages we build)
        /// </summary>
        public BACnetInPacket parentBACnetInPacket;

        /// <summary>
        /// Writes the message (for a network message: its contents after the NPCI, which carries the type)
        /// </summary>
        public abstract void Encode(BuildBufferBase bbuf);

        public byte[] ToBytes()
        {
            BuildBufferBase bbuf = new BuildBufferBase();
            Encode(bbuf);
            return bbuf.ToArray();
        }

        /// <summary>
        /// The encoded message on its own (as ToBytes; NPCI.Encode() is its twin)
        /// </summary>
        public byte[] Encode()
        {
            return ToBytes();
        }
    }

    /// <summary>
    /// Base of all APDUs
    /// </summary>
    public abstract partial class MessageTypeApp : MessageType
    {
        public abstract PDU_TYPE pduType { get; }

        /// <summary>
        /// True for the PDUs that answer a confirmed request (SimpleAck, ComplexAck, SegmentAck, Error, Reject, Abort)
        /// </summary>
        public virtual bool isReply
        {
            get { return false; }
        }

        /// <summary>
        /// Invoke ID for confirmed requests and replies; 0 for unconfirmed requests
        /// </summary>
        public byte invokeID;

        /// <summary>
        /// Decodes the APDU from bbuf.ptr to the end of the buffer
        /// </summary>
        public static MessageTypeApp Decode(BuildBufferBase bbuf)
        {
            // The first octet carries the PDU type in its high nibble and per-type flags in its
            // low nibble. It is read once here, and b0 is passed to the decoders that need the
            // flags, so they must not read it again. Example: 0x30 shifts right to 3, COMPLEX_ACK,
            // with neither the SEG nor the MOR flag set.
            byte b0 = BACnetTag.GetByte(bbuf);
            PDU_TYPE type = (PDU_TYPE)(b0 >> 4);
            MessageTypeApp apdu;
            switch (type)
            {
                case PDU_TYPE.CONFIRMED_SERVICE_REQUEST:
                    // Confirmed requests and complex acks receive b0 for their flag bits. The
                    // unconfirmed decoder does not, because that header has no flags and its next
                    // octet is already the service choice.
                    apdu = APDUConfirmedService.DecodeConfirmed(b0, bbuf);
                    break;
                case PDU_TYPE.UNCONFIRMED_SERVICE_REQUEST:
                    apdu = APDUUnconfirmedService.DecodeUnconfirmed(bbuf);
                    break;
                case PDU_TYPE.SIMPLE_ACK:
                    // A SimpleACK is just the invoke ID and then the service choice. C# evaluates
                    // arguments left to right, so the invoke ID octet is read first, as the wire
                    // order requires.
                    apdu = new APDUSimpleAck(BACnetTag.GetByte(bbuf), (APDUConfirmedService.CONFIRMED_SERVICE)BACnetTag.GetByte(bbuf));
                    break;
                case PDU_TYPE.COMPLEX_ACK:
                    apdu = APDUComplexAck.DecodeComplexAck(b0, bbuf);
                    break;
                case PDU_TYPE.SEGMENT_ACK:
                    APDUSegmentAck sa = new APDUSegmentAck();
                    // NAK is bit 0x02 and SRV is bit 0x01 of the first octet. The three octets
                    // after it are read in wire order: invoke ID, sequence number, actual window
                    // size.
                    sa.negativeAck = (b0 & 0x02) != 0;
                    sa.server = (b0 & 0x01) != 0;
                    sa.invokeID = BACnetTag.GetByte(bbuf);
                    sa.sequenceNumber = BACnetTag.GetByte(bbuf);
                    sa.actualWindowSize = BACnetTag.GetByte(bbuf);
                    apdu = sa;
                    break;
                case PDU_TYPE.ERROR:
                    apdu = APDUError.DecodeError(bbuf);
                    break;
                case PDU_TYPE.REJECT:
                    // Arguments are evaluated left to right, so the invoke ID octet is consumed
                    // before the reason octet.
                    apdu = new APDURejectPDU(BACnetTag.GetByte(bbuf), (APDURejectPDU.REJECT_REASON)BACnetTag.GetByte(bbuf));
                    break;
                case PDU_TYPE.ABORT:
                    // The invoke ID goes into a local first, so it is certainly consumed before
                    // the reason octet. The SRV flag comes from bit 0 of b0.
                    byte inv = BACnetTag.GetByte(bbuf);
                    apdu = new APDUAbort(inv, (MessageTypeApp.ABORT_REASON)BACnetTag.GetByte(bbuf), (b0 & 0x01) != 0);
                    break;
                default:
                    // Types 8 to 15 in the high nibble end here. The whole first octet is put in
                    // the message, so its flag bits are visible as well.
                    throw new ProtocolException(string.Format("m2960 - Unknown APDU type 0x{0:X2}", b0), null, ProtocolException.ExceptionType.Invalid);
            }
            return apdu;
        }

        /// <summary>
        /// Max-APDU-length-accepted code (clause 20.1.2.5) to octets: 0..5 -> 50, 128, 206, 480, 1024, 1476
        /// </summary>
        public static int MaxAPDUFromCode(int code)
        {
            // Only the low nibble is used, so a whole second header octet can be passed in.
            // Example: 0x35 gives code 5, which is 1476. Every code from 5 to 15 also falls to
            // 1476, so unlisted codes read as the largest size.
            switch (code & 0x0F)
            {
                case 0: return 50;
                case 1: return 128;
                case 2: return 206;
                case 3: return 480;
                case 4: return 1024;
                default: return 1476;
            }
        }

        /// <summary>
        /// Rounds down to the largest table size that fits. Examples: 500 gives 3 (480), 100 gives
        /// 0 (50), and anything from 1476 up gives 5. A size produced by MaxAPDUFromCode maps back
        /// to the same code, so decoded requests re-encode with their original code.
        /// </summary>
        public static int CodeFromMaxAPDU(int maxAPDU)
        {
            if (maxAPDU >= 1476) return 5;
            if (maxAPDU >= 1024) return 4;
            if (maxAPDU >= 480) return 3;
            if (maxAPDU >= 206) return 2;
            if (maxAPDU >= 128) return 1;
            return 0;
        }

        protected static byte[] RemainingBytes(BuildBufferBase bbuf)
        {
            // Takes every octet from ptr to the end of the buffer. Services kept raw store this,
            // so AddBytes can write them back unchanged. With ptr already at the end the array is
            // empty.
            return BACnetTag.GetBytes(bbuf, bbuf.bbuflen - bbuf.ptr);
        }

        protected static void ExpectEnd(BuildBufferBase bbuf, string what)
        {
            // The decoders of fully modelled services call this last, so trailing octets raise an
            // error instead of being lost on re-encode. Example: bbuflen 12 with ptr 10 reports 2
            // extra octets.
            if (bbuf.ptr != bbuf.bbuflen)
            {
                throw new ProtocolException("m2961 - " + what + " has " + (bbuf.bbuflen - bbuf.ptr) + " extra octets", null, ProtocolException.ExceptionType.Invalid);
            }
        }
    }

    #region Confirmed requests

    /// <summary>
    /// BACnet-Confirmed-Request-PDU header (clause 20.1.2) and base of the confirmed services
    /// </summary>
    public abstract partial class APDUConfirmedService : MessageTypeApp
    {
        /// <summary>
        /// These three flags are bits 0x08, 0x04 and 0x02 of the first header octet, in that order.
        /// </summary>
        public bool segmentedMessage;
        public bool moreFollows;
        public bool segmentedResponseAccepted;
        /// <summary>
        /// The 3-bit max-segments-accepted code (0 = unspecified)
        /// </summary>
        public byte maxSegmentsCode;
        /// <summary>
        /// Max APDU length accepted, octets
        /// </summary>
        public int maxAPDU = 1476;
        /// <summary>
        /// These two are on the wire only when segmentedMessage is set. Otherwise Encode skips them
        /// and DecodeConfirmed leaves them at 0.
        /// </summary>
        public byte sequenceNumber;
        public byte proposedWindowSize;

        /// <summary>
        /// Written as the octet right after the header. Each modelled subclass returns a fixed
        /// value; the raw Other class returns whatever was decoded.
        /// </summary>
        public abstract APDUConfirmedService.CONFIRMED_SERVICE serviceChoice { get; }

        public override PDU_TYPE pduType
        {
            get { return PDU_TYPE.CONFIRMED_SERVICE_REQUEST; }
        }

        protected abstract void EncodeServiceRequest(BuildBufferBase bbuf);

        public override void Encode(BuildBufferBase bbuf)
        {
            // The high nibble stays 0, which is the confirmed-request type; the flags fill the low
            // nibble.
            int b0 = 0x00;
            if (segmentedMessage) b0 |= 0x08;
            if (moreFollows) b0 |= 0x04;
            if (segmentedResponseAccepted) b0 |= 0x02;
            bbuf.AddByte(b0);
            // The max-segments code goes in bits 4 to 6 and the max-APDU code in the low nibble.
            // Example: maxSegmentsCode 2 with maxAPDU 1476 gives (2 << 4) | 5 = 0x25. A maxAPDU of
            // 1000 would be sent as code 3, that is 480 octets, because CodeFromMaxAPDU rounds
            // down.
            bbuf.AddByte(((maxSegmentsCode & 0x07) << 4) | CodeFromMaxAPDU(maxAPDU));
            bbuf.AddByte(invokeID);
            // The two segment fields sit between the invoke ID and the service choice.
            // DecodeConfirmed reads them at the same place, so the two orders must stay the same.
            if (segmentedMessage)
            {
                bbuf.AddByte(sequenceNumber);
                bbuf.AddByte(proposedWindowSize);
            }
            bbuf.AddByte((int)serviceChoice);
            // The subclass writes only the service parameters; everything before this line is the
            // shared header.
            EncodeServiceRequest(bbuf);
        }

        /// <summary>
        /// Receives the first octet, already read by MessageTypeApp.Decode. It reads the rest of
        /// the header, picks a decoder by service, and fills the header fields into whatever object
        /// that decoder returns.
        /// </summary>
        internal static APDUConfirmedService DecodeConfirmed(byte b0, BuildBufferBase bbuf)
        {
            bool seg = (b0 & 0x08) != 0;
            bool mor = (b0 & 0x04) != 0;
            bool sa = (b0 & 0x02) != 0;
            // Wire order after the first octet: the max-segments/max-APDU octet, the invoke ID,
            // then the sequence number and proposed window only when SEG is set, and then the
            // service choice.
            byte b1 = BACnetTag.GetByte(bbuf);
            byte inv = BACnetTag.GetByte(bbuf);
            byte seq = 0;
            byte win = 0;
            if (seg)
            {
                seq = BACnetTag.GetByte(bbuf);
                win = BACnetTag.GetByte(bbuf);
            }
            APDUConfirmedService.CONFIRMED_SERVICE service = (APDUConfirmedService.CONFIRMED_SERVICE)BACnetTag.GetByte(bbuf);
            APDUConfirmedService req;
            // Only whole, unsegmented requests are parsed. A segment carries just part of the
            // service parameters, so segments and every unlisted service fall through to the raw
            // form.
            if (service == APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY && !seg)
            {
                req = APDUConfirmedServiceRequestReadProperty.DecodeRequest(bbuf);
            }
            else if (service == APDUConfirmedService.CONFIRMED_SERVICE.CONFIRMED_COV_NOTIFICATION && !seg)
            {
                req = APDUconfirmedServiceRequestCOVnotification.DecodeRequest(bbuf);
            }
            else if (service == APDUConfirmedService.CONFIRMED_SERVICE.CONFIRMED_EVENT_NOTIFICATION && !seg)
            {
                req = APDUconfirmedServiceEventNotification.DecodeRequest(bbuf);
            }
            else
            {
                // RemainingBytes consumes the rest of the buffer, so the raw request re-encodes
                // byte for byte and needs no end check.
                req = new APDUConfirmedServiceRequestOther(service, RemainingBytes(bbuf));
            }
            // The service decoders build their objects without any header data, so the header
            // fields are filled in here afterwards. For example, the ReadProperty decoder creates
            // its object with invoke ID 0, and the real invoke ID overwrites that below.
            req.segmentedMessage = seg;
            req.moreFollows = mor;
            req.segmentedResponseAccepted = sa;
            req.maxSegmentsCode = (byte)((b1 >> 4) & 0x07);
            // Stored as an octet count rather than as the code. Because it is a table value,
            // Encode turns it back into the same code.
            req.maxAPDU = MaxAPDUFromCode(b1 & 0x0F);
            req.invokeID = inv;
            req.sequenceNumber = seq;
            req.proposedWindowSize = win;
            return req;
        }

        public override string ToString()
        {
            return serviceChoice + " request, invoke " + invokeID;
        }
    }

    /// <summary>
    /// ReadProperty-Request (15.5.1.1): [0] objectIdentifier, [1] propertyIdentifier, [2] propertyArrayIndex OPTIONAL
    /// </summary>
    public class APDUConfirmedServiceRequestReadProperty : APDUConfirmedService
    {
        public PROPERTY_ID propertyID;
        /// <summary>
        /// Null means no [2] propertyArrayIndex is on the wire. Index 0 is a real index and is
        /// encoded.
        /// </summary>
        public uint? arrayIndex;

        public APDUConfirmedServiceRequestReadProperty(byte invokeID, BACnetDatatypeObjectIdentifier objectID, PROPERTY_ID propertyID, uint? arrayIndex = null)
        {
            this.invokeID = invokeID;
            this.objectID = objectID;
            this.propertyID = propertyID;
            this.arrayIndex = arrayIndex;
        }

        public override APDUConfirmedService.CONFIRMED_SERVICE serviceChoice
        {
            get { return APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY; }
        }

        protected override void EncodeServiceRequest(BuildBufferBase bbuf)
        {
            // Context tags 0, 1 and the optional 2 are written in that order, and DecodeRequest
            // reads them in the same order.
            objectID.EncodeContext(bbuf, 0);
            BACnetDatatype.EncodeContextEnumerated(bbuf, 1, (uint)propertyID);
            if (arrayIndex != null)
            {
                BACnetDatatype.EncodeContextUnsigned(bbuf, 2, arrayIndex.Value);
            }
        }

        internal static APDUConfirmedServiceRequestReadProperty DecodeRequest(BuildBufferBase bbuf)
        {
            BACnetDatatypeObjectIdentifier oid = BACnetDatatype.DecodeContextObjectIdentifier(bbuf, 0);
            PROPERTY_ID pid = (PROPERTY_ID)BACnetDatatype.DecodeContextEnumerated(bbuf, 1);
            uint? idx = null;
            // The optional index is found by peeking for context tag 2. When it is absent, idx
            // stays null and the next check expects the end.
            if (BACnetTag.NextIsContext(bbuf, 2))
            {
                idx = BACnetDatatype.DecodeContextUnsigned(bbuf, 2);
            }
            ExpectEnd(bbuf, "ReadProperty-Request");
            // Invoke ID 0 is only a placeholder. DecodeConfirmed sets the real invoke ID and the
            // other header fields after this returns.
            return new APDUConfirmedServiceRequestReadProperty(0, oid, pid, idx);
        }

        public override string ToString()
        {
            return "ReadProperty " + objectID + " " + EnumToDescription(propertyID) + (arrayIndex != null ? "[" + arrayIndex + "]" : "") + ", invoke " + invokeID;
        }
    }

    /// <summary>
    /// Any other confirmed service (or a segment of one), kept as its encoded service request
    /// </summary>
    public class APDUConfirmedServiceRequestOther : APDUConfirmedService
    {
        /// <summary>
        /// Holds the decoded service choice, so serviceChoice can report any value, including
        /// services with no class of their own.
        /// </summary>
        APDUConfirmedService.CONFIRMED_SERVICE service;
        public byte[] serviceRequest;

        public APDUConfirmedServiceRequestOther(APDUConfirmedService.CONFIRMED_SERVICE service, byte[] serviceRequest)
        {
            this.service = service;
            this.serviceRequest = serviceRequest;
        }

        public override APDUConfirmedService.CONFIRMED_SERVICE serviceChoice
        {
            get { return service; }
        }

        protected override void EncodeServiceRequest(BuildBufferBase bbuf)
        {
            // The stored octets are written verbatim after the header. For a segment, they are
            // just that segment's share of the parameters.
            bbuf.AddBytes(serviceRequest);
        }
    }

    #endregion

    #region Unconfirmed requests

    /// <summary>
    /// BACnet-Unconfirmed-Request-PDU (clause 20.1.3) and base of the unconfirmed services
    /// </summary>
    public abstract partial class APDUUnconfirmedService : MessageTypeApp
    {
        public abstract APDUUnconfirmedService.UNCONFIRMED_SERVICE serviceChoice { get; }

        public override PDU_TYPE pduType
        {
            get { return PDU_TYPE.UNCONFIRMED_SERVICE_REQUEST; }
        }

        protected abstract void EncodeServiceRequest(BuildBufferBase bbuf);

        public override void Encode(BuildBufferBase bbuf)
        {
            // 0x10 is PDU type 1 in the high nibble with no flags. An unconfirmed request has no
            // invoke ID, max-APDU or segment fields, so the service choice follows at once.
            bbuf.AddByte(0x10);
            bbuf.AddByte((int)serviceChoice);
            EncodeServiceRequest(bbuf);
        }

        internal static APDUUnconfirmedService DecodeUnconfirmed(BuildBufferBase bbuf)
        {
            // MessageTypeApp.Decode has already consumed the first APDU octet, so the next octet
            // is the service choice.
            APDUUnconfirmedService.UNCONFIRMED_SERVICE service = (APDUUnconfirmedService.UNCONFIRMED_SERVICE)BACnetTag.GetByte(bbuf);
            switch (service)
            {
                case APDUUnconfirmedService.UNCONFIRMED_SERVICE.WHO_IS:
                    return APDUUnconfirmedServiceRequestWhoIs.DecodeRequest(bbuf);
                case APDUUnconfirmedService.UNCONFIRMED_SERVICE.I_AM:
                    return APDUUnconfirmedServiceRequestIAm.DecodeRequest(bbuf);
                case APDUUnconfirmedService.UNCONFIRMED_SERVICE.WHO_HAS:
                    return APDUUnconfirmedServiceRequestWhoHas.DecodeRequest(bbuf);
                case APDUUnconfirmedService.UNCONFIRMED_SERVICE.I_HAVE:
                    return APDUUnconfirmedServiceRequestIHave.DecodeRequest(bbuf);
                case APDUUnconfirmedService.UNCONFIRMED_SERVICE.UNCONFIRMED_COV_NOTIFICATION:
                    return APDUunconfirmedServiceRequestCOVnotification.DecodeRequest(bbuf);
                case APDUUnconfirmedService.UNCONFIRMED_SERVICE.UNCONFIRMED_EVENT_NOTIFICATION:
                    return APDUunconfirmedServiceRequestEventNotification.DecodeRequest(bbuf);
                default:
                    // An unlisted service keeps the rest of the buffer raw, which leaves nothing
                    // for an end check.
                    return new APDUUnconfirmedServiceRequestOther(service, RemainingBytes(bbuf));
            }
        }

        public override string ToString()
        {
            return serviceChoice.ToString();
        }
    }

    /// <summary>
    /// Who-Is (16.10): [0] low limit, [1] high limit, both or neither
    /// </summary>
    public partial class APDUUnconfirmedServiceRequestWhoIs : APDUUnconfirmedServiceRequest
    {
        /// <summary>
        /// Both null means the request covers every device. The constructor and Encode keep the two
        /// limits paired.
        /// </summary>
        public uint? lowLimit;
        public uint? highLimit;

        public APDUUnconfirmedServiceRequestWhoIs()
        {
        }

        public APDUUnconfirmedServiceRequestWhoIs(uint? lowLimit, uint? highLimit)
        {
            // A request with exactly one limit is refused here. The public fields can still be set
            // one at a time, and in that case Encode writes neither limit.
            if ((lowLimit == null) != (highLimit == null))
            {
                throw new ProgrammingException("m2962 - Who-Is needs both limits or neither", null);
            }
            this.lowLimit = lowLimit;
            this.highLimit = highLimit;
        }

        public override APDUUnconfirmedService.UNCONFIRMED_SERVICE serviceChoice
        {
            get { return APDUUnconfirmedService.UNCONFIRMED_SERVICE.WHO_IS; }
        }

        protected override void EncodeServiceRequest(BuildBufferBase bbuf)
        {
            // Writes [0] and [1] only as a pair. With no limits the service request is empty, and
            // the whole APDU is just two octets.
            if (lowLimit != null && highLimit != null)
            {
                BACnetDatatype.EncodeContextUnsigned(bbuf, 0, lowLimit.Value);
                BACnetDatatype.EncodeContextUnsigned(bbuf, 1, highLimit.Value);
            }
        }

        internal static APDUUnconfirmedServiceRequestWhoIs DecodeRequest(BuildBufferBase bbuf)
        {
            APDUUnconfirmedServiceRequestWhoIs w = new APDUUnconfirmedServiceRequestWhoIs();
            // Any octet left after the service choice means the limits are present, and then both
            // [0] and [1] must decode.
            if (bbuf.ptr < bbuf.bbuflen)
            {
                w.lowLimit = BACnetDatatype.DecodeContextUnsigned(bbuf, 0);
                w.highLimit = BACnetDatatype.DecodeContextUnsigned(bbuf, 1);
                // Both limits are compared with BACNET_MAX_INSTANCE. Either one above it makes the
                // request invalid.
                if (w.lowLimit > BACNET_MAX_INSTANCE || w.highLimit > BACNET_MAX_INSTANCE)
                {
                    throw new ProtocolException("m2963 - Who-Is limit out of range", null, ProtocolException.ExceptionType.Invalid);
                }
            }
            ExpectEnd(bbuf, "Who-Is");
            return w;
        }

        /// <summary>
        /// True if a device with this instance should answer
        /// </summary>
        public bool Matches(uint instance)
        {
            // With no limits, every instance matches. Otherwise the range is inclusive at both
            // ends: limits 100..200 match 100 and 200 but not 201.
            return lowLimit == null || (instance >= lowLimit && instance <= highLimit);
        }

        public override string ToString()
        {
            if (lowLimit == null) return "Who-Is";
            return "Who-Is " + lowLimit + ".." + highLimit;
        }
    }

    /// <summary>
    /// I-Am (16.1): I-Am Device Identifier, Max APDU Length Accepted, Segmentation Supported, Vendor ID (all application-tagged)
    /// </summary>
    public class APDUUnconfirmedServiceRequestIAm : APDUUnconfirmedServiceRequest
    {
        public BACnetPropertyObjectIdentifier deviceIdentifier;
        public int maxAPDU;
        public BACnetPropertySegmentation segmentation;
        public VendorID vendorID;

        /// <summary>
        /// An I-Am for device instance deviceInstance (max APDU 1476, no segmentation, vendor 0), to go out in pkt
        /// </summary>
        public APDUUnconfirmedServiceRequestIAm(BACnetOutPacket pkt, int deviceInstance)
            : this(new BACnetPropertyObjectIdentifier(OBJECT_TYPE.OBJECT_DEVICE, (uint)deviceInstance), 1476,
                new BACnetPropertySegmentation(BACnetPropertySegmentation.SEGMENTATION.NO_SEGMENTATION), (VendorID)0)
        {
        }

        public APDUUnconfirmedServiceRequestIAm(BACnetPropertyObjectIdentifier deviceIdentifier, int maxAPDU, BACnetPropertySegmentation segmentation, VendorID vendorID)
        {
            this.deviceIdentifier = deviceIdentifier;
            this.maxAPDU = maxAPDU;
            this.segmentation = segmentation;
            this.vendorID = vendorID;
        }

        public override APDUUnconfirmedService.UNCONFIRMED_SERVICE serviceChoice
        {
            get { return APDUUnconfirmedService.UNCONFIRMED_SERVICE.I_AM; }
        }

        /// <summary>
        /// I-Am keeps its identifier inside deviceIdentifier, so the shared objectID property is
        /// mapped onto it. Setting objectID replaces deviceIdentifier with a new wrapper around the
        /// given value.
        /// </summary>
        public override BACnetDatatypeObjectIdentifier objectID
        {
            get { return deviceIdentifier.objectID; }
            set { deviceIdentifier = new BACnetPropertyObjectIdentifier(value); }
        }

        /// <summary>
        /// Max_APDU_Length_Accepted as a property (as the device object holds it)
        /// </summary>
        public BACnetPropertyWithSingleValue maxAPDUlen
        {
            // A new property object is built from the int field on every read, so changes made to
            // the returned object do not reach maxAPDU.
            get { return new BACnetPropertyWithSingleValue(PROPERTY_ID.PROP_MAX_APDU_LENGTH_ACCEPTED, new BACnetDatatypeUnsigned((uint)maxAPDU)); }
        }

        public BACnetPropertySegmentation segmentationSupported
        {
            get { return segmentation; }
        }

        public uint deviceInstance
        {
            // Read through deviceIdentifier, so it follows any later set of objectID.
            get { return deviceIdentifier.objectInstance; }
        }

        protected override void EncodeServiceRequest(BuildBufferBase bbuf)
        {
            // Four application-tagged values in a fixed order, unlike the context-tagged services
            // in this file. DecodeRequest reads them in the same order.
            deviceIdentifier.objectID.Encode(bbuf);
            BACnetDatatype.EncodeApplicationUnsigned(bbuf, (uint)maxAPDU);
            BACnetDatatype.EncodeApplicationEnumerated(bbuf, (uint)segmentation.segmentation);
            BACnetDatatype.EncodeApplicationUnsigned(bbuf, (uint)vendorID);
        }

        internal static APDUUnconfirmedServiceRequestIAm DecodeRequest(BuildBufferBase bbuf)
        {
            // Each DecodeApplication<T> reads the next application-tagged value as T. The order is
            // fixed: identifier, max APDU, segmentation, vendor. ExpectEnd then rejects a fifth
            // value.
            BACnetDatatypeObjectIdentifier oid = BACnetDatatype.DecodeApplication<BACnetDatatypeObjectIdentifier>(bbuf);
            BACnetDatatypeUnsigned max = BACnetDatatype.DecodeApplication<BACnetDatatypeUnsigned>(bbuf);
            BACnetDatatypeEnumerated seg = BACnetDatatype.DecodeApplication<BACnetDatatypeEnumerated>(bbuf);
            BACnetDatatypeUnsigned vid = BACnetDatatype.DecodeApplication<BACnetDatatypeUnsigned>(bbuf);
            ExpectEnd(bbuf, "I-Am");
            // max.value is cast to int, and the segmentation and vendor values to their enum
            // types, with no range check here.
            return new APDUUnconfirmedServiceRequestIAm(new BACnetPropertyObjectIdentifier(oid), (int)max.value,
                new BACnetPropertySegmentation((BACnetPropertySegmentation.SEGMENTATION)seg.value), (VendorID)vid.value);
        }

        public override string ToString()
        {
            return string.Format("I-Am {0} maxAPDU {1} {2} vendor {3}", deviceIdentifier.objectID, maxAPDU, segmentation, (uint)vendorID);
        }
    }

    /// <summary>
    /// Who-Has (16.9): [0] low, [1] high (optional, both or neither), then [2] objectIdentifier or [3] objectName
    /// </summary>
    public class APDUUnconfirmedServiceRequestWhoHas : APDUUnconfirmedServiceRequest
    {
        /// <summary>
        /// Paired like the Who-Is limits: both null means no range is sent.
        /// </summary>
        public uint? lowLimit;
        public uint? highLimit;
        /// <summary>
        /// Used only when objectID is null. The request names its object one way or the other.
        /// </summary>
        public string objectName;

        public APDUUnconfirmedServiceRequestWhoHas(uint? lowLimit, uint? highLimit, BACnetDatatypeObjectIdentifier objectID, string objectName)
        {
            this.lowLimit = lowLimit;
            this.highLimit = highLimit;
            this.objectID = objectID;
            this.objectName = objectName;
        }

        public override APDUUnconfirmedService.UNCONFIRMED_SERVICE serviceChoice
        {
            get { return APDUUnconfirmedService.UNCONFIRMED_SERVICE.WHO_HAS; }
        }

        protected override void EncodeServiceRequest(BuildBufferBase bbuf)
        {
            // A limit pair is written only when both limits are set.
            if (lowLimit != null && highLimit != null)
            {
                BACnetDatatype.EncodeContextUnsigned(bbuf, 0, lowLimit.Value);
                BACnetDatatype.EncodeContextUnsigned(bbuf, 1, highLimit.Value);
            }
            // When both are set, objectID wins. When objectID is null the name is written under
            // [3] instead, so exactly one of the two is always sent.
            if (objectID != null)
            {
                objectID.EncodeContext(bbuf, 2);
            }
            else
            {
                new BACnetDatatypeCharacterString(objectName).EncodeContext(bbuf, 3);
            }
        }

        internal static APDUUnconfirmedServiceRequestWhoHas DecodeRequest(BuildBufferBase bbuf)
        {
            uint? low = null;
            uint? high = null;
            // A context tag 0 in front means the optional range is present, and then [1] must
            // follow it.
            if (BACnetTag.NextIsContext(bbuf, 0))
            {
                low = BACnetDatatype.DecodeContextUnsigned(bbuf, 0);
                high = BACnetDatatype.DecodeContextUnsigned(bbuf, 1);
            }
            BACnetDatatypeObjectIdentifier oid = null;
            string name = null;
            // The object comes either as a [2] identifier or, when tag 2 is not next, as whatever
            // the [3] string decoder reads.
            if (BACnetTag.NextIsContext(bbuf, 2))
            {
                oid = BACnetDatatype.DecodeContextObjectIdentifier(bbuf, 2);
            }
            else
            {
                name = BACnetDatatype.DecodeContextCharacterString(bbuf, 3).value;
            }
            ExpectEnd(bbuf, "Who-Has");
            return new APDUUnconfirmedServiceRequestWhoHas(low, high, oid, name);
        }

        public override string ToString()
        {
            string s = "Who-Has " + (objectID != null ? objectID.ToString() : "\"" + objectName + "\"");
            if (lowLimit != null) s += " in " + lowLimit + ".." + highLimit;
            return s;
        }
    }

    /// <summary>
    /// I-Have (16.8): Device Identifier, Object Identifier, Object Name (all application-tagged)
    /// </summary>
    public class APDUUnconfirmedServiceRequestIHave : APDUUnconfirmedServiceRequest
    {
        public BACnetDatatypeObjectIdentifier deviceID;
        public string objectName;

        public APDUUnconfirmedServiceRequestIHave(BACnetDatatypeObjectIdentifier deviceID, BACnetDatatypeObjectIdentifier objectID, string objectName)
        {
            this.deviceID = deviceID;
            this.objectID = objectID;
            this.objectName = objectName;
        }

        public override APDUUnconfirmedService.UNCONFIRMED_SERVICE serviceChoice
        {
            get { return APDUUnconfirmedService.UNCONFIRMED_SERVICE.I_HAVE; }
        }

        protected override void EncodeServiceRequest(BuildBufferBase bbuf)
        {
            // Three application-tagged values in a fixed order: device, object, name.
            // DecodeRequest expects the same order and nothing after it.
            deviceID.Encode(bbuf);
            objectID.Encode(bbuf);
            new BACnetDatatypeCharacterString(objectName).Encode(bbuf);
        }

        internal static APDUUnconfirmedServiceRequestIHave DecodeRequest(BuildBufferBase bbuf)
        {
            BACnetDatatypeObjectIdentifier dev = BACnetDatatype.DecodeApplication<BACnetDatatypeObjectIdentifier>(bbuf);
            BACnetDatatypeObjectIdentifier obj = BACnetDatatype.DecodeApplication<BACnetDatatypeObjectIdentifier>(bbuf);
            BACnetDatatypeCharacterString name = BACnetDatatype.DecodeApplication<BACnetDatatypeCharacterString>(bbuf);
            ExpectEnd(bbuf, "I-Have");
            return new APDUUnconfirmedServiceRequestIHave(dev, obj, name.value);
        }

        public override string ToString()
        {
            return "I-Have " + deviceID + " has " + objectID + " \"" + objectName + "\"";
        }
    }

    /// <summary>
    /// UnconfirmedCOVNotification (13.14.2 / 16.?): [0] subscriberProcessIdentifier, [1] initiatingDeviceIdentifier,
    /// [2] monitoredObjectIdentifier (objectID), [3] timeRemaining, [4] listOfValues (BACnetPropertyValue)
    /// </summary>
    public partial class APDUunconfirmedServiceRequestCOVnotification : APDUUnconfirmedServiceRequest
    {
        public uint subscriberProcessIdentifier;
        public BACnetDatatypeObjectIdentifier initiatingDeviceIdentifier;
        public uint timeRemaining;
        public List<BACnetProperty> listOfValues = new List<BACnetProperty>();

        public APDUunconfirmedServiceRequestCOVnotification(uint subscriberProcessIdentifier, BACnetDatatypeObjectIdentifier initiatingDeviceIdentifier,
            BACnetDatatypeObjectIdentifier objectID, uint timeRemaining, List<BACnetProperty> listOfValues)
        {
            this.subscriberProcessIdentifier = subscriberProcessIdentifier;
            this.initiatingDeviceIdentifier = initiatingDeviceIdentifier;
            this.objectID = objectID;
            this.timeRemaining = timeRemaining;
            // A null list becomes an empty one, so the foreach in Encode and the Select in
            // ToString always have a list to work on.
            this.listOfValues = listOfValues ?? new List<BACnetProperty>();
        }

        public override APDUUnconfirmedService.UNCONFIRMED_SERVICE serviceChoice
        {
            get { return APDUUnconfirmedService.UNCONFIRMED_SERVICE.UNCONFIRMED_COV_NOTIFICATION; }
        }

        protected override void EncodeServiceRequest(BuildBufferBase bbuf)
        {
            // Tags [0] to [3] are primitive context values. [4] brackets the property values
            // between an opening and a closing tag; an empty list still writes both brackets.
            BACnetDatatype.EncodeContextUnsigned(bbuf, 0, subscriberProcessIdentifier);
            initiatingDeviceIdentifier.EncodeContext(bbuf, 1);
            objectID.EncodeContext(bbuf, 2);
            BACnetDatatype.EncodeContextUnsigned(bbuf, 3, timeRemaining);
            BACnetTag.EncodeOpening(bbuf, 4);
            foreach (BACnetProperty p in listOfValues)
            {
                EncodePropertyValue(bbuf, p);
            }
            BACnetTag.EncodeClosing(bbuf, 4);
        }

        /// <summary>
        /// BACnetPropertyValue: [0] propertyIdentifier, [1] propertyArrayIndex OPTIONAL, [2] value, [3] priority OPTIONAL
        /// </summary>
        public static void EncodePropertyValue(BuildBufferBase bbuf, BACnetProperty p)
        {
            // [0] and the optional [1] come before the value. The value sits inside [2] brackets
            // because it can be several application values, and the optional [3] priority follows.
            // DecodePropertyValue reads exactly this layout.
            BACnetDatatype.EncodeContextEnumerated(bbuf, 0, (uint)p.propertyID);
            if (p.arrayIndex != null)
            {
                BACnetDatatype.EncodeContextUnsigned(bbuf, 1, p.arrayIndex.Value);
            }
            BACnetTag.EncodeOpening(bbuf, 2);
            // p.Encode writes the property's own value or values as application-tagged data
            // between the brackets.
            p.Encode(bbuf);
            BACnetTag.EncodeClosing(bbuf, 2);
            if (p.priority != null)
            {
                BACnetDatatype.EncodeContextUnsigned(bbuf, 3, p.priority.Value);
            }
        }

        public static BACnetProperty DecodePropertyValue(BuildBufferBase bbuf)
        {
            // Mirror of EncodePropertyValue. The optional [1] and [3] are found by peeking at the
            // next context tag.
            PROPERTY_ID pid = (PROPERTY_ID)BACnetDatatype.DecodeContextEnumerated(bbuf, 0);
            uint? idx = null;
            if (BACnetTag.NextIsContext(bbuf, 1))
            {
                idx = BACnetDatatype.DecodeContextUnsigned(bbuf, 1);
            }
            BACnetTag.ExpectOpening(bbuf, 2);
            // Reads the application values inside the [2] brackets. BACnetProperty.Factory then
            // picks the property class for pid and gives it the values and the index.
            List<BACnetDatatype> values = BACnetDatatype.DecodeApplicationList(bbuf, 2);
            BACnetTag.ExpectClosing(bbuf, 2);
            BACnetProperty p = BACnetProperty.Factory(pid, idx, values);
            if (BACnetTag.NextIsContext(bbuf, 3))
            {
                p.priority = BACnetDatatype.DecodeContextUnsigned(bbuf, 3);
            }
            return p;
        }

        internal static APDUunconfirmedServiceRequestCOVnotification DecodeRequest(BuildBufferBase bbuf)
        {
            uint spi = BACnetDatatype.DecodeContextUnsigned(bbuf, 0);
            BACnetDatatypeObjectIdentifier dev = BACnetDatatype.DecodeContextObjectIdentifier(bbuf, 1);
            BACnetDatatypeObjectIdentifier obj = BACnetDatatype.DecodeContextObjectIdentifier(bbuf, 2);
            uint tr = BACnetDatatype.DecodeContextUnsigned(bbuf, 3);
            BACnetTag.ExpectOpening(bbuf, 4);
            List<BACnetProperty> list = new List<BACnetProperty>();
            // Property values are read until closing tag 4 is next, so an opening tag followed
            // directly by its closing tag gives an empty list.
            while (!BACnetTag.NextIsClosing(bbuf, 4))
            {
                list.Add(DecodePropertyValue(bbuf));
            }
            BACnetTag.ExpectClosing(bbuf, 4);
            // The closing tag 4 must be the last octet of the service request.
            ExpectEnd(bbuf, "UnconfirmedCOVNotification");
            return new APDUunconfirmedServiceRequestCOVnotification(spi, dev, obj, tr, list);
        }

        public override string ToString()
        {
            return "Unconfirmed COV " + objectID + " from " + initiatingDeviceIdentifier + ": " + string.Join("; ", listOfValues.Select(p => p.ToStringWithName()));
        }
    }

    /// <summary>
    /// Any other unconfirmed service, kept as its encoded service request
    /// </summary>
    public class APDUUnconfirmedServiceRequestOther : APDUUnconfirmedServiceRequest
    {
        /// <summary>
        /// Same as the confirmed Other class: any unconfirmed service choice, stored as decoded.
        /// </summary>
        APDUUnconfirmedService.UNCONFIRMED_SERVICE service;
        public byte[] serviceRequest;

        public APDUUnconfirmedServiceRequestOther(APDUUnconfirmedService.UNCONFIRMED_SERVICE service, byte[] serviceRequest)
        {
            this.service = service;
            this.serviceRequest = serviceRequest;
        }

        public override APDUUnconfirmedService.UNCONFIRMED_SERVICE serviceChoice
        {
            get { return service; }
        }

        protected override void EncodeServiceRequest(BuildBufferBase bbuf)
        {
            // Written verbatim after the 0x10 octet and the service choice.
            bbuf.AddBytes(serviceRequest);
        }
    }

    #endregion

    #region Replies

    /// <summary>
    /// A SimpleACK carries only the invoke ID and the acknowledged service choice; it has no
    /// parameters.
    /// </summary>
    public class APDUSimpleAck : MessageTypeApp
    {
        public APDUConfirmedService.CONFIRMED_SERVICE serviceChoice;

        public APDUSimpleAck(byte invokeID, APDUConfirmedService.CONFIRMED_SERVICE serviceChoice)
        {
            this.invokeID = invokeID;
            this.serviceChoice = serviceChoice;
        }

        public override PDU_TYPE pduType
        {
            get { return PDU_TYPE.SIMPLE_ACK; }
        }

        public override bool isReply
        {
            get { return true; }
        }

        public override void Encode(BuildBufferBase bbuf)
        {
            // PDU type 2 in the high nibble with no flags, so the whole APDU is three octets.
            bbuf.AddByte(0x20);
            bbuf.AddByte(invokeID);
            bbuf.AddByte((int)serviceChoice);
        }

        public override string ToString()
        {
            return "SimpleAck " + serviceChoice + ", invoke " + invokeID;
        }
    }

    /// <summary>
    /// BACnet-ComplexACK-PDU (20.1.5). A segmented ack, or a service other than ReadProperty, keeps its service data raw.
    /// </summary>
    public partial class APDUComplexAck : MessageTypeApp
    {
        public APDUConfirmedService.CONFIRMED_SERVICE serviceChoice;
        public bool segmentedMessage;
        public bool moreFollows;
        public byte sequenceNumber;
        public byte proposedWindowSize;
        /// <summary>
        /// Raw service-ack octets. The subclasses that override EncodeServiceAck pass null here and
        /// write their own octets.
        /// </summary>
        public byte[] serviceAck;

        public APDUComplexAck(byte invokeID, APDUConfirmedService.CONFIRMED_SERVICE serviceChoice, byte[] serviceAck)
        {
            this.invokeID = invokeID;
            this.serviceChoice = serviceChoice;
            this.serviceAck = serviceAck;
        }

        public override PDU_TYPE pduType
        {
            get { return PDU_TYPE.COMPLEX_ACK; }
        }

        public override bool isReply
        {
            get { return true; }
        }

        /// <summary>
        /// The base behaviour writes serviceAck verbatim. APDUComplexAckReadProperty overrides this
        /// and builds the octets from its fields instead.
        /// </summary>
        protected virtual void EncodeServiceAck(BuildBufferBase bbuf)
        {
            bbuf.AddBytes(serviceAck);
        }

        public override void Encode(BuildBufferBase bbuf)
        {
            // PDU type 3, with SEG 0x08 and MOR 0x04 as in the confirmed request. A ComplexACK has
            // no SA flag and no max-segments/max-APDU octet, so the invoke ID follows straight
            // after.
            int b0 = 0x30;
            if (segmentedMessage) b0 |= 0x08;
            if (moreFollows) b0 |= 0x04;
            bbuf.AddByte(b0);
            bbuf.AddByte(invokeID);
            if (segmentedMessage)
            {
                bbuf.AddByte(sequenceNumber);
                bbuf.AddByte(proposedWindowSize);
            }
            bbuf.AddByte((int)serviceChoice);
            EncodeServiceAck(bbuf);
        }

        /// <summary>
        /// Receives the first octet already read by Decode. It then reads the invoke ID, the two
        /// segment octets when SEG is set, and the service choice, in that order.
        /// </summary>
        internal static APDUComplexAck DecodeComplexAck(byte b0, BuildBufferBase bbuf)
        {
            bool seg = (b0 & 0x08) != 0;
            bool mor = (b0 & 0x04) != 0;
            byte inv = BACnetTag.GetByte(bbuf);
            byte seq = 0;
            byte win = 0;
            if (seg)
            {
                seq = BACnetTag.GetByte(bbuf);
                win = BACnetTag.GetByte(bbuf);
            }
            APDUConfirmedService.CONFIRMED_SERVICE service = (APDUConfirmedService.CONFIRMED_SERVICE)BACnetTag.GetByte(bbuf);
            APDUComplexAck ack;
            // As with requests, only unsegmented acks are parsed. GetEventInformation and
            // GetAlarmSummary get classes of their own but still hold their octets raw.
            if (service == APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY && !seg)
            {
                ack = APDUComplexAckReadProperty.DecodeAck(inv, bbuf);
            }
            else if (service == APDUConfirmedService.CONFIRMED_SERVICE.GET_EVENT_INFORMATION && !seg)
            {
                ack = new APDUComplexAckGetEventInformation(inv, RemainingBytes(bbuf));
            }
            else if (service == APDUConfirmedService.CONFIRMED_SERVICE.GET_ALARM_SUMMARY && !seg)
            {
                ack = new APDUComplexAckInGetAlarmSummary(inv, RemainingBytes(bbuf));
            }
            else
            {
                ack = new APDUComplexAck(inv, service, RemainingBytes(bbuf));
            }
            // Set after construction because the ack decoders build their objects from the service
            // data alone.
            ack.segmentedMessage = seg;
            ack.moreFollows = mor;
            ack.sequenceNumber = seq;
            ack.proposedWindowSize = win;
            return ack;
        }

        public override string ToString()
        {
            return "ComplexAck " + serviceChoice + ", invoke " + invokeID + (segmentedMessage ? " (segment " + sequenceNumber + ")" : "");
        }
    }

    /// <summary>
    /// ReadProperty-ACK (15.5.1.3): [0] objectIdentifier, [1] propertyIdentifier, [2] propertyArrayIndex OPTIONAL, [3] propertyValue
    /// </summary>
    public partial class APDUComplexAckReadProperty : APDUConfirmedServiceComplexAck
    {
        /// <summary>
        /// Copied from property in the constructor. Encode writes these fields rather than the
        /// property's own identifier and index, so changing them afterwards changes what goes on
        /// the wire.
        /// </summary>
        public PROPERTY_ID propertyID;
        public uint? arrayIndex;
        /// <summary>
        /// The value(s), with the class BACnetProperty.Factory picks (e.g. BACnetPropertyObjectIdentifier for Object_Identifier)
        /// </summary>
        public BACnetProperty property;

        /// <summary>
        /// serviceAck is null because EncodeServiceAck is overridden and builds the octets from the
        /// fields. property.propertyID.Value throws InvalidOperationException when the property has
        /// no identifier.
        /// </summary>
        public APDUComplexAckReadProperty(byte invokeID, BACnetDatatypeObjectIdentifier objectID, BACnetProperty property)
            : base(invokeID, APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY, null)
        {
            this.objectID = objectID;
            this.property = property;
            propertyID = property.propertyID.Value;
            arrayIndex = property.arrayIndex;
        }

        protected override void EncodeServiceAck(BuildBufferBase bbuf)
        {
            // [0] object, [1] property, the optional [2] index, then the value inside [3]
            // brackets. DecodeAck reads the same layout.
            objectID.EncodeContext(bbuf, 0);
            BACnetDatatype.EncodeContextEnumerated(bbuf, 1, (uint)propertyID);
            if (arrayIndex != null)
            {
                BACnetDatatype.EncodeContextUnsigned(bbuf, 2, arrayIndex.Value);
            }
            BACnetTag.EncodeOpening(bbuf, 3);
            property.Encode(bbuf);
            BACnetTag.EncodeClosing(bbuf, 3);
        }

        internal static APDUComplexAckReadProperty DecodeAck(byte invokeID, BuildBufferBase bbuf)
        {
            BACnetDatatypeObjectIdentifier oid = BACnetDatatype.DecodeContextObjectIdentifier(bbuf, 0);
            PROPERTY_ID pid = (PROPERTY_ID)BACnetDatatype.DecodeContextEnumerated(bbuf, 1);
            uint? idx = null;
            if (BACnetTag.NextIsContext(bbuf, 2))
            {
                idx = BACnetDatatype.DecodeContextUnsigned(bbuf, 2);
            }
            BACnetTag.ExpectOpening(bbuf, 3);
            // Reads the values between the [3] brackets. After the closing tag the ack must end.
            List<BACnetDatatype> values = BACnetDatatype.DecodeApplicationList(bbuf, 3);
            BACnetTag.ExpectClosing(bbuf, 3);
            ExpectEnd(bbuf, "ReadProperty-ACK");
            return new APDUComplexAckReadProperty(invokeID, oid, BACnetProperty.Factory(pid, idx, values));
        }

        public override string ToString()
        {
            return "ReadProperty-ACK " + objectID + " " + property.ToStringWithName() + ", invoke " + invokeID;
        }
    }

    public class APDUSegmentAck : MessageTypeApp
    {
        public bool negativeAck;
        public bool server;
        public byte sequenceNumber;
        public byte actualWindowSize;

        public override PDU_TYPE pduType
        {
            get { return PDU_TYPE.SEGMENT_ACK; }
        }

        public override bool isReply
        {
            get { return true; }
        }

        public override void Encode(BuildBufferBase bbuf)
        {
            // PDU type 4 with NAK in 0x02 and SRV in 0x01, the same bits Decode reads back. The
            // APDU is always four octets.
            bbuf.AddByte(0x40 | (negativeAck ? 0x02 : 0) | (server ? 0x01 : 0));
            bbuf.AddByte(invokeID);
            bbuf.AddByte(sequenceNumber);
            bbuf.AddByte(actualWindowSize);
        }

        public override string ToString()
        {
            return "SegmentAck invoke " + invokeID + " seq " + sequenceNumber;
        }
    }

    /// <summary>
    /// BACnet-Error-PDU (20.1.7): error class and code. Services whose error is constructed (e.g. [0] ... for
    /// WritePropertyMultiple) have their first error class/code found inside.
    /// </summary>
    public class APDUError : MessageTypeApp
    {
        public APDUConfirmedService.CONFIRMED_SERVICE serviceChoice;
        public ERROR_CLASS errorClass;
        public ERROR_CODE errorCode;

        public APDUError(byte invokeID, APDUConfirmedService.CONFIRMED_SERVICE serviceChoice, ERROR_CLASS errorClass, ERROR_CODE errorCode)
        {
            this.invokeID = invokeID;
            this.serviceChoice = serviceChoice;
            this.errorClass = errorClass;
            this.errorCode = errorCode;
        }

        public override PDU_TYPE pduType
        {
            get { return PDU_TYPE.ERROR; }
        }

        public override bool isReply
        {
            get { return true; }
        }

        /// <summary>
        /// True only when both the class and the code match.
        /// </summary>
        public bool Is(ERROR_CLASS errorClass, ERROR_CODE errorCode)
        {
            return this.errorClass == errorClass && this.errorCode == errorCode;
        }

        public override void Encode(BuildBufferBase bbuf)
        {
            // PDU type 5. Only the plain error form is written: two application enumerateds after
            // the invoke ID and the service choice.
            bbuf.AddByte(0x50);
            bbuf.AddByte(invokeID);
            bbuf.AddByte((int)serviceChoice);
            BACnetDatatype.EncodeApplicationEnumerated(bbuf, (uint)errorClass);
            BACnetDatatype.EncodeApplicationEnumerated(bbuf, (uint)errorCode);
        }

        internal static APDUError DecodeError(BuildBufferBase bbuf)
        {
            // The invoke ID and then the service choice; the error body follows.
            byte inv = BACnetTag.GetByte(bbuf);
            APDUConfirmedService.CONFIRMED_SERVICE service = (APDUConfirmedService.CONFIRMED_SERVICE)BACnetTag.GetByte(bbuf);
            // Find the first pair of application enumerateds (plain Error, or inside a constructed error)
            while (bbuf.ptr < bbuf.bbuflen)
            {
                // Peek looks at the next tag without consuming it, so a matching tag can still be
                // decoded as a whole value.
                BACnetTag tag = BACnetTag.Peek(bbuf);
                // The first application enumerated met is taken as the error class and the one
                // after it as the error code, wherever they sit in the body.
                if (tag.IsApplication(BACNET_APPLICATION_TAG.ENUMERATED))
                {
                    BACnetDatatypeEnumerated ec = BACnetDatatype.DecodeApplication<BACnetDatatypeEnumerated>(bbuf);
                    BACnetDatatypeEnumerated ed = BACnetDatatype.DecodeApplication<BACnetDatatypeEnumerated>(bbuf);
                    // Everything after the pair, such as closing tags or further error data, is
                    // dropped by moving ptr to the end. The caller then sees the buffer fully
                    // used.
                    bbuf.ptr = bbuf.bbuflen;
                    return new APDUError(inv, service, (ERROR_CLASS)ec.value, (ERROR_CODE)ed.value);
                }
                // Opening and closing tags are consumed on their own, so the search steps into
                // constructed errors. In a WritePropertyMultiple error, for example, the opening
                // [0] is passed and the class and code inside it are found.
                if (tag.isOpening || tag.isClosing)
                {
                    BACnetTag.Decode(bbuf);
                }
                else
                {
                    // Any other tag, such as a context-tagged value in front of the pair, goes
                    // through BACnetTag.Skip before the next peek.
                    BACnetTag.Skip(bbuf);
                }
            }
            // Reached when the buffer ends with no application enumerated seen, including an
            // Error-PDU with an empty body.
            throw new ProtocolException("m2964 - Error PDU without an error class and code", null, ProtocolException.ExceptionType.Invalid);
        }

        public override string ToString()
        {
            return "Error " + serviceChoice + " " + errorClass + " " + errorCode + ", invoke " + invokeID;
        }
    }

    public partial class APDURejectPDU : MessageTypeApp
    {
        public APDURejectPDU.REJECT_REASON rejectReason;

        public APDURejectPDU(byte invokeID, APDURejectPDU.REJECT_REASON rejectReason)
        {
            this.invokeID = invokeID;
            this.rejectReason = rejectReason;
        }

        public override PDU_TYPE pduType
        {
            get { return PDU_TYPE.REJECT; }
        }

        public override bool isReply
        {
            get { return true; }
        }

        public override void Encode(BuildBufferBase bbuf)
        {
            // PDU type 6 followed by the invoke ID and the reason: three octets in all.
            bbuf.AddByte(0x60);
            bbuf.AddByte(invokeID);
            bbuf.AddByte((int)rejectReason);
        }

        public override string ToString()
        {
            return "Reject " + rejectReason + ", invoke " + invokeID;
        }
    }

    public class APDUAbort : MessageTypeApp
    {
        public MessageTypeApp.ABORT_REASON abortReason;
        /// <summary>
        /// True if the server sent the Abort
        /// </summary>
        public bool server;

        public APDUAbort(byte invokeID, MessageTypeApp.ABORT_REASON abortReason, bool server)
        {
            this.invokeID = invokeID;
            this.abortReason = abortReason;
            this.server = server;
        }

        public override PDU_TYPE pduType
        {
            get { return PDU_TYPE.ABORT; }
        }

        public override bool isReply
        {
            get { return true; }
        }

        public override void Encode(BuildBufferBase bbuf)
        {
            // PDU type 7 with SRV in bit 0, then the invoke ID and the reason.
            bbuf.AddByte(0x70 | (server ? 0x01 : 0x00));
            bbuf.AddByte(invokeID);
            bbuf.AddByte((int)abortReason);
        }

        public override string ToString()
        {
            return "Abort " + abortReason + ", invoke " + invokeID;
        }
    }

    #endregion

    #region What the diagnostic framework asks of the APDUs

    public abstract partial class MessageTypeApp
    {
        /// <summary>
        /// The service of a confirmed request, else null
        /// </summary>
        public virtual APDUConfirmedService.CONFIRMED_SERVICE? confirmedServiceChoice
        {
            // Only APDUConfirmedService overrides this; every other APDU answers null.
            get { return null; }
        }

        /// <summary>
        /// The service of an unconfirmed request, else null
        /// </summary>
        public virtual APDUUnconfirmedService.UNCONFIRMED_SERVICE? unconfirmedServiceChoice
        {
            // Only APDUUnconfirmedService overrides this; every other APDU answers null.
            get { return null; }
        }
    }

    public abstract partial class APDUConfirmedService
    {
        public override CONFIRMED_SERVICE? confirmedServiceChoice
        {
            get { return serviceChoice; }
        }
    }

    public abstract partial class APDUUnconfirmedService
    {
        public override UNCONFIRMED_SERVICE? unconfirmedServiceChoice
        {
            get { return serviceChoice; }
        }
    }

    #endregion

    #region What the device tree (GUILibrary) asks of the APDUs

    public abstract partial class MessageTypeApp
    {
        /// <summary>
        /// The object the APDU is about (ReadProperty request and ACK, Who-Has, I-Have, COV notification, I-Am), else null
        /// </summary>
        public virtual BACnetDatatypeObjectIdentifier objectID { get; set; }

        /// <summary>
        /// The confirmed service of a confirmed request, or of the ComplexACK that answers one, else null
        /// </summary>
        public virtual APDUConfirmedService.CONFIRMED_SERVICE? confirmedServiceChoice_local
        {
            // Defaults to confirmedServiceChoice. APDUComplexAck overrides it, so an ack reports
            // the service it answers even though its confirmedServiceChoice stays null.
            get { return confirmedServiceChoice; }
        }

        /// <summary>
        /// The property the APDU carries (a ReadProperty-ACK's), or null
        /// </summary>
        public virtual BACnetProperty GetBacnetProperty()
        {
            // APDUConfirmedServiceComplexAck and APDUComplexAckReadProperty override this; only
            // the ReadProperty ack returns a property.
            return null;
        }
    }

    public partial class APDUComplexAck
    {
        public override APDUConfirmedService.CONFIRMED_SERVICE? confirmedServiceChoice_local
        {
            get { return serviceChoice; }
        }
    }

    /// <summary>
    /// WriteProperty-Request (15.9.1.1): [0] objectIdentifier, [1] propertyIdentifier, [2] propertyArrayIndex OPTIONAL,
    /// [3] propertyValue, [4] priority OPTIONAL
    /// </summary>
    public class APDUconfirmedServiceRequestWriteProperty : APDUConfirmedService
    {
        public PROPERTY_ID propertyID;
        public uint? arrayIndex;
        public BACnetDatatype value;
        public uint? priority;

        public APDUconfirmedServiceRequestWriteProperty(BACnetDatatypeObjectIdentifier objectID, PROPERTY_ID propertyID, uint? arrayIndex, BACnetDatatype value, uint? priority)
        {
            this.objectID = objectID;
            this.propertyID = propertyID;
            this.arrayIndex = arrayIndex;
            this.value = value;
            this.priority = priority;
        }

        public override CONFIRMED_SERVICE serviceChoice
        {
            get { return CONFIRMED_SERVICE.WRITE_PROPERTY; }
        }

        /// <summary>
        /// The same layout as the ReadProperty-ACK, plus an optional [4] priority. The single value
        /// is written inside [3] brackets. DecodeConfirmed sends a received WriteProperty to the
        /// raw Other class, so this class is only built for sending.
        /// </summary>
        protected override void EncodeServiceRequest(BuildBufferBase bbuf)
        {
            objectID.EncodeContext(bbuf, 0);
            BACnetDatatype.EncodeContextEnumerated(bbuf, 1, (uint)propertyID);
            if (arrayIndex != null)
            {
                BACnetDatatype.EncodeContextUnsigned(bbuf, 2, arrayIndex.Value);
            }
            BACnetTag.EncodeOpening(bbuf, 3);
            value.Encode(bbuf);
            BACnetTag.EncodeClosing(bbuf, 3);
            if (priority != null)
            {
                BACnetDatatype.EncodeContextUnsigned(bbuf, 4, priority.Value);
            }
        }

        public override string ToString()
        {
            return "WriteProperty " + objectID + " " + EnumToDescription(propertyID) + (arrayIndex != null ? "[" + arrayIndex + "]" : "") + " = " + value
                + (priority != null ? " @" + priority : "") + ", invoke " + invokeID;
        }
    }

    /// <summary>
    /// UnconfirmedEventNotification-Request (13.9.1.1)
    /// </summary>
    public class APDUunconfirmedServiceRequestEventNotification : APDUUnconfirmedServiceRequest
    {
        public EventParameters eParams;

        public APDUunconfirmedServiceRequestEventNotification(EventParameters eParams)
        {
            // Sets the back-link from the parameters to this message and copies the event object
            // into objectID for the device tree. eParams must not be null, because its
            // parentMessage is set at once.
            this.eParams = eParams;
            eParams.parentMessage = this;
            objectID = eParams.eventObjectID;
        }

        public override UNCONFIRMED_SERVICE serviceChoice
        {
            get { return UNCONFIRMED_SERVICE.UNCONFIRMED_EVENT_NOTIFICATION; }
        }

        protected override void EncodeServiceRequest(BuildBufferBase bbuf)
        {
            // Every parameter comes from eParams; the service has no fields of its own.
            eParams.Encode(bbuf);
        }

        internal static APDUunconfirmedServiceRequestEventNotification DecodeRequest(BuildBufferBase bbuf)
        {
            // EventParameters.Decode reads the whole service request, and ExpectEnd then requires
            // that nothing follows it.
            APDUunconfirmedServiceRequestEventNotification en = new APDUunconfirmedServiceRequestEventNotification(EventParameters.Decode(bbuf));
            ExpectEnd(bbuf, "UnconfirmedEventNotification");
            return en;
        }

        public override string ToString()
        {
            return "Unconfirmed Event Notification " + eParams;
        }
    }

    /// <summary>
    /// The parameters of an event notification: [0] processIdentifier, [1] initiatingDeviceIdentifier, [2] eventObjectIdentifier,
    /// [3] timeStamp, [4] notificationClass, [5] priority, [6] eventType, [7] messageText OPTIONAL, [8] notifyType,
    /// [9] ackRequired OPTIONAL, [10] fromState OPTIONAL, [11] toState, [12] eventValues OPTIONAL
    /// </summary>
    public class EventParameters
    {
        public uint processIdentifier;
        public BACnetDatatypeObjectIdentifier deviceID;
        public BACnetDatatypeObjectIdentifier eventObjectID;
        /// <summary>
        /// The BACnetTimeStamp: a BACnetTimeStampTime, BACnetTimeStampSequenceNumber or BACnetTimeStampDateTime
        /// </summary>
        public BACnetTimeStampChoice timestamp;
        public uint notificationClass;
        public uint priority;
        public BACnetEventTypeValue eventType;
        public BACnetDatatypeCharacterString messageText;
        public NOTIFY_TYPE notifyType;
        public bool? ackRequired;
        public BACnetEventStateValue fromState;
        public BACnetEventStateValue toState;
        /// <summary>
        /// The BACnetNotificationParameters (null if absent)
        /// </summary>
        public BACnetNotificationParameters eventValues;
        /// <summary>
        /// A back-link set by the notification that holds these parameters. Decode leaves it null.
        /// </summary>
        public MessageTypeApp parentMessage;

        public static EventParameters Decode(BuildBufferBase bbuf)
        {
            EventParameters ep = new EventParameters();
            // Tags are read in ascending order from 0 to 12. Optional tags are found by peeking at
            // the next tag, so the order must match the wire or later tags would be misread.
            ep.processIdentifier = BACnetDatatype.DecodeContextUnsigned(bbuf, 0);
            ep.deviceID = BACnetDatatype.DecodeContextObjectIdentifier(bbuf, 1);
            ep.eventObjectID = BACnetDatatype.DecodeContextObjectIdentifier(bbuf, 2);
            // The timestamp is a choice, so it sits inside [3] brackets and
            // BACnetTimeStampChoice.Decode picks its form.
            BACnetTag.ExpectOpening(bbuf, 3);
            ep.timestamp = BACnetTimeStampChoice.Decode(bbuf);
            BACnetTag.ExpectClosing(bbuf, 3);
            ep.notificationClass = BACnetDatatype.DecodeContextUnsigned(bbuf, 4);
            ep.priority = BACnetDatatype.DecodeContextUnsigned(bbuf, 5);
            ep.eventType = new BACnetEventTypeValue((EVENT_TYPE)BACnetDatatype.DecodeContextEnumerated(bbuf, 6));
            if (BACnetTag.NextIsContext(bbuf, 7))
            {
                ep.messageText = BACnetDatatype.DecodeContextCharacterString(bbuf, 7);
            }
            ep.notifyType = (NOTIFY_TYPE)BACnetDatatype.DecodeContextEnumerated(bbuf, 8);
            if (BACnetTag.NextIsContext(bbuf, 9))
            {
                // Any nonzero value read under tag 9 becomes true; when the tag is absent,
                // ackRequired stays null.
                ep.ackRequired = BACnetDatatype.DecodeContextUnsigned(bbuf, 9) != 0;
            }
            if (BACnetTag.NextIsContext(bbuf, 10))
            {
                ep.fromState = new BACnetEventStateValue((EVENT_STATE)BACnetDatatype.DecodeContextEnumerated(bbuf, 10));
            }
            // toState is read only when tag 11 is next, so it can stay null like fromState.
            if (BACnetTag.NextIsContext(bbuf, 11))
            {
                ep.toState = new BACnetEventStateValue((EVENT_STATE)BACnetDatatype.DecodeContextEnumerated(bbuf, 11));
            }
            // [12] is constructed, so its presence is tested with NextIsOpening rather than
            // NextIsContext.
            if (BACnetTag.NextIsOpening(bbuf, 12))
            {
                BACnetTag.ExpectOpening(bbuf, 12);
                ep.eventValues = BACnetNotificationParameters.Decode(bbuf);
                BACnetTag.ExpectClosing(bbuf, 12);
            }
            return ep;
        }

        public void Encode(BuildBufferBase bbuf)
        {
            // Writes in the same order as Decode. A null messageText, ackRequired, fromState,
            // toState or eventValues leaves that tag out. deviceID, eventObjectID, timestamp and
            // eventType must be set, because they are dereferenced unconditionally.
            BACnetDatatype.EncodeContextUnsigned(bbuf, 0, processIdentifier);
            deviceID.EncodeContext(bbuf, 1);
            eventObjectID.EncodeContext(bbuf, 2);
            BACnetTag.EncodeOpening(bbuf, 3);
            timestamp.Encode(bbuf);
            BACnetTag.EncodeClosing(bbuf, 3);
            BACnetDatatype.EncodeContextUnsigned(bbuf, 4, notificationClass);
            BACnetDatatype.EncodeContextUnsigned(bbuf, 5, priority);
            BACnetDatatype.EncodeContextEnumerated(bbuf, 6, (uint)eventType.value);
            if (messageText != null)
            {
                messageText.EncodeContext(bbuf, 7);
            }
            BACnetDatatype.EncodeContextEnumerated(bbuf, 8, (uint)notifyType);
            if (ackRequired != null)
            {
                // Written as a Boolean context value under tag 9, where Decode reads it back as an
                // unsigned.
                new BACnetDatatypeBoolean(ackRequired.Value).EncodeContext(bbuf, 9);
            }
            if (fromState != null)
            {
                BACnetDatatype.EncodeContextEnumerated(bbuf, 10, (uint)fromState.enumeratedValue);
            }
            if (toState != null)
            {
                BACnetDatatype.EncodeContextEnumerated(bbuf, 11, (uint)toState.enumeratedValue);
            }
            if (eventValues != null)
            {
                BACnetTag.EncodeOpening(bbuf, 12);
                eventValues.Encode(bbuf);
                BACnetTag.EncodeClosing(bbuf, 12);
            }
        }

        public override string ToString()
        {
            return string.Format("from {0} about {1}, class {2}, priority {3}, event type {4}, {5}{6}{7}", deviceID, eventObjectID, notificationClass, priority, eventType,
                notifyType, toState != null ? ", to " + toState : "", messageText != null ? ": " + messageText : "");
        }
    }

    /// <summary>
    /// SubscribeCOV-Request (13.14.1.1): [0] subscriberProcessIdentifier, [1] monitoredObjectIdentifier,
    /// [2] issueConfirmedNotifications OPTIONAL, [3] lifetime OPTIONAL (both absent: cancel the subscription)
    /// </summary>
    public class APDUconfirmedServiceRequestSubscribeCOV : APDUConfirmedService
    {
        public uint subscriberProcessIdentifier;
        public bool? issueConfirmedNotifications;
        public uint? lifetime;

        public APDUconfirmedServiceRequestSubscribeCOV(uint subscriberProcessIdentifier, BACnetDatatypeObjectIdentifier monitoredObjectIdentifier,
            bool? issueConfirmedNotifications, uint? lifetime)
        {
            this.subscriberProcessIdentifier = subscriberProcessIdentifier;
            objectID = monitoredObjectIdentifier;
            this.issueConfirmedNotifications = issueConfirmedNotifications;
            this.lifetime = lifetime;
        }

        public override CONFIRMED_SERVICE serviceChoice
        {
            get { return CONFIRMED_SERVICE.SUBSCRIBE_COV; }
        }

        protected override void EncodeServiceRequest(BuildBufferBase bbuf)
        {
            // With both optional parts null, only [0] and [1] are written, which is the cancel
            // form.
            BACnetDatatype.EncodeContextUnsigned(bbuf, 0, subscriberProcessIdentifier);
            objectID.EncodeContext(bbuf, 1);
            if (issueConfirmedNotifications != null)
            {
                // Tag 2 is written by hand and followed by one value octet: 1 for true, 0 for
                // false.
                BACnetTag.Encode(bbuf, 2, true, 1);
                bbuf.AddByte(issueConfirmedNotifications.Value ? 1 : 0);
            }
            if (lifetime != null)
            {
                BACnetDatatype.EncodeContextUnsigned(bbuf, 3, lifetime.Value);
            }
        }

        public override string ToString()
        {
            return "SubscribeCOV " + objectID + ", process " + subscriberProcessIdentifier + ", invoke " + invokeID;
        }
    }

    #endregion

    #region What the diagnostic framework asks of the APDUs (continued)

    /// <summary>
    /// Base of the unconfirmed service requests (Who-Is, I-Am, Who-Has, I-Have, COV notification, others)
    /// </summary>
    public abstract class APDUUnconfirmedServiceRequest : APDUUnconfirmedService
    {
    }

    /// <summary>
    /// Base of the ComplexACKs whose service ACK is decoded (ReadProperty, GetEventInformation)
    /// </summary>
    public abstract class APDUConfirmedServiceComplexAck : APDUComplexAck
    {
        /// <summary>
        /// Only passes its arguments on; each subclass fixes its own service.
        /// </summary>
        protected APDUConfirmedServiceComplexAck(byte invokeID, APDUConfirmedService.CONFIRMED_SERVICE serviceChoice, byte[] serviceAck)
            : base(invokeID, serviceChoice, serviceAck)
        {
        }

        /// <summary>
        /// The property the ACK carries, or null
        /// </summary>
        public override BACnetProperty GetBacnetProperty()
        {
            // Returns null like the MessageTypeApp default; only APDUComplexAckReadProperty
            // returns a property.
            return null;
        }
    }

    public partial class APDUComplexAckReadProperty
    {
        public override BACnetProperty GetBacnetProperty()
        {
            // The property made by BACnetProperty.Factory in DecodeAck, or the one passed to the
            // constructor.
            return property;
        }
    }

    /// <summary>
    /// GetEventInformation-ACK (13.12.1.2), kept as its encoded service ACK
    /// </summary>
    public partial class APDUComplexAckGetEventInformation : APDUConfirmedServiceComplexAck
    {
        /// <summary>
        /// serviceAck holds the raw octets that DecodeComplexAck took with RemainingBytes.
        /// </summary>
        public APDUComplexAckGetEventInformation(byte invokeID, byte[] serviceAck)
            : base(invokeID, APDUConfirmedService.CONFIRMED_SERVICE.GET_EVENT_INFORMATION, serviceAck)
        {
        }
    }

    /// <summary>
    /// GetEventInformation-Request (13.12.1.1): [0] lastReceivedObjectIdentifier OPTIONAL. Built on an out packet, whose message it becomes.
    /// </summary>
    public class APDUconfirmedServiceGetEventInformation : APDUConfirmedService
    {
        public BACnetDatatypeObjectIdentifier lastReceivedObjectIdentifier;

        public APDUconfirmedServiceGetEventInformation(BACnetOutPacket opkt)
        {
            // Registers this request as the packet's message, so the packet encodes it. A null
            // packet leaves a free-standing request.
            if (opkt != null) opkt.bacnetMessage = this;
        }

        public override CONFIRMED_SERVICE serviceChoice
        {
            get { return CONFIRMED_SERVICE.GET_EVENT_INFORMATION; }
        }

        protected override void EncodeServiceRequest(BuildBufferBase bbuf)
        {
            // With no last identifier the service request is empty, and the APDU ends after the
            // service choice.
            if (lastReceivedObjectIdentifier != null) lastReceivedObjectIdentifier.EncodeContext(bbuf, 0);
        }
    }

    /// <summary>
    /// WritePropertyMultiple-Request (15.10.1.1): a list of WriteAccessSpecifications. Built on an out packet, whose message it becomes.
    /// </summary>
    public class APDUconfirmedServiceRequestWritePropertyMultiple : APDUConfirmedService
    {
        public List<WriteAccessSpecification> listOfWriteAccessSpecifications = new List<WriteAccessSpecification>();

        public APDUconfirmedServiceRequestWritePropertyMultiple(BACnetOutPacket opkt)
        {
            // Registers this request as the packet's message; a null packet is allowed.
            if (opkt != null) opkt.bacnetMessage = this;
        }

        public override CONFIRMED_SERVICE serviceChoice
        {
            get { return CONFIRMED_SERVICE.WRITE_PROP_MULTIPLE; }
        }

        protected override void EncodeServiceRequest(BuildBufferBase bbuf)
        {
            // The specifications are written back to back with no brackets around the list. An
            // empty list gives an empty service request.
            foreach (WriteAccessSpecification was in listOfWriteAccessSpecifications)
            {
                was.Encode(bbuf);
            }
        }
    }

    /// <summary>
    /// WriteAccessSpecification: [0] objectIdentifier, [1] listOfProperties (BACnetPropertyValue: [0] id, [1] index, [2] value, [3] priority)
    /// </summary>
    public class WriteAccessSpecification
    {
        public BACnetDatatypeObjectIdentifier objectIdentifier;
        public List<BACnetPropertyValue> propertyReferenceList = new List<BACnetPropertyValue>();

        public WriteAccessSpecification(BACnetDatatypeObjectIdentifier objectIdentifier)
        {
            this.objectIdentifier = objectIdentifier;
        }

        public void Encode(BuildBufferBase bbuf)
        {
            // The [0] object comes first, then its property values inside [1] brackets. Inside the
            // brackets, each value uses the BACnetPropertyValue layout, with tag numbers starting
            // again at 0.
            objectIdentifier.EncodeContext(bbuf, 0);
            BACnetTag.EncodeOpening(bbuf, 1);
            foreach (BACnetPropertyValue pv in propertyReferenceList)
            {
                // Null entries are skipped. pv.propertyID.Value throws InvalidOperationException
                // when a value has no identifier.
                if (pv == null) continue;
                BACnetDatatype.EncodeContextEnumerated(bbuf, 0, (uint)pv.propertyID.Value);
                if (pv.arrayIndex != null) BACnetDatatype.EncodeContextUnsigned(bbuf, 1, pv.arrayIndex.Value);
                BACnetTag.EncodeOpening(bbuf, 2);
                pv.Encode(bbuf);
                BACnetTag.EncodeClosing(bbuf, 2);
                if (pv.priority != null) BACnetDatatype.EncodeContextUnsigned(bbuf, 3, pv.priority.Value);
            }
            BACnetTag.EncodeClosing(bbuf, 1);
        }
    }

    /// <summary>
    /// An error class and code (as in an Error-PDU or a ReadPropertyMultiple access error)
    /// </summary>
    public class BACnetError
    {
        public MessageTypeApp.ERROR_CLASS errorClass;
        public MessageTypeApp.ERROR_CODE errorCode;

        public BACnetError(MessageTypeApp.ERROR_CLASS errorClass, MessageTypeApp.ERROR_CODE errorCode)
        {
            this.errorClass = errorClass;
            this.errorCode = errorCode;
        }

        public override string ToString()
        {
            return errorClass + "/" + errorCode;
        }
    }

    /// <summary>
    /// One property of a ReadPropertyMultiple-ACK: the value read, or the access error
    /// </summary>
    public partial class ReadAccessPropertyResult
    {
        /// <summary>
        /// ListReadAccessResultList.Decode sets exactly one of property and error and leaves the
        /// other null. propertyIdentifier is set in both cases.
        /// </summary>
        public BACnetProperty property;
        public BACnetError error;
        public PROPERTY_ID propertyIdentifier;
    }

    /// <summary>
    /// One object of a ReadPropertyMultiple-ACK (ReadAccessResult): its identifier and its properties' results
    /// </summary>
    public class ReadAccessResult
    {
        public BACnetDatatypeObjectIdentifier objectIdentifier;
        public List<ReadAccessPropertyResult> listOfResults = new List<ReadAccessPropertyResult>();

        public ReadAccessPropertyResult GetReadAccessPropertyResult(int index)
        {
            // A plain list index: outside 0..Count-1 it throws ArgumentOutOfRangeException.
            return listOfResults[index];
        }
    }

    /// <summary>
    /// A decoded ReadPropertyMultiple-ACK (15.7.1.3)
    /// </summary>
    public class ListReadAccessResultList
    {
        public List<ReadAccessResult> results = new List<ReadAccessResult>();

        /// <summary>
        /// Decodes a raw ReadPropertyMultiple service ack, such as the serviceAck of an
        /// APDUComplexAck.
        /// </summary>
        public static ListReadAccessResultList Decode(byte[] serviceAck)
        {
            ListReadAccessResultList res = new ListReadAccessResultList();
            // A separate buffer over the array, so decoding does not move any packet's pointer. A
            // null array throws at .Length, and an empty array gives no results.
            BuildBufferBase bbuf = new BuildBufferBase(serviceAck, 0, serviceAck.Length);
            // Each pass reads one object's ReadAccessResult, until the octets run out.
            while (bbuf.ptr < bbuf.bbuflen)
            {
                ReadAccessResult rar = new ReadAccessResult();
                rar.objectIdentifier = BACnetDatatype.DecodeContextObjectIdentifier(bbuf, 0);
                BACnetTag.ExpectOpening(bbuf, 1);
                // Reads this object's results until closing tag 1. An object with no results is
                // allowed.
                while (!BACnetTag.NextIsClosing(bbuf, 1))
                {
                    PROPERTY_ID pid = (PROPERTY_ID)BACnetDatatype.DecodeContextEnumerated(bbuf, 2);
                    uint? idx = null;
                    if (BACnetTag.NextIsContext(bbuf, 3)) idx = BACnetDatatype.DecodeContextUnsigned(bbuf, 3);
                    ReadAccessPropertyResult rapr = new ReadAccessPropertyResult();
                    rapr.propertyIdentifier = pid;
                    // An opening [4] means a value was read. Otherwise [5] brackets must hold the
                    // access error.
                    if (BACnetTag.NextIsOpening(bbuf, 4))
                    {
                        BACnetTag.ExpectOpening(bbuf, 4);
                        List<BACnetDatatype> values = BACnetDatatype.DecodeApplicationList(bbuf, 4);
                        BACnetTag.ExpectClosing(bbuf, 4);
                        rapr.property = BACnetProperty.Factory(pid, idx, values);
                    }
                    else
                    {
                        BACnetTag.ExpectOpening(bbuf, 5);
                        // Two application values, class and then code, each taken as an integer
                        // and cast to the enum with no range check.
                        uint ec = (uint)BACnetDatatype.DecodeApplication(bbuf).ToInt();
                        uint eco = (uint)BACnetDatatype.DecodeApplication(bbuf).ToInt();
                        BACnetTag.ExpectClosing(bbuf, 5);
                        rapr.error = new BACnetError((MessageTypeApp.ERROR_CLASS)ec, (MessageTypeApp.ERROR_CODE)eco);
                    }
                    rar.listOfResults.Add(rapr);
                }
                BACnetTag.ExpectClosing(bbuf, 1);
                res.results.Add(rar);
            }
            return res;
        }
    }

    #endregion

    public abstract partial class MessageTypeApp
    {
        /// <summary>
        /// The value of a ReadProperty-ACK, else null (the same as GetBacnetProperty())
        /// </summary>
        public BACnetProperty bacnetProperty
        {
            get { return GetBacnetProperty(); }
        }

        /// <summary>
        /// The reason of a Reject PDU, else null
        /// </summary>
        public APDURejectPDU.REJECT_REASON? pduRejectReason
        {
            // The as-cast gives null for every other APDU type, so the null-conditional access
            // yields null.
            get { return (this as APDURejectPDU)?.rejectReason; }
        }

        /// <summary>
        /// Nothing to do before the service parameters are encoded by hand: the APDU header is written when the packet is encoded
        /// </summary>
        public void EncodeAPDUheader()
        {
        }
    }

    /// <summary>
    /// The older way to start a confirmed request built by hand (see BACnetOutPacket.EncodeContextTag)
    /// </summary>
    public static class APDUconfirmedServiceRequest
    {
        /// <summary>
        /// Sets the packet's service; the request (with no parameters yet) for its messageAPDU
        /// </summary>
        public static APDUConfirmedService Factory(BACnetOutPacket pkt, APDUConfirmedService.CONFIRMED_SERVICE service)
        {
            // Sets the packet's service. The request returned has an empty service request, so its
            // parameters must then be added by hand.
            pkt.SetApplicationMessageFunction(service);
            return new APDUConfirmedServiceRequestOther(service, new byte[0]);
        }
    }
}
