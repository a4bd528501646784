/*
 * Pairs a received buffer with its channel and its UTC arrival time. The UDP subclass also keeps
 * the local and remote endpoints.
 */
using System;
using System.Net;

namespace BaseLibrary
{
    public class CommChannelPacket
    {
        public BuildBufferBase inbuf;
        public PhysChannel physChannel;
        public DateTime timeStamp;  // when received
        public CommChannelPacket(PhysChannel channel, BuildBufferBase buffer)
        {
            timeStamp = DateTime.UtcNow;
            inbuf = buffer;
            physChannel = channel;
        }
    }
    public class CommChannelPacketUDP : CommChannelPacket
    {
        public myIPEndPoint remoteIPEP;
        public System.Net.IPEndPoint localIPEP;
        public CommChannelPacketUDP(PhysChannel channel, BuildBufferBase buffer,
            System.Net.EndPoint localEndPoint, myIPEndPoint ipep) : base(channel, buffer)
        {
            // The cast throws if localEndPoint is not an IPEndPoint.
            this.localIPEP = (System.Net.IPEndPoint)localEndPoint;
            remoteIPEP = ipep;
        }
    }
}
