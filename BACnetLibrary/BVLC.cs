// BVLC family (Annex J, BACnet/IP virtual link layer): BVLCinfo is the 4-octet header (0x81, function, length) plus the
// function's own fields. Subclasses: OriginalUnicastNPDU, OriginalBroadcastNPDU, ForwardedNPDU, DistributeBroadcastToNetwork
// (these carry an NPDU), Result (incl. the Read-BDT / Read-FDT NAKs), WriteBDT, ReadBDT, ReadBDTAck, RegisterForeignDevice,
// ReadFDT, ReadFDTAck, DeleteFDTEntry. BVLCinfo.Decode(bbuf) reads header + fields; Encode(bbuf, npdu) writes them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using BaseLibrary;
using static BACnetLibrary.BACnetEnums;

namespace BACnetLibrary
{
    public abstract class BVLCinfo
    {
        /// <summary>
        /// Decode rejects any datagram whose first octet is not this value, and Encode always
        /// writes it first.
        /// </summary>
        public const byte BVLL_TYPE_BACNET_IP = 0x81;
        /// <summary>
        /// Type octet, function octet and the two length octets; Decode rejects any length field
        /// below this, so even a body-less function such as Read-BDT must say at least 4.
        /// </summary>
        public const int HeaderLength = 4;

        /// <summary>
        /// For a header written octet by octet into BACnetOutPacket.bbuf: where its two length octets are (FinalizeEncoding fills
        /// them in), and started once it is written
        /// </summary>
        public int bvlcLengthPosition;
        public bool started;

        /// <summary>
        /// Decode picks the subclass from this octet, and Encode writes it as the second octet, so
        /// each subclass must return the function it decodes.
        /// </summary>
        public abstract BACNET_BVLC_FUNCTION function { get; }

        /// <summary>
        /// True for the functions that are followed by an NPDU
        /// </summary>
        public virtual bool carriesNPDU
        {
            // Decode uses this to choose between leaving ptr at the NPDU and requiring the body to
            // fill the message exactly.
            get { return false; }
        }

        /// <summary>
        /// True if this BVLC asks for a local broadcast
        /// </summary>
        public virtual bool isBroadcast
        {
            // Only the two broadcast-carrying originals and Forwarded-NPDU override this to true.
            get { return false; }
        }

        /// <summary>
        /// Function-specific fields after the 4-octet header
        /// </summary>
        protected virtual void EncodeBody(BuildBufferBase bbuf)
        {
        }

        /// <summary>
        /// end is the absolute buffer position where this BVLL message stops (start + length
        /// field); the list-bodied subclasses read entries up to it, and the fixed-size ones ignore
        /// it and read their known number of octets.
        /// </summary>
        protected virtual void DecodeBody(BuildBufferBase bbuf, int end)
        {
        }

        /// <summary>
        /// Writes header, fields and the npdu (may be null), and patches the length
        /// </summary>
        public void Encode(BuildBufferBase bbuf, byte[] npdu)
        {
            // Positions are taken relative to start, so the message may be appended after other
            // content already in bbuf.
            int start = bbuf.ptr;
            bbuf.AddByte(BVLL_TYPE_BACNET_IP);
            bbuf.AddByte((int)function);
            // Zero placeholder for the length, which is only known after the body and NPDU are
            // written.
            bbuf.AddUInt16(0);
            EncodeBody(bbuf);
            if (npdu != null)
            {
                bbuf.AddBytes(npdu);
            }
            // The length covers the whole message including the 4 header octets, written at start
            // + 2; e.g. a BVLC-Result is 4 + 2 = 6, and a Forwarded-NPDU carrying a 10-octet NPDU
            // is 4 + 6 + 10 = 20.
            bbuf.InsertUInt16(start + 2, (uint)(bbuf.ptr - start));
        }

        /// <summary>
        /// The whole BVLL message, for the functions that carry no NPDU
        /// </summary>
        public byte[] ToBytes()
        {
            // A fresh buffer makes start 0, so the array holds exactly this one message.
            BuildBufferBase bbuf = new BuildBufferBase();
            Encode(bbuf, null);
            return bbuf.ToArray();
        }

