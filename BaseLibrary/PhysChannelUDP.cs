using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace BaseLibrary
{
    /// <summary>
    /// A PhysChannel over a UDP OurSocket. Broadcasts go to the channel's broadcast address, which the
    /// channel's settings give (e.g. 127.255.255.255 on this machine).
    /// </summary>
    public class PhysChannelUDP : PhysChannel
    {
        public OurSocket commChannelSocket;
        public IPAddress broadcastAddress;

        /// <summary>
        /// The address and port our socket is bound to
        /// </summary>
        public myIPEndPoint localIPEP
        {
            // Builds a new wrapper on each read. The socket was bound in its constructor, so
            // LocalEndPoint is set.
            get { return new myIPEndPoint((IPEndPoint)commChannelSocket.LocalEndPoint); }
        }

        public PhysChannelUDP(OurSocket socket, IPAddress broadcastAddress)
        {
            commChannelSocket = socket;
            this.broadcastAddress = broadcastAddress;
        }

        /// <summary>
        /// Broadcast to the given port. noBTAcapture is set for the BTA's own packets, which must not be captured again.
        /// </summary>
        public void Broadcast(BuildBufferBase bbuf, int port, bool noBTAcapture)
        {
            IPEndPoint ipep = new IPEndPoint(broadcastAddress, port);
            if (noBTAcapture)
            {
                // Goes straight to Socket.SendTo, so there is no throttle, no lastSent restart and
                // no shutdown check. A send error is thrown to the caller instead of being
                // reported.
                commChannelSocket.SendTo(bbuf.buildbuf, bbuf.ptr, SocketFlags.None, ipep);
            }
            else
            {
                commChannelSocket.OurSendTo(bbuf, ipep, null);
            }
        }

        public int OurSendTo(BuildBufferBase bbuf, IPEndPoint ipep, Stopwatch latencyStopwatch)
        {
            return commChannelSocket.OurSendTo(bbuf, ipep, latencyStopwatch);
        }
    }
}
