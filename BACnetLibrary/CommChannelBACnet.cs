using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BaseLibrary;
using Reporters;

namespace BACnetLibrary
{
    /// <summary>
    /// One BACnet/IP port of ours: a UDP socket (002's OurSocket inside a PhysChannelUDP), the broadcast address of its IP subnet,
    /// and the BACnet network number configured for it (0 if none). A receive thread decodes each datagram into a BACnetInPacket
    /// and hands it to the BACnetManager's incoming queue.
    /// </summary>
    public class CommChannelBACnet
    {
        public const int DefaultBACnetPort = 47808;

        public string name;
        public string interfaceName;
        public int port;
        public IPAddress broadcastAddress;
        public int broadcastPort;
        public BACnetManager bacnetManager;
        public PhysChannelUDP physChannel;

        /// <summary>
        /// The network number configured for this channel's network, 0 if not configured
        /// </summary>
        public ushort PredefinedLocalNetworkNumber;

        /// <summary>
        /// The network number a Network-Number-Is told us, 0 if none yet
        /// </summary>
        public ushort learnedNetworkNumber;

        public long packetsReceived;
        public long packetsSent;
        public long packetsUndecodable;

        Thread receiveThread;
        volatile bool closing;

        public CommChannelBACnet(BACnetManager bacnetManager, string name, string interfaceName, int port, IPAddress broadcastAddress, int broadcastPort, ushort networkNumber)
        {
            this.bacnetManager = bacnetManager;
            this.name = name;
            this.interfaceName = interfaceName;
            this.port = port;
            this.broadcastAddress = broadcastAddress;
            this.broadcastPort = broadcastPort;
            PredefinedLocalNetworkNumber = networkNumber;
        }

        public bool wasItConfigured
        {
            get { return PredefinedLocalNetworkNumber != 0; }
        }

        public OurSocket socket
        {
            get { return physChannel?.commChannelSocket; }
        }

        public bool isOpen
        {
            get { return physChannel != null && !closing; }
        }

        /// <summary>
        /// Opens the socket (throws ExceptionPortInUse if the port is taken) and starts the receive thread
        /// </summary>
        public void Open()
        {
            OurSocket sock = new OurSocket(interfaceName, port);
            try
            {
                // Windows: do not let an ICMP port-unreachable for an earlier send break the next receive
                const int SIO_UDP_CONNRESET = -1744830452;
                sock.IOControl(SIO_UDP_CONNRESET, new byte[] { 0, 0, 0, 0 }, null);
            }
            catch (Exception)
            {
            }
            physChannel = new PhysChannelUDP(sock, broadcastAddress);
            closing = false;
            receiveThread = new Thread(ReceiveLoop);
            receiveThread.Name = "BACnet Rx " + name;
            receiveThread.IsBackground = true;
            receiveThread.Start();
        }

        public void Close()
        {
            closing = true;
            try
            {
                socket?.Close();
            }
            catch (Exception)
            {
            }
            if (receiveThread != null && receiveThread != Thread.CurrentThread)
            {
                receiveThread.Join(1000);
            }
        }

