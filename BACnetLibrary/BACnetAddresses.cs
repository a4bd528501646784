// BACnet address family: MAC addresses (BACnetMACaddress and its kinds: IPEP for B/IP 6 octets, MSTP 1 octet, Broadcast 0 octets,
// Generic for any other length) and BACnetAddress / ADR (network number + MAC).
// BACnetMACaddress.Factory(string) parses "a.b.c.d:port", "a.b.c.d", "12" (MS/TP), "0A:0B:..." (hex); Factory(byte[]) builds from octets.
// All compare by value (Equals, GetHashCode, CompareTo) so they can be dictionary keys.
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using BaseLibrary;

namespace BACnetLibrary
{
    /// <summary>
    /// A data link (MAC) address, as carried in the NPCI SADR/DADR
    /// </summary>
    public abstract class BACnetMACaddress : IComparable<BACnetMACaddress>, IComparable
    {
        /// <summary>
        /// Number of octets (the NPCI DLEN/SLEN)
        /// </summary>
        public abstract int length { get; }

        public abstract byte[] ToByteArray();

        /// <summary>
        /// Writes the MAC octets (without a length)
        /// </summary>
        public void Encode(BuildBufferBase bbuf)
        {
            bbuf.AddBytes(ToByteArray());
        }

        public bool isBroadcast
        {
            get { return length == 0; }
        }

        /// <summary>
        /// The broadcast MAC (length 0)
        /// </summary>
        public static BACnetMACaddress GetBroadcastAddress()
        {
            return new BACnetMACAddressBroadcast();
        }

        /// <summary>
        /// Builds the right kind of MAC from its octets: 0 -> Broadcast, 1 -> MSTP, 6 -> IPEP, else Generic
        /// </summary>
        public static BACnetMACaddress Factory(byte[] octets)
        {
            switch (octets.Length)
            {
                case 0:
                    return new BACnetMACAddressBroadcast();
                case 1:
                    return new BACnetMACAddressMSTP(octets[0]);
                case 6:
                    return new BACnetMACaddressIPEP(octets);
                default:
                    return new BACnetMACaddressGeneric(octets);
            }
        }