        /// <summary>
        /// Reads the BVLC at bbuf.ptr (the start of a datagram). Leaves ptr at the NPDU for functions that carry one.
        /// Throws ProtocolException for a non-B/IP type octet, a length that does not match the datagram, or an unknown function.
        /// </summary>
        public static BVLCinfo Decode(BuildBufferBase bbuf)
        {
            // Kept so the length field can be checked against the octets from here to the end of
            // the buffer data.
            int start = bbuf.ptr;
            // Each Get call advances bbuf.ptr, so the reads below must stay in wire order.
            byte type = BACnetTag.GetByte(bbuf);
            if (type != BVLL_TYPE_BACNET_IP)
            {
                throw new ProtocolException(string.Format("m2940 - BVLC type 0x{0:X2} is not BACnet/IP (0x81)", type), null, ProtocolException.ExceptionType.Invalid);
            }
            // Any octet casts to the enum; values with no case below fall to the default branch
            // and throw.
            BACNET_BVLC_FUNCTION func = (BACNET_BVLC_FUNCTION)BACnetTag.GetByte(bbuf);
            int length = BACnetTag.GetUInt16(bbuf);
            // The length must describe the datagram exactly: a 24-octet datagram whose field says
            // 20 is rejected, as is a truncated one whose field says more than was received.
            if (length < HeaderLength || length != bbuf.bbuflen - start)
            {
                throw new ProtocolException(string.Format("m2941 - BVLC length {0} does not match the datagram length {1}", length, bbuf.bbuflen - start), null, ProtocolException.ExceptionType.Invalid);
            }
            BVLCinfo info;
            switch (func)
            {
                case BACNET_BVLC_FUNCTION.BVLC_RESULT:
                    info = new BVLCinfoResult();
                    break;
                case BACNET_BVLC_FUNCTION.WRITE_BROADCAST_DISTRIBUTION_TABLE:
                    info = new BVLCinfoWriteBDT();
                    break;
                case BACNET_BVLC_FUNCTION.READ_BROADCAST_DISTRIBUTION_TABLE:
                    info = new BVLCinfoReadBDT();
                    break;
                case BACNET_BVLC_FUNCTION.READ_BROADCAST_DISTRIBUTION_TABLE_ACK:
                    info = new BVLCinfoReadBDTAck();
                    break;
                case BACNET_BVLC_FUNCTION.FORWARDED_NPDU:
                    info = new BVLCinfoForwardedNPDU();
                    break;
                case BACNET_BVLC_FUNCTION.REGISTER_FOREIGN_DEVICE:
                    info = new BVLCinfoRegisterForeignDevice();
                    break;
                case BACNET_BVLC_FUNCTION.READ_FOREIGN_DEVICE_TABLE:
                    info = new BVLCinfoReadFDT();
                    break;
                case BACNET_BVLC_FUNCTION.READ_FOREIGN_DEVICE_TABLE_ACK:
                    info = new BVLCinfoReadFDTAck();
                    break;
                case BACNET_BVLC_FUNCTION.DELETE_FOREIGN_DEVICE_TABLE_ENTRY:
                    info = new BVLCinfoDeleteFDTEntry();
                    break;
                case BACNET_BVLC_FUNCTION.DISTRIBUTE_BROADCAST_TO_NETWORK:
                    info = new BVLCinfoDistributeBroadcastToNetwork();
                    break;
                case BACNET_BVLC_FUNCTION.ORIGINAL_UNICAST_NPDU:
                    info = new BVLCinfoOriginalUnicastNPDU();
                    break;
                case BACNET_BVLC_FUNCTION.ORIGINAL_BROADCAST_NPDU:
                    info = new BVLCinfoOriginalBroadcastNPDU();
                    break;
                default:
                    throw new ProtocolException(string.Format("m2942 - Unsupported BVLC function 0x{0:X2}", (int)func), null, ProtocolException.ExceptionType.Invalid);
            }
            // The body is bounded by start + length, which the check above has made equal to the
            // end of the buffer data.
            info.DecodeBody(bbuf, start + length);
            // A function without an NPDU must consume its message exactly; e.g.
            // Register-Foreign-Device with length 8 reads its 2 TTL octets, leaves ptr at start +
            // 6 and throws reporting 2 extra octets. For NPDU carriers ptr is left at the NPDU.
            if (!info.carriesNPDU && bbuf.ptr != start + length)
            {
                throw new ProtocolException("m2943 - " + func + " has " + (start + length - bbuf.ptr) + " extra octets", null, ProtocolException.ExceptionType.Invalid);
            }
            return info;
        }