        void ReceiveLoop()
        {
            byte[] buffer = new byte[2048];
            while (!closing && !BaseLib.shutDownInitiated)
            {
                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                int len;
                try
                {
                    len = socket.ReceiveFrom(buffer, ref remote);
                }
                catch (SocketException e)
                {
                    if (closing) return;
                    if (e.SocketErrorCode == SocketError.ConnectionReset || e.SocketErrorCode == SocketError.MessageSize) continue;
                    Reports.MessageNotify("m2950 - Receive failed on " + this + ": " + e.Message);
                    Thread.Sleep(100);
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                if (len <= 0) continue;
                packetsReceived++;
                try
                {
                    BuildBufferBase bbuf = new BuildBufferBase(buffer, 0, len);
                    CommChannelPacketUDP cpkt = new CommChannelPacketUDP(physChannel, bbuf, socket.LocalEndPoint, new myIPEndPoint((IPEndPoint)remote));
                    BACnetInPacket pkt = bacnetManager.DecodeIncoming(this, cpkt);
                    if (pkt != null)
                    {
                        bacnetManager.SubmitIncoming(pkt);
                    }
                }
                catch (Exception e)
                {
                    packetsUndecodable++;
                    Reports.MessageProtocol("m2951 - Could not decode packet from " + remote + " on " + this + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// Sends an encoded BVLL message to one UDP endpoint. Returns the number of octets sent (0 on failure).
        /// </summary>
        public int SendTo(BuildBufferBase bbuf, IPEndPoint ipep, Stopwatch latencyStopwatch)
        {
            if (physChannel == null || closing || ipep == null) return 0;
            packetsSent++;
            return physChannel.OurSendTo(bbuf, ipep, latencyStopwatch);
        }

        /// <summary>
        /// Sends an encoded BVLL message (an Original-Broadcast-NPDU) to the channel's broadcast address
        /// </summary>
        public void Broadcast(BuildBufferBase bbuf)
        {
            if (physChannel == null || closing) return;
            packetsSent++;
            physChannel.Broadcast(bbuf, broadcastPort, false);
        }

        public myIPEndPoint localEndPoint
        {
            get
            {
                IPEndPoint ep = socket?.LocalEndPoint as IPEndPoint;
                return ep == null ? null : new myIPEndPoint(ep);
            }
        }

        public override string ToString()
        {
            return string.Format("{0} ({1}:{2})", name, interfaceName, port);
        }

        /// <summary>
        /// The channel at the top of this one's stack (channels here are not stacked: the channel itself)
        /// </summary>
        public CommChannelBACnet topLevelChannel
        {
            get { return this; }
        }

        /// <summary>
        /// The UDP port under this channel (the diagnostics' name for physChannel)
        /// </summary>
        public PhysChannelUDP udpComms
        {
            get { return physChannel; }
        }

        /// <summary>
        /// Who-Is (no instance range) to route's node, sent through this channel's manager
        /// </summary>
        public void SendWhoIs(BACnetManager mgr, BACnetRoute route)
        {
            mgr.SendWhoIs(route, 255);
        }

        /// <summary>
        /// Closes the channel and takes it off its manager's list
        /// </summary>
        public void ShutDown()
        {
            Close();
            lock (bacnetManager.listOfBACnetChannels)
            {
                bacnetManager.listOfBACnetChannels.Remove(this);
            }
        }
    }

    /// <summary>
    /// A channel on a B/IP (UDP) network
    /// </summary>
    public class CommChannelBACnetIP : CommChannelBACnet
    {
        public CommChannelBACnetIP(BACnetManager bacnetManager, string name, string interfaceName, int port, IPAddress broadcastAddress, int broadcastPort, ushort networkNumber)
            : base(bacnetManager, name, interfaceName, port, broadcastAddress, broadcastPort, networkNumber)
        {
        }

        /// <summary>
        /// An extra channel of a diagnostic's own on interfaceName:port (no network number, broadcasts to 255.255.255.255),
        /// opened at once; what it receives goes through the manager to the registered queues, queue among them
        /// </summary>
        public CommChannelBACnetIP(BACnetManager bacnetManager, string interfaceName, int port, PacketQueue queue)
            : base(bacnetManager, interfaceName + ":" + port, interfaceName, port, IPAddress.Broadcast, port, 0)
        {
            Open();
        }
    }

    /// <summary>
    /// A B/IP channel of ours registered as a foreign device with a BBMD (J.5.2)
    /// </summary>
    public class CommChannelBACnetBBMD : CommChannelBACnetIP
    {
        public IPEndPoint bbmdEndPoint;
        public ushort timeToLive;

        public CommChannelBACnetBBMD(BACnetManager bacnetManager, string name, string interfaceName, int port, IPEndPoint bbmdEndPoint, ushort timeToLive)
            : base(bacnetManager, name, interfaceName, port, bbmdEndPoint.Address, bbmdEndPoint.Port, 0)
        {
            this.bbmdEndPoint = bbmdEndPoint;
            this.timeToLive = timeToLive;
        }

        /// <summary>
        /// Sends Register-Foreign-Device to the BBMD (repeat it before timeToLive runs out)
        /// </summary>
        public void RegisterForeignDevice()
        {
            SendTo(OutgoingMessages.RegisterForeignDevice(timeToLive), bbmdEndPoint, null);
        }
    }

    /// <summary>
    /// The packets of a capture file, seen from the captured node at captureIPEP: they are incoming or outgoing to it
    /// </summary>
    public class CommChannelBACnetPcapFile : CommChannelBACnet
    {
        public myIPEndPoint captureIPEP;

        public CommChannelBACnetPcapFile(BACnetManager bacnetManager, string name, myIPEndPoint captureIPEP)
            : base(bacnetManager, name, captureIPEP?.Address.ToString(), captureIPEP == null ? 0 : captureIPEP.Port, null, 0, 0)
        {
            this.captureIPEP = captureIPEP;
        }
    }
}
