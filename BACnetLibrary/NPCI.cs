// NPCI (clause 6.2): the network layer header of an NPDU. version, control bits (network message, DNET, SNET,
// expecting reply, priority), destinationAdr / sourceAdr (BACnetAddress, null when absent), hopCount (only with a DNET),
// and for network layer messages the message type (and vendor ID for proprietary types >= 0x80).
// NPCI.Decode(bbuf) reads it (ptr left at the APDU or network message body); npci.Encode(bbuf) writes it.
using System;
using BaseLibrary;
using static BACnetLibrary.BACnetEnums;

namespace BACnetLibrary
{
    public partial class NPCI
    {
        /// <summary>
        /// Decode rejects any other version with m2951, so changing this value changes both what
        /// Encode writes and what Decode accepts.
        /// </summary>
        public const byte BACNET_PROTOCOL_VERSION = 1;

        public byte version = BACNET_PROTOCOL_VERSION;
        public bool isNetworkMessage;
        public bool expectingReply;
        public BACNET_MESSAGE_PRIORITY priority = BACNET_MESSAGE_PRIORITY.NORMAL;
        /// <summary>
        /// DNET/DLEN/DADR, or null for the local network. DLEN 0 (a BACnetMACAddressBroadcast) is a broadcast on DNET; DNET 65535 is global.
        /// </summary>
        public BACnetAddress destinationAdr;
        /// <summary>
        /// SNET/SLEN/SADR, or null when the message came from the local network (no router in between)
        /// </summary>
        public BACnetAddress sourceAdr;

        /// <summary>
        /// The device tree's name for destinationAdr
        /// </summary>
        public BACnetAddress dadr
        {
            get { return destinationAdr; }
            set { destinationAdr = value; }
        }
        /// <summary>
        /// Present on the wire only with a destinationAdr: null when absent; encoded as 255 if null while destinationAdr is set
        /// </summary>
        public byte? hopCount;
        public MessageTypeNet.NETWORK_MESSAGE_TYPE networkMessageType;
        /// <summary>
        /// Only for proprietary network message types (0x80..0xFF)
        /// </summary>
        public ushort vendorID;

        public NPCI()
        {
        }

        /// <summary>
        /// An NPCI that says the message came from sourceAdr through a router
        /// </summary>
        public NPCI(BACnetAddress sourceAdr)
        {
            this.sourceAdr = sourceAdr;
        }

        public NPCI(BACnetAddress destinationAdr, BACnetAddress sourceAdr, bool expectingReply)
        {
            this.destinationAdr = destinationAdr;
            this.sourceAdr = sourceAdr;
            this.expectingReply = expectingReply;
        }

        public byte control
        {
            get
            {
                // Control octet layout: bit 7 is a network message, bit 5 means a DNET is present,
                // bit 3 means an SNET is present, bit 2 is expecting reply, and bits 1..0 hold the
                // priority. Bits 6 and 4 always stay zero. For example, a destination plus
                // expecting reply with priority bits 0 gives 0x24.
                int c = (int)priority & 0x03;
                if (isNetworkMessage) c |= 0x80;
                if (destinationAdr != null) c |= 0x20;
                if (sourceAdr != null) c |= 0x08;
                if (expectingReply) c |= 0x04;
                return (byte)c;
            }
        }

        public bool isProprietaryNetworkMessage
        {
            // This is false for any application message, whatever networkMessageType holds, so no
            // vendor ID is written or read for one.
            get { return isNetworkMessage && (int)networkMessageType >= 0x80; }
        }

        /// <summary>
        /// The encoded NPCI on its own
        /// </summary>
        public byte[] Encode()
        {
            BuildBufferBase bbuf = new BuildBufferBase();
            Encode(bbuf);
            return bbuf.ToArray();
        }