        /// <summary>
        /// Reads the fixed 6-octet B/IP address form: 4 address octets then a 2-octet port, so only
        /// IPv4 addresses come back.
        /// </summary>
        public static myIPEndPoint DecodeIPEP(BuildBufferBase bbuf)
        {
            byte[] a = BACnetTag.GetBytes(bbuf, 4);
            int port = BACnetTag.GetUInt16(bbuf);
            return new myIPEndPoint(new IPAddress(a), port);
        }

        /// <summary>
        /// Writes as many address octets as GetAddressBytes returns (4 for IPv4), then the port,
        /// giving the 6-octet form DecodeIPEP reads.
        /// </summary>
        public static void EncodeIPEP(BuildBufferBase bbuf, IPEndPoint ipep)
        {
            bbuf.AddBytes(ipep.Address.GetAddressBytes());
            bbuf.AddUInt16(ipep.Port);
        }

        public override string ToString()
        {
            // The base text is just the function name; subclasses with fields override this to
            // show them.
            return function.ToString();
        }
    }

    /// <summary>
    /// No fields after the header, so Encode writes only the header plus the NPDU, and Decode
    /// leaves ptr at the NPDU.
    /// </summary>
    public class BVLCinfoOriginalUnicastNPDU : BVLCinfo
    {
        public override BACNET_BVLC_FUNCTION function
        {
            get { return BACNET_BVLC_FUNCTION.ORIGINAL_UNICAST_NPDU; }
        }

        public override bool carriesNPDU
        {
            get { return true; }
        }
    }

    public class BVLCinfoOriginalBroadcastNPDU : BVLCinfo
    {
        public override BACNET_BVLC_FUNCTION function
        {
            get { return BACNET_BVLC_FUNCTION.ORIGINAL_BROADCAST_NPDU; }
        }

        public override bool carriesNPDU
        {
            get { return true; }
        }

        public override bool isBroadcast
        {
            // Marks this original as a local broadcast, unlike the unicast variant, which keeps
            // the default false.
            get { return true; }
        }
    }

    /// <summary>
    /// Sent by a foreign device to its BBMD, which forwards the NPDU as a broadcast
    /// </summary>
    public class BVLCinfoDistributeBroadcastToNetwork : BVLCinfo
    {
        public override BACNET_BVLC_FUNCTION function
        {
            get { return BACNET_BVLC_FUNCTION.DISTRIBUTE_BROADCAST_TO_NETWORK; }
        }

        public override bool carriesNPDU
        {
            get { return true; }
        }

        public override bool isBroadcast
        {
            // Also counts as a broadcast although it travels to one BBMD as a unicast datagram;
            // the flag describes what is asked for, not how it is sent.
            get { return true; }
        }
    }

    /// <summary>
    /// An NPDU a BBMD forwards; originalSource is the B/IP address of the device that first sent it
    /// </summary>
    public class BVLCinfoForwardedNPDU : BVLCinfo
    {
        /// <summary>
        /// Encoded as the 6 octets between the header and the NPDU; the parameterless constructor
        /// leaves it null until DecodeBody fills it.
        /// </summary>
        public myIPEndPoint originalSource;

        public BVLCinfoForwardedNPDU()
        {
        }

        public BVLCinfoForwardedNPDU(myIPEndPoint originalSource)
        {
            this.originalSource = originalSource;
        }

        /// <summary>
        /// Wraps a plain framework endpoint so callers holding an IPEndPoint need not convert it
        /// themselves.
        /// </summary>
        public BVLCinfoForwardedNPDU(IPEndPoint originalSource) : this(new myIPEndPoint(originalSource))
        {
        }

        public override BACNET_BVLC_FUNCTION function
        {
            get { return BACNET_BVLC_FUNCTION.FORWARDED_NPDU; }
        }

