using System;
using System.Net;

namespace BaseLibrary
{
    /// <summary>
    /// An IPEndPoint that can be made from "a.b.c.d:port" and can encode itself as a B/IP address (4 bytes address, 2 bytes port)
    /// </summary>
    public class myIPEndPoint : IPEndPoint
    {
        public myIPEndPoint(IPAddress address, int port) : base(address, port)
        {
        }

        public myIPEndPoint(IPEndPoint ipep) : base(ipep.Address, ipep.Port)
        {
        }

        public myIPEndPoint(string addressAndPort) : this(Parse(addressAndPort))
        {
        }

        static IPEndPoint Parse(string addressAndPort)
        {
            // Splitting on ':' rejects IPv6 text, which contains colons. A bad address, a
            // non-numeric port, or a port outside 0 to 65535 throws.
            string[] parts = addressAndPort.Split(':');
            if (parts.Length != 2)
            {
                throw new FormatException("m2900 - Expected a.b.c.d:port, not " + addressAndPort);
            }
            return new IPEndPoint(IPAddress.Parse(parts[0]), int.Parse(parts[1]));
        }

        public void Encode(BuildBufferBase bbuf)
        {
            bbuf.AddBytes(Address.GetAddressBytes());
            bbuf.AddUInt16(Port);
        }
    }
}