        /// <summary>
        /// Parses "a.b.c.d:port", "a.b.c.d" (port 47808), a decimal MS/TP MAC "0".."255", or hex octets "0A:1B:2C" / "0A-1B" / "0x0A1B".
        /// An empty string gives a broadcast MAC. Throws FormatException otherwise.
        /// </summary>
        public static BACnetMACaddress Factory(string mac)
        {
            string s = (mac ?? "").Trim();
            if (s.Length == 0)
            {
                return new BACnetMACAddressBroadcast();
            }
            IPAddress ip;
            int colon = s.LastIndexOf(':');
            if (s.Count(c => c == '.') == 3)
            {
                if (colon > 0)
                {
                    int port;
                    if (IPAddress.TryParse(s.Substring(0, colon), out ip) && int.TryParse(s.Substring(colon + 1), out port) && port > 0 && port <= 65535)
                    {
                        return new BACnetMACaddressIPEP(new myIPEndPoint(ip, port));
                    }
                }
                else if (IPAddress.TryParse(s, out ip))
                {
                    return new BACnetMACaddressIPEP(new myIPEndPoint(ip, CommChannelBACnet.DefaultBACnetPort));
                }
                throw new FormatException("m2930 - Not a B/IP address: " + mac);
            }
            byte b;
            if (byte.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out b))
            {
                return new BACnetMACAddressMSTP(b);
            }
            string hex = s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? s.Substring(2) : s;
            string[] parts = hex.Split(new char[] { ':', '-', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            byte[] octets;
            try
            {
                if (parts.Length > 1)
                {
                    octets = parts.Select(p => byte.Parse(p, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToArray();
                }
                else
                {
                    if (hex.Length % 2 != 0) hex = "0" + hex;
                    octets = new byte[hex.Length / 2];
                    for (int i = 0; i < octets.Length; i++)
                    {
                        octets[i] = byte.Parse(hex.Substring(2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    }
                }
            }
            catch (Exception)
            {
                throw new FormatException("m2931 - Not a MAC address: " + mac);
            }
            return Factory(octets);
        }

        public override bool Equals(object obj)
        {
            BACnetMACaddress o = obj as BACnetMACaddress;
            return o != null && o.ToByteArray().SequenceEqual(ToByteArray());
        }

        public override int GetHashCode()
        {
            int h = length;
            foreach (byte b in ToByteArray())
            {
                h = h * 31 + b;
            }
            return h;
        }

        public int CompareTo(BACnetMACaddress other)
        {
            if (other == null) return 1;
            if (length != other.length) return length.CompareTo(other.length);
            byte[] a = ToByteArray();
            byte[] b = other.ToByteArray();
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i]) return a[i].CompareTo(b[i]);
            }
            return 0;
        }

        public int CompareTo(object obj)
        {
            return CompareTo(obj as BACnetMACaddress);
        }

        public override string ToString()
        {
            return BitConverter.ToString(ToByteArray()).Replace("-", ":");
        }
    }

    /// <summary>
    /// B/IP MAC: 4 octets IPv4 address + 2 octets UDP port
    /// </summary>
    public class BACnetMACaddressIPEP : BACnetMACaddress
    {
        public myIPEndPoint ipEndPoint;

        public BACnetMACaddressIPEP(myIPEndPoint ipEndPoint)
        {
            this.ipEndPoint = ipEndPoint;
        }

        public BACnetMACaddressIPEP(IPEndPoint ipEndPoint)
        {
            this.ipEndPoint = ipEndPoint as myIPEndPoint ?? new myIPEndPoint(ipEndPoint);
        }

        public BACnetMACaddressIPEP(IPAddress address, int port)
        {
            ipEndPoint = new myIPEndPoint(address, port);
        }

        public BACnetMACaddressIPEP(byte[] octets)
        {
            if (octets.Length != 6)
            {
                throw new ProtocolException("m2932 - A B/IP address has 6 octets, not " + octets.Length, null, ProtocolException.ExceptionType.Invalid);
            }
            ipEndPoint = new myIPEndPoint(new IPAddress(new byte[] { octets[0], octets[1], octets[2], octets[3] }), (octets[4] << 8) | octets[5]);
        }

        /// <summary>
        /// The same endpoint as ipEndPoint
        /// </summary>
        public myIPEndPoint value
        {
            get { return ipEndPoint; }
            set { ipEndPoint = value; }
        }

        public override int length
        {
            get { return 6; }
        }

        public override byte[] ToByteArray()
        {
            byte[] res = new byte[6];
            Buffer.BlockCopy(ipEndPoint.Address.GetAddressBytes(), 0, res, 0, 4);
            res[4] = (byte)(ipEndPoint.Port >> 8);
            res[5] = (byte)ipEndPoint.Port;
            return res;
        }

        public override string ToString()
        {
            return ipEndPoint.ToString();
        }
    }

    /// <summary>
    /// MS/TP MAC: 1 octet (0..127 masters, up to 254 slaves)
    /// </summary>
    public class BACnetMACAddressMSTP : BACnetMACaddress
    {
        public byte value;

        public BACnetMACAddressMSTP(byte value)
        {
            this.value = value;
        }

        public override int length
        {
            get { return 1; }
        }

        public override byte[] ToByteArray()
        {
            return new byte[] { value };
        }

        public override string ToString()
        {
            return value.ToString();
        }
    }

    /// <summary>
    /// The zero-length MAC: a broadcast on the destination network (DLEN = 0)
    /// </summary>
    public class BACnetMACAddressBroadcast : BACnetMACaddress
    {
        public override int length
        {
            get { return 0; }
        }

        public override byte[] ToByteArray()
        {
            return new byte[0];
        }

        public override string ToString()
        {
            return "Broadcast";
        }
    }

    /// <summary>
    /// A MAC of any other length (e.g. Ethernet 6 octets seen via a router are still decoded as IPEP; ARCNET, LonTalk, VMAC 3 octets...)
    /// </summary>
    public class BACnetMACaddressGeneric : BACnetMACaddress
    {
        public byte[] octets;

        public BACnetMACaddressGeneric(byte[] octets)
        {
            this.octets = octets;
        }

        public override int length
        {
            get { return octets.Length; }
        }

        public override byte[] ToByteArray()
        {
            return (byte[])octets.Clone();
        }
    }

    /// <summary>
    /// A BACnet address: network number (0 = the local network, 65535 = global broadcast) and MAC
    /// </summary>
    public partial class BACnetAddress : IComparable<BACnetAddress>, IComparable
    {
        public const ushort LocalNetwork = 0;
        public const ushort GlobalBroadcastNetwork = 0xFFFF;

        public ushort networkNumber;
        public BACnetMACaddress mac;

        public BACnetAddress(int networkNumber, BACnetMACaddress mac)
        {
            if (networkNumber < 0 || networkNumber > 0xFFFF)
            {
                throw new ProgrammingException("m2933 - Network number out of range: " + networkNumber, null);
            }
            this.networkNumber = (ushort)networkNumber;
            this.mac = mac ?? new BACnetMACAddressBroadcast();
        }

        public bool isGlobalBroadcast
        {
            get { return networkNumber == GlobalBroadcastNetwork; }
        }

        public bool isBroadcast
        {
            get { return isGlobalBroadcast || mac.isBroadcast; }
        }

        /// <summary>
        /// Writes NET(2) LEN(1) MAC(LEN), as for the NPCI DNET/DLEN/DADR and SNET/SLEN/SADR
        /// </summary>
        public void Encode(BuildBufferBase bbuf)
        {
            bbuf.AddUInt16(networkNumber);
            byte[] octets = mac.ToByteArray();
            bbuf.AddByte(octets.Length);
            bbuf.AddBytes(octets);
        }

        /// <summary>
        /// Reads NET(2) LEN(1) MAC(LEN)
        /// </summary>
        public static BACnetAddress Decode(BuildBufferBase bbuf)
        {
            ushort net = BACnetTag.GetUInt16(bbuf);
            int len = BACnetTag.GetByte(bbuf);
            return new BACnetAddress(net, BACnetMACaddress.Factory(BACnetTag.GetBytes(bbuf, len)));
        }

        public override bool Equals(object obj)
        {
            BACnetAddress o = obj as BACnetAddress;
            return o != null && o.networkNumber == networkNumber && Equals(o.mac, mac);
        }

        public override int GetHashCode()
        {
            return networkNumber * 7919 + (mac == null ? 0 : mac.GetHashCode());
        }

        public int CompareTo(BACnetAddress other)
        {
            if (other == null) return 1;
            if (networkNumber != other.networkNumber) return networkNumber.CompareTo(other.networkNumber);
            if (mac == null) return other.mac == null ? 0 : -1;
            return mac.CompareTo(other.mac);
        }

        public int CompareTo(object obj)
        {
            return CompareTo(obj as BACnetAddress);
        }

        public override string ToString()
        {
            return networkNumber + ":" + mac;
        }
    }

    /// <summary>
    /// Short name for a BACnetAddress
    /// </summary>
    public partial class ADR : BACnetAddress
    {
        public ADR(ushort networkNumber, BACnetMACaddress mac) : base(networkNumber, mac)
        {
        }

        public ADR(int networkNumber, BACnetMACaddress mac) : base(networkNumber, mac)
        {
        }

        /// <summary>
        /// The NPCI destination address for node: its network and MAC address behind a router, null on our local network
        /// </summary>
        public static BACnetAddress Factory(BACnetNode node)
        {
            return node?.bacnetRoute?.destinationAddressForNPCI;
        }
    }
}