        public override bool carriesNPDU
        {
            get { return true; }
        }

        public override bool isBroadcast
        {
            // The forwarded NPDU is treated as a broadcast, so receivers handle it like an
            // Original-Broadcast arriving from originalSource.
            get { return true; }
        }

        protected override void EncodeBody(BuildBufferBase bbuf)
        {
            EncodeIPEP(bbuf, originalSource);
        }

        protected override void DecodeBody(BuildBufferBase bbuf, int end)
        {
            // Reads exactly 6 octets and ignores end; the NPDU that follows is left for the caller
            // at bbuf.ptr.
            originalSource = DecodeIPEP(bbuf);
        }

        public override string ToString()
        {
            return "Forwarded-NPDU from " + originalSource;
        }
    }

    /// <summary>
    /// BVLC-Result. A NAK of Read-BDT is READ_BROADCAST_DISTRIBUTION_TABLE_NAK (0x0020), of Read-FDT READ_FOREIGN_DEVICE_TABLE_NAK (0x0040)
    /// </summary>
    public class BVLCinfoResult : BVLCinfo
    {
        /// <summary>
        /// Sent and read as 2 octets; the parameterless constructor leaves the enum's zero value
        /// until DecodeBody sets it.
        /// </summary>
        public BACNET_BVLC_RESULT resultCode;

        public BVLCinfoResult()
        {
        }

        public BVLCinfoResult(BACNET_BVLC_RESULT resultCode)
        {
            this.resultCode = resultCode;
        }

        public override BACNET_BVLC_FUNCTION function
        {
            get { return BACNET_BVLC_FUNCTION.BVLC_RESULT; }
        }

        public bool isNak
        {
            // Any code other than successful completion, so the two read NAKs below are also NAKs
            // here.
            get { return resultCode != BACNET_BVLC_RESULT.SUCCESSFUL_COMPLETION; }
        }

        public bool isReadBDTNak
        {
            get { return resultCode == BACNET_BVLC_RESULT.READ_BROADCAST_DISTRIBUTION_TABLE_NAK; }
        }

        public bool isReadFDTNak
        {
            get { return resultCode == BACNET_BVLC_RESULT.READ_FOREIGN_DEVICE_TABLE_NAK; }
        }

        protected override void EncodeBody(BuildBufferBase bbuf)
        {
            bbuf.AddUInt16((int)resultCode);
        }

        protected override void DecodeBody(BuildBufferBase bbuf, int end)
        {
            // Any 16-bit value is accepted; a code with no enum name is kept as its number rather
            // than rejected.
            resultCode = (BACNET_BVLC_RESULT)BACnetTag.GetUInt16(bbuf);
        }

        public override string ToString()
        {
            return "BVLC-Result " + resultCode;
        }
    }

    public class BVLCinfoWriteBDT : BVLCinfo
    {
        /// <summary>
        /// Initialised empty so a Write-BDT built without a list encodes as a bare 4-octet header.
        /// </summary>
        public List<BDTentry> bdt = new List<BDTentry>();

        public BVLCinfoWriteBDT()
        {
        }

        public BVLCinfoWriteBDT(List<BDTentry> bdt)
        {
            // Keeps the caller's list reference, so later changes to that list change what Encode
            // writes.
            this.bdt = bdt;
        }

        public override BACNET_BVLC_FUNCTION function
        {
            get { return BACNET_BVLC_FUNCTION.WRITE_BROADCAST_DISTRIBUTION_TABLE; }
        }

        protected override void EncodeBody(BuildBufferBase bbuf)
        {
            // Entries go back to back, 10 octets each, with no count; the receiver derives the
            // count from the length field.
            foreach (BDTentry e in bdt)
            {
                e.Encode(bbuf);
            }
        }

        protected override void DecodeBody(BuildBufferBase bbuf, int end)
        {
            // Replaces the list with what the body holds; an empty body gives an empty list.
            bdt = BDTentry.DecodeList(bbuf, end);
        }
    }

    public class BVLCinfoReadBDT : BVLCinfo
    {
        public override BACNET_BVLC_FUNCTION function
        {
            // No fields, so Decode accepts this only with a length of exactly 4.
            get { return BACNET_BVLC_FUNCTION.READ_BROADCAST_DISTRIBUTION_TABLE; }
        }
    }