        public void Encode(BuildBufferBase bbuf)
        {
            // The wire order is fixed, and Decode reads the fields in this same order: version,
            // control, destination, source, hop count, message type, vendor ID.
            bbuf.AddByte(version);
            bbuf.AddByte(control);
            if (destinationAdr != null)
            {
                destinationAdr.Encode(bbuf);
            }
            if (sourceAdr != null)
            {
                // Refuses the SNET and SLEN values that Decode rejects with m2954 and m2955. When
                // it throws, bbuf already holds the version, the control octet and any destination
                // bytes.
                if (sourceAdr.networkNumber == BACnetAddress.LocalNetwork || sourceAdr.networkNumber == BACnetAddress.GlobalBroadcastNetwork || sourceAdr.mac.length == 0)
                {
                    throw new ProgrammingException("m2950 - SNET must be 1..65534 and SLEN non-zero: " + sourceAdr, null);
                }
                sourceAdr.Encode(bbuf);
            }
            if (destinationAdr != null)
            {
                // The hop count belongs to the destination but follows the source on the wire. A
                // null count goes out as 255.
                bbuf.AddByte(hopCount ?? 255);
            }
            if (isNetworkMessage)
            {
                bbuf.AddByte((int)networkMessageType);
                if (isProprietaryNetworkMessage)
                {
                    bbuf.AddUInt16(vendorID);
                }
            }
        }

        public static NPCI Decode(BuildBufferBase bbuf)
        {
            NPCI npci = new NPCI();
            npci.version = BACnetTag.GetByte(bbuf);
            if (npci.version != BACNET_PROTOCOL_VERSION)
            {
                throw new ProtocolException("m2951 - NPDU version " + npci.version + " is not 1", null, ProtocolException.ExceptionType.Invalid);
            }
            byte control = BACnetTag.GetByte(bbuf);
            // 0x50 covers bits 6 and 4, which are reserved in the control octet.
            if ((control & 0x50) != 0)
            {
                throw new ProtocolException(string.Format("m2952 - NPCI control 0x{0:X2} has reserved bits set", control), null, ProtocolException.ExceptionType.Invalid);
            }
            npci.isNetworkMessage = (control & 0x80) != 0;
            npci.expectingReply = (control & 0x04) != 0;
            // Only the low two bits are kept, so the priority is always 0..3.
            npci.priority = (BACNET_MESSAGE_PRIORITY)(control & 0x03);
            if ((control & 0x20) != 0)
            {
                npci.destinationAdr = BACnetAddress.Decode(bbuf);
                // Only a DNET of 0 is refused here. Every other network number, the global one
                // included, is accepted.
                if (npci.destinationAdr.networkNumber == 0)
                {
                    throw new ProtocolException("m2953 - DNET of 0", null, ProtocolException.ExceptionType.MustNotBeZero);
                }
            }
            if ((control & 0x08) != 0)
            {
                npci.sourceAdr = BACnetAddress.Decode(bbuf);
                if (npci.sourceAdr.networkNumber == BACnetAddress.LocalNetwork || npci.sourceAdr.networkNumber == BACnetAddress.GlobalBroadcastNetwork)
                {
                    throw new ProtocolException("m2954 - Illegal SNET " + npci.sourceAdr.networkNumber, null, ProtocolException.ExceptionType.Invalid);
                }
                if (npci.sourceAdr.mac.length == 0)
                {
                    throw new ProtocolException("m2955 - SLEN of 0", null, ProtocolException.ExceptionType.MustNotBeZero);
                }
            }
            // Read after the source to match the wire order. Without a DNET, hopCount stays null.
            if (npci.destinationAdr != null)
            {
                npci.hopCount = BACnetTag.GetByte(bbuf);
            }
            if (npci.isNetworkMessage)
            {
                npci.networkMessageType = (MessageTypeNet.NETWORK_MESSAGE_TYPE)BACnetTag.GetByte(bbuf);
                // Only message types 0x80 and above carry the two-octet vendor ID.
                if (npci.isProprietaryNetworkMessage)
                {
                    npci.vendorID = BACnetTag.GetUInt16(bbuf);
                }
            }
            return npci;
        }

        public override string ToString()
        {
            string s = "NPCI";
            if (destinationAdr != null) s += " D=" + destinationAdr + " hop " + hopCount;
            if (sourceAdr != null) s += " S=" + sourceAdr;
            if (expectingReply) s += " ER";
            if (isNetworkMessage) s += " " + networkMessageType;
            return s;
        }
    }
}