    public class BVLCinfoReadBDTAck : BVLCinfo
    {
        /// <summary>
        /// As for Write-BDT, an empty list encodes as a header with no entries.
        /// </summary>
        public List<BDTentry> bdt = new List<BDTentry>();

        public BVLCinfoReadBDTAck()
        {
        }

        public BVLCinfoReadBDTAck(List<BDTentry> bdt)
        {
            this.bdt = bdt;
        }

        public override BACNET_BVLC_FUNCTION function
        {
            get { return BACNET_BVLC_FUNCTION.READ_BROADCAST_DISTRIBUTION_TABLE_ACK; }
        }

        protected override void EncodeBody(BuildBufferBase bbuf)
        {
            foreach (BDTentry e in bdt)
            {
                e.Encode(bbuf);
            }
        }

        protected override void DecodeBody(BuildBufferBase bbuf, int end)
        {
            bdt = BDTentry.DecodeList(bbuf, end);
        }

        public override string ToString()
        {
            // Entries are joined through BDTentry.ToString, so all-ones masks show as bare
            // endpoints.
            return "Read-BDT-Ack [" + string.Join(", ", bdt) + "]";
        }
    }

    public class BVLCinfoRegisterForeignDevice : BVLCinfo
    {
        /// <summary>
        /// The only field: 2 octets, making a well-formed message exactly 6 octets long.
        /// </summary>
        public ushort timeToLive;

        public BVLCinfoRegisterForeignDevice()
        {
        }

        public BVLCinfoRegisterForeignDevice(ushort timeToLive)
        {
            this.timeToLive = timeToLive;
        }

        public override BACNET_BVLC_FUNCTION function
        {
            get { return BACNET_BVLC_FUNCTION.REGISTER_FOREIGN_DEVICE; }
        }

        protected override void EncodeBody(BuildBufferBase bbuf)
        {
            bbuf.AddUInt16(timeToLive);
        }

        protected override void DecodeBody(BuildBufferBase bbuf, int end)
        {
            timeToLive = BACnetTag.GetUInt16(bbuf);
        }
    }

    public class BVLCinfoReadFDT : BVLCinfo
    {
        public override BACNET_BVLC_FUNCTION function
        {
            // No fields, so a valid Read-FDT is exactly the 4-octet header.
            get { return BACNET_BVLC_FUNCTION.READ_FOREIGN_DEVICE_TABLE; }
        }
    }

    public class BVLCinfoReadFDTAck : BVLCinfo
    {
        /// <summary>
        /// Each entry is 10 octets on the wire, written back to back with no count.
        /// </summary>
        public List<FDTentry> foreignDeviceTable = new List<FDTentry>();

        public BVLCinfoReadFDTAck()
        {
        }

        public BVLCinfoReadFDTAck(List<FDTentry> fdt)
        {
            // Stores the caller's list reference, not a copy.
            foreignDeviceTable = fdt;
        }

        public override BACNET_BVLC_FUNCTION function
        {
            get { return BACNET_BVLC_FUNCTION.READ_FOREIGN_DEVICE_TABLE_ACK; }
        }

        protected override void EncodeBody(BuildBufferBase bbuf)
        {
            foreach (FDTentry e in foreignDeviceTable)
            {
                e.Encode(bbuf);
            }
        }

        protected override void DecodeBody(BuildBufferBase bbuf, int end)
        {
            foreignDeviceTable = FDTentry.DecodeList(bbuf, end);
        }

        public override string ToString()
        {
            return "Read-FDT-Ack [" + string.Join(", ", foreignDeviceTable) + "]";
        }
    }

    public class BVLCinfoDeleteFDTEntry : BVLCinfo
    {
        /// <summary>
        /// The foreign device table entry to delete, named by its 6-octet B/IP address; null until
        /// set by a constructor or DecodeBody.
        /// </summary>
        public myIPEndPoint ipAddr;

        public BVLCinfoDeleteFDTEntry()
        {
        }

        public BVLCinfoDeleteFDTEntry(myIPEndPoint ipAddr)
        {
            this.ipAddr = ipAddr;
        }

        public override BACNET_BVLC_FUNCTION function
        {
            get { return BACNET_BVLC_FUNCTION.DELETE_FOREIGN_DEVICE_TABLE_ENTRY; }
        }

        protected override void EncodeBody(BuildBufferBase bbuf)
        {
            EncodeIPEP(bbuf, ipAddr);
        }

        protected override void DecodeBody(BuildBufferBase bbuf, int end)
        {
            ipAddr = DecodeIPEP(bbuf);
        }
    }

    /// <summary>
    /// One Broadcast Distribution Table entry: a BBMD's B/IP address and its broadcast distribution mask (J.4.3)
    /// </summary>
    public class BDTentry : IComparable<BDTentry>, IComparable
    {
        /// <summary>
        /// The BBMD's B/IP address and port, the first 6 of the entry's 10 octets.
        /// </summary>
        public myIPEndPoint ipEndPoint;
        /// <summary>
        /// The last 4 octets of the entry; Encode writes its bytes unchanged, so it is expected to
        /// be IPv4.
        /// </summary>
        public IPAddress broadcastMask;

        public BDTentry(myIPEndPoint ipEndPoint, IPAddress broadcastMask)
        {
            this.ipEndPoint = ipEndPoint;
            this.broadcastMask = broadcastMask;
        }

        /// <summary>
        /// 6 octets of address and port followed by 4 mask octets, 10 in all, which is the entry
        /// size DecodeList checks for.
        /// </summary>
        public void Encode(BuildBufferBase bbuf)
        {
            BVLCinfo.EncodeIPEP(bbuf, ipEndPoint);
            bbuf.AddBytes(broadcastMask.GetAddressBytes());
        }

        public static BDTentry Decode(BuildBufferBase bbuf)
        {
            myIPEndPoint ipep = BVLCinfo.DecodeIPEP(bbuf);
            return new BDTentry(ipep, new IPAddress(BACnetTag.GetBytes(bbuf, 4)));
        }

        public static List<BDTentry> DecodeList(BuildBufferBase bbuf, int end)
        {
            // The body must split into whole 10-octet entries: 20 octets give two entries, 24
            // throw, and 0 give an empty list.
            if ((end - bbuf.ptr) % 10 != 0)
            {
                throw new ProtocolException("m2944 - BDT length is not a multiple of 10", null, ProtocolException.ExceptionType.Invalid);
            }
            List<BDTentry> list = new List<BDTentry>();
            // Decode always advances 10 octets, so after the check above the loop stops exactly at
            // end.
            while (bbuf.ptr < end)
            {
                list.Add(Decode(bbuf));
            }
            return list;
        }

        public int CompareTo(BDTentry other)
        {
            // A null other sorts before any entry.
            if (other == null) return 1;
            // Orders by address octets, then port, then mask, so sorted tables compare entry by
            // entry regardless of the order received.
            int c = CompareIPEP(ipEndPoint, other.ipEndPoint);
            if (c != 0) return c;
            return CompareBytes(broadcastMask.GetAddressBytes(), other.broadcastMask.GetAddressBytes());
        }

        public int CompareTo(object obj)
        {
            return CompareTo(obj as BDTentry);
        }

        internal static int CompareIPEP(IPEndPoint a, IPEndPoint b)
        {
            int c = CompareBytes(a.Address.GetAddressBytes(), b.Address.GetAddressBytes());
            if (c != 0) return c;
            return a.Port.CompareTo(b.Port);
        }

        internal static int CompareBytes(byte[] a, byte[] b)
        {
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
            {
                if (a[i] != b[i]) return a[i].CompareTo(b[i]);
            }
            return a.Length.CompareTo(b.Length);
        }

        public override bool Equals(object obj)
        {
            BDTentry o = obj as BDTentry;
            // Equal only when both endpoint and mask match, consistent with CompareTo returning 0.
            return o != null && o.ipEndPoint.Equals(ipEndPoint) && o.broadcastMask.Equals(broadcastMask);
        }

        public override int GetHashCode()
        {
            // Combines the same two fields Equals compares, so equal entries hash alike.
            return ipEndPoint.GetHashCode() ^ broadcastMask.GetHashCode();
        }

        public override string ToString()
        {
            // An all-ones mask is shown as the bare endpoint; any other mask is appended after a
            // slash.
            if (broadcastMask.Equals(IPAddress.Broadcast))
            {
                return ipEndPoint.ToString();
            }
            return ipEndPoint + "/" + broadcastMask;
        }
    }

    /// <summary>
    /// One Foreign Device Table entry: the foreign device's B/IP address, the TTL it registered with, and the seconds left (J.5.2)
    /// </summary>
    public class FDTentry : IComparable<FDTentry>, IComparable
    {
        /// <summary>
        /// Sorting, equality and the hash all key on this address; equality and the hash also use
        /// time_to_live.
        /// </summary>
        public myIPEndPoint ipAddr;
        public ushort time_to_live;
        /// <summary>
        /// Counts down between reads, so Equals, GetHashCode and the pertinent text leave it out.
        /// </summary>
        public ushort timeRemaining;

        public FDTentry(myIPEndPoint ipAddr, ushort time_to_live, ushort timeRemaining)
        {
            this.ipAddr = ipAddr;
            this.time_to_live = time_to_live;
            this.timeRemaining = timeRemaining;
        }

        public void Encode(BuildBufferBase bbuf)
        {
            // 6 octets of address and port, then TTL and remaining at 2 octets each: 10 octets,
            // the size DecodeList checks.
            BVLCinfo.EncodeIPEP(bbuf, ipAddr);
            bbuf.AddUInt16(time_to_live);
            bbuf.AddUInt16(timeRemaining);
        }

        public static FDTentry Decode(BuildBufferBase bbuf)
        {
            myIPEndPoint ipep = BVLCinfo.DecodeIPEP(bbuf);
            ushort ttl = BACnetTag.GetUInt16(bbuf);
            ushort rem = BACnetTag.GetUInt16(bbuf);
            return new FDTentry(ipep, ttl, rem);
        }

        public static List<FDTentry> DecodeList(BuildBufferBase bbuf, int end)
        {
            // Same rule as the BDT: whole 10-octet entries only, and an empty body gives an empty
            // list.
            if ((end - bbuf.ptr) % 10 != 0)
            {
                throw new ProtocolException("m2945 - FDT length is not a multiple of 10", null, ProtocolException.ExceptionType.Invalid);
            }
            List<FDTentry> list = new List<FDTentry>();
            while (bbuf.ptr < end)
            {
                list.Add(Decode(bbuf));
            }
            return list;
        }

        public int CompareTo(FDTentry other)
        {
            if (other == null) return 1;
            // Orders only by endpoint, so two entries for one device with different TTLs compare
            // as 0 even though Equals says they differ.
            return BDTentry.CompareIPEP(ipAddr, other.ipAddr);
        }

        public int CompareTo(object obj)
        {
            return CompareTo(obj as FDTentry);
        }

        public override bool Equals(object obj)
        {
            FDTentry o = obj as FDTentry;
            // Address and TTL only, so the same registration seen in two reads is equal while its
            // remaining time differs.
            return o != null && o.ipAddr.Equals(ipAddr) && o.time_to_live == time_to_live;
        }

        public override int GetHashCode()
        {
            // XOR with the TTL keeps the hash in step with Equals, which also ignores
            // timeRemaining.
            return ipAddr.GetHashCode() ^ time_to_live;
        }

        /// <summary>
        /// pertinent: only what stays the same from read to read (address and TTL), not the seconds remaining
        /// </summary>
        public string ToString(bool pertinent)
        {
            if (pertinent)
            {
                // Left-aligning the address in 21 characters fits a dotted IPv4 address, a colon
                // and a five-digit port (15 + 1 + 5), so TTL columns line up if the endpoint
                // prints that way.
                return string.Format("{0,-21} TTL {1}", ipAddr, time_to_live);
            }
            return string.Format("{0,-21} TTL {1} remaining {2}", ipAddr, time_to_live, timeRemaining);
        }

        public override string ToString()
        {
            // Only the address, which is what identifies a foreign device in the table.
            return ipAddr.ToString();
        }
    }
}
