using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using BaseLibrary;
using Reporters;

namespace BACnetLibrary
{
    public delegate bool delegateAppLayerHandler(BACnetInPacket pkt);

    public delegate void delegateIDmessageReceived(ExchangeType exchange, bool localOnly);

    /// <summary>
    /// Called when a background job (a scan, a discovery, a run of diagnostics) has finished
    /// </summary>
    public delegate void delegateOnCompletion();

    /// <summary>
    /// The BACnet runtime: the comm channels (one UDP port each) read from the Connections file, the incoming queue and its
    /// dispatch thread, the table of requests waiting for a response (matched by invoke id and peer, or by what the response is),
    /// the router cache (which router leads to which network) and the network number agents.
    /// </summary>
    public class BACnetManager
    {
        public string name;
        public uint deviceInstance;

        public delegateAppLayerHandler AppLayerHandler;

        public List<CommChannelBACnet> listOfBACnetChannels = new List<CommChannelBACnet>();
        public ConcurrentQueue<BACnetInPacket> bacnetManagerIncomingQueue = new ConcurrentQueue<BACnetInPacket>();
        public List<RouterCacheEntry> accessibleNetworks = new List<RouterCacheEntry>();
        public List<NetworkNumberAgent> listOfNetworkNumberAgents = new List<NetworkNumberAgent>();

        public string connectionsFilename;

        BACnetDevice _device;

        /// <summary>
        /// This program as a BACnet device (instance deviceInstance), e.g. the subscriber a diagnostic names in a request
        /// </summary>
        public BACnetDevice device
        {
            get
            {
                if (_device == null) _device = new BACnetDevice((BACnetRoute)null) { bacnetDeviceObject = new BO_DeviceObject(deviceInstance, name) };
                return _device;
            }
        }

        /// <summary>
        /// The device identifier a diagnostic names as a recipient (ours: notifications to it come back to this program)
        /// </summary>
        public BACnetDatatypeObjectIdentifier EstablishFirstUniqueTestNode()
        {
            return device.bacnetDeviceObject.propObjectID.objectID;
        }

        // statistics, reset by Clear()
        public long packetsDispatched;
        public long responsesMatched;
        public long requestsSent;
        public long requestTimeouts;

        readonly List<Thread> threadsToClose = new List<Thread>();
        readonly Dictionary<string, CommChannelBACnet> channelsStarted = new Dictionary<string, CommChannelBACnet>();
        readonly List<PendingRequest> pendingRequests = new List<PendingRequest>();
        readonly List<PacketQueue> packetQueues = new List<PacketQueue>();
        readonly AutoResetEvent incomingSignal = new AutoResetEvent(false);
        Thread dispatchThread;
        byte nextInvokeId;
        volatile bool closing;

        public BACnetManager(string name, uint deviceInstance)
        {
            this.name = name;
            this.deviceInstance = deviceInstance;
            nextInvokeId = (byte)new Random().Next(256);
        }

        #region Start-up and closing

        /// <summary>
        /// Reads the Connections file (creating a default one when it is missing), opens one comm channel per line and starts
        /// the receive and dispatch threads. A channel whose port is in use raises ExceptionPortInUse.
        /// </summary>
        public void StartListeners(string connectionsFile)
        {
            connectionsFilename = connectionsFile;
            List<ConnectionSetting> settings = ConnectionSetting.ReadOrCreate(connectionsFile);
            StartDispatcher();
            foreach (ConnectionSetting cs in settings)
            {
                // a channel restarted under its name (FormConnectionsV2) stays the same object, so the routes that hold it still work
                CommChannelBACnet cc;
                if (channelsStarted.TryGetValue(cs.name, out cc))
                {
                    cc.interfaceName = cs.interfaceName;
                    cc.port = cs.port;
                    cc.broadcastAddress = cs.broadcastAddress;
                    cc.broadcastPort = cs.broadcastPort;
                    cc.PredefinedLocalNetworkNumber = cs.networkNumber;
                }
                else
                {
                    cc = new CommChannelBACnetIP(this, cs.name, cs.interfaceName, cs.port, cs.broadcastAddress, cs.broadcastPort, cs.networkNumber);
                    channelsStarted[cs.name] = cc;
                }
                cc.Open();
                lock (listOfBACnetChannels)
                {
                    listOfBACnetChannels.Add(cc);
                }
            }
        }

        void StartDispatcher()
        {
            if (dispatchThread != null) return;
            closing = false;
            dispatchThread = new Thread(DispatchLoop);
            dispatchThread.Name = "BACnet Dispatch";
            dispatchThread.IsBackground = true;
            dispatchThread.Start();
            RegisterThreadForClosing(dispatchThread);
        }

        /// <summary>
        /// Threads that are aborted when the manager closes. null is ignored.
        /// </summary>
        public void RegisterThreadForClosing(Thread thread)
        {
            if (thread == null) return;
            lock (threadsToClose)
            {
                if (!threadsToClose.Contains(thread)) threadsToClose.Add(thread);
            }
        }

        /// <summary>
        /// Closes all channels and the threads registered for closing
        /// </summary>
        public void Close()
        {
            closing = true;
            lock (listOfBACnetChannels)
            {
                foreach (CommChannelBACnet cc in listOfBACnetChannels)
                {
                    cc.Close();
                }
                listOfBACnetChannels.Clear();
            }
            incomingSignal.Set();
            lock (threadsToClose)
            {
                foreach (Thread t in threadsToClose)
                {
                    if (t == Thread.CurrentThread || !t.IsAlive) continue;
                    if (t == dispatchThread)
                    {
                        t.Join(500);
                        continue;
                    }
                    try
                    {
                        t.Abort();
                    }
                    catch (Exception)
                    {
                    }
                }
                threadsToClose.Clear();
            }
            dispatchThread = null;
        }

        /// <summary>
        /// Resets the manager's statistics (not the router cache or the channels)
        /// </summary>
        public void Clear()
        {
            packetsDispatched = 0;
            responsesMatched = 0;
            requestsSent = 0;
            requestTimeouts = 0;
            lock (listOfBACnetChannels)
            {
                foreach (CommChannelBACnet cc in listOfBACnetChannels)
                {
                    cc.packetsReceived = 0;
                    cc.packetsSent = 0;
                    cc.packetsUndecodable = 0;
                }
            }
        }

        #endregion

        #region Incoming

        /// <summary>
        /// Called by a channel's receive thread: puts the packet on the incoming queue
        /// </summary>
        public void SubmitIncoming(BACnetInPacket pkt)
        {
            bacnetManagerIncomingQueue.Enqueue(pkt);
            incomingSignal.Set();
        }

        void DispatchLoop()
        {
            while (!closing && !BaseLib.shutDownInitiated)
            {
                BACnetInPacket pkt;
                if (!bacnetManagerIncomingQueue.TryDequeue(out pkt))
                {
                    incomingSignal.WaitOne(20);
                    continue;
                }
                try
                {
                    Dispatch(pkt);
                }
                catch (ThreadAbortException)
                {
                    return;
                }
                catch (Exception e)
                {
                    Reports.MessagePanic("m2960 - Dispatch failed", e);
                }
            }
        }

        void Dispatch(BACnetInPacket pkt)
        {
            packetsDispatched++;
            if (pkt.route == null)
            {
                pkt.route = RouteFromPacket(null, pkt, null);
            }
            ExchangeType exch = ExchangeType.Factory(pkt);
            if (exch == null) return;
            if (exch is ReqTypeIAm) NoteDeviceHeard((ReqTypeIAm)exch);

            // Learn routes and network numbers off the dispatch thread: callers may hold accessibleNetworks locked while they wait for a response
            if (exch is ExchTypeNetworkMessageIAmRouter || exch is ExchTypeNetworkNumberIs || pkt.npci?.sourceAdr != null)
            {
                ThreadPool.QueueUserWorkItem(o => LearnFromSafely(exch));
            }

            // A response somebody is waiting for?
            PendingRequest matched = null;
            lock (pendingRequests)
            {
                foreach (PendingRequest pr in pendingRequests)
                {
                    if (pr.Matches(exch))
                    {
                        matched = pr;
                        break;
                    }
                }
                if (matched != null)
                {
                    pendingRequests.Remove(matched);
                }
            }
            if (matched != null)
            {
                responsesMatched++;
                matched.Complete(exch);
                return;
            }

            bool handled = false;
            try
            {
                if (AppLayerHandler != null) handled = AppLayerHandler(pkt);
            }
            catch (Exception e)
            {
                Reports.MessagePanic("m2961 - AppLayerHandler failed", e);
            }

            PacketQueue[] queues;
            lock (packetQueues)
            {
                queues = packetQueues.ToArray();
            }
            foreach (PacketQueue pq in queues)
            {
                pq.Offer(exch);
            }
        }

        void LearnFromSafely(ExchangeType exch)
        {
            try
            {
                LearnFrom(exch);
            }
            catch (Exception e)
            {
                Reports.MessagePanic("m2967 - Could not learn from " + exch, e);
            }
        }

        /// <summary>
        /// Keeps the router cache and network number agents up to date from any packet that passes by
        /// </summary>
        void LearnFrom(ExchangeType exch)
        {
            ExchTypeNetworkMessageIAmRouter iamr = exch as ExchTypeNetworkMessageIAmRouter;
            if (iamr != null)
            {
                SubmitRoutesToNetwork(iamr);
            }
            ExchTypeNetworkNumberIs nni = exch as ExchTypeNetworkNumberIs;
            if (nni != null && exch.bacnetInPacket.npci?.sourceAdr == null)
            {
                CommChannelBACnet cc = exch.bacnetRoute?.commChannel;
                if (cc != null && nni.configured == 1) cc.learnedNetworkNumber = nni.networkNumber;
                SubmitNewNetworkNumberAgent(new NetworkNumberAgent(exch.bacnetRoute.localMACaddress, nni.networkNumber, nni.configured, false));
            }
            if (exch.bacnetRoute != null && exch.bacnetInPacket.npci != null && exch.bacnetInPacket.npci.sourceAdr != null)
            {
                // the packet came through a router: the router (its B/IP sender) leads to the source network
                RouterCacheEntry rce = FindRouterCacheEntry(exch.bacnetInPacket.npci.sourceAdr.networkNumber);
                if (rce == null)
                {
                    BACnetRouteDirect routerRoute = new BACnetRouteDirect(exch.bacnetRoute.commChannel, exch.bacnetRoute.localMACaddress);
                    lock (accessibleNetworks)
                    {
                        accessibleNetworks.Add(new RouterCacheEntry(routerRoute, exch.bacnetInPacket.npci.sourceAdr.networkNumber));
                    }
                }
            }
        }

        /// <summary>
        /// Builds the route back to the sender of a packet: directly to its B/IP source, or through that source (a router) when
        /// the NPCI carries a source address (SNET/SADR)
        /// </summary>
        public BACnetRouteDirect RouteFromPacket(CommChannelBACnet cc, BACnetInPacket pkt, myIPEndPoint udpSource)
        {
            if (cc == null)
            {
                lock (listOfBACnetChannels)
                {
                    cc = listOfBACnetChannels.Count > 0 ? listOfBACnetChannels[0] : null;
                }
            }
            BACnetMACaddress sourceMAC = null;
            BVLCinfoForwardedNPDU fwd = pkt.bvlcInfo as BVLCinfoForwardedNPDU;
            if (fwd != null && fwd.originalSource != null)
            {
                sourceMAC = new BACnetMACaddressIPEP(fwd.originalSource);
            }
            else if (udpSource != null)
            {
                sourceMAC = new BACnetMACaddressIPEP(udpSource);
            }
            BACnetAddress sadr = pkt.npci?.sourceAdr;
            if (sourceMAC == null)
            {
                if (sadr == null) return null;
                sourceMAC = sadr.mac;
            }
            BACnetRouteDirect direct = new BACnetRouteDirect(cc, sourceMAC);
            if (sadr == null || sadr.networkNumber == 0)
            {
                return direct;
            }
            BACnetRouteDirect remote = new BACnetRouteDirect(direct, sadr);
            if (pkt.npci.hopCount != null) remote.hopcount = pkt.npci.hopCount;
            return remote;
        }

        readonly List<BACnetDevice> devicesHeard = new List<BACnetDevice>();

        /// <summary>
        /// The devices that have sent us an I-Am (one per instance and route), as a copy to walk through
        /// </summary>
        public List<BACnetDevice> listOfBACnetDevices
        {
            get
            {
                lock (devicesHeard)
                {
                    return new List<BACnetDevice>(devicesHeard);
                }
            }
        }

        void NoteDeviceHeard(ReqTypeIAm iam)
        {
            if (iam.iAm == null) return;
            lock (devicesHeard)
            {
                if (devicesHeard.Exists(d => d.ourInstance == iam.deviceInstance && Equals(d.bacnetRoute, iam.bacnetRoute))) return;
                devicesHeard.Add(new BACnetDevice(iam.bacnetInPacket));
            }
        }

        internal void RegisterPacketQueue(PacketQueue pq)
        {
            lock (packetQueues)
            {
                if (!packetQueues.Contains(pq)) packetQueues.Add(pq);
            }
        }

        internal void UnregisterPacketQueue(PacketQueue pq)
        {
            lock (packetQueues)
            {
                packetQueues.Remove(pq);
            }
        }

        #endregion

        #region Requests and responses

        /// <summary>
        /// A request waiting for its response
        /// </summary>
        internal class PendingRequest
        {
            public byte? invokeId;
            public BACnetRoute route;
            public Func<ExchangeType, bool> match;
            public Stopwatch latencyStopwatch;
            public ExchangeType response;
            public ManualResetEvent done = new ManualResetEvent(false);

            public bool Matches(ExchangeType exch)
            {
                if (invokeId != null)
                {
                    RespType rt = exch as RespType;
                    if (rt == null || rt.invokeId != invokeId) return false;
                    if (!SamePeer(exch.bacnetRoute)) return false;
                }
                if (match != null && !match(exch)) return false;
                return invokeId != null || match != null;
            }

            bool SamePeer(BACnetRoute from)
            {
                if (route == null || from == null) return true;
                if (route.bacnetAddress != null && route.bacnetAddress.mac != null && route.bacnetAddress.mac.isBroadcast) return true;
                return route.Equals(from) || Equals(route.localMACaddress, from.localMACaddress) && route.isOnLocalBACnetNetwork;
            }

            public void Complete(ExchangeType exch)
            {
                latencyStopwatch?.Stop();
                response = exch;
                done.Set();
            }
        }

        internal byte AllocateInvokeId(BACnetRoute route)
        {
            lock (pendingRequests)
            {
                for (int i = 0; i < 256; i++)
                {
                    byte id = nextInvokeId++;
                    if (!pendingRequests.Exists(p => p.invokeId == id && Equals(p.route?.localMACaddress, route?.localMACaddress))) return id;
                }
                return nextInvokeId++;
            }
        }

        /// <summary>
        /// Sends a request built by encode and waits for the matching response. A confirmed request gets a fresh invoke id each try
        /// and is matched by invoke id and peer; otherwise match decides. Sends 1 + retries times, each time waiting timeoutMs.
        /// The latency stopwatch (if any) runs from the last send to the response, and is always stopped on return.
        /// Returns the response, or a RespTypeTimeout.
        /// </summary>
        internal ExchangeType SendAndWait(BACnetRoute route, bool confirmed, Func<byte, BuildBufferBase> encode, Func<ExchangeType, bool> match,
            uint timeoutMs, uint retries, Stopwatch latencyStopwatch)
        {
            try
            {
                CommChannelBACnet cc = route?.commChannel;
                myIPEndPoint ipep = route?.localIPEndPoint;
                if (cc == null || ipep == null)
                {
                    return new RespTypeTimeout(route, "no channel or no B/IP next hop for " + route);
                }
                if (timeoutMs == 0) timeoutMs = 5000;
                for (uint attempt = 0; attempt <= retries; attempt++)
                {
                    PendingRequest pr = new PendingRequest();
                    pr.route = route;
                    pr.match = match;
                    pr.latencyStopwatch = latencyStopwatch;
                    byte invokeId = 0;
                    if (confirmed)
                    {
                        invokeId = AllocateInvokeId(route);
                        pr.invokeId = invokeId;
                    }
                    BuildBufferBase bbuf = encode(invokeId);
                    lock (pendingRequests)
                    {
                        pendingRequests.Add(pr);
                    }
                    requestsSent++;
                    cc.SendTo(bbuf, ipep, latencyStopwatch);
                    bool answered = pr.done.WaitOne((int)timeoutMs);
                    lock (pendingRequests)
                    {
                        pendingRequests.Remove(pr);
                    }
                    if (answered)
                    {
                        return pr.response;
                    }
                    requestTimeouts++;
                    if (BaseLib.shutDownInitiated || staticsForBaseLib.stopDiagnosticsAndScans) break;
                }
                return new RespTypeTimeout(route, "no answer after " + (retries + 1) + " tries of " + timeoutMs + " ms");
            }
            finally
            {
                latencyStopwatch?.Stop();
            }
        }

        /// <summary>
        /// Sends without waiting
        /// </summary>
        internal void Send(BACnetRoute route, BuildBufferBase bbuf)
        {
            CommChannelBACnet cc = route?.commChannel;
            myIPEndPoint ipep = route?.localIPEndPoint;
            if (cc == null || ipep == null)
            {
                Reports.MessageProtocol("m2962 - Cannot send to " + route + ": no channel or no B/IP next hop");
                return;
            }
            cc.SendTo(bbuf, ipep, null);
        }

        /// <summary>
        /// Sends a local broadcast on every channel
        /// </summary>
        internal void BroadcastOnAllChannels(Func<CommChannelBACnet, BuildBufferBase> encode)
        {
            CommChannelBACnet[] channels;
            lock (listOfBACnetChannels)
            {
                channels = listOfBACnetChannels.ToArray();
            }
            foreach (CommChannelBACnet cc in channels)
            {
                cc.Broadcast(encode(cc));
            }
        }

        #endregion

        #region Network layer

        /// <summary>
        /// Who-Is to a route: a node, a remote network's broadcast (MAC length 0), or global. hopCount goes into the NPCI when the
        /// message is routed.
        /// </summary>
        public void SendWhoIs(BACnetRoute route, int hopCount = 255)
        {
            if (route == null) return;
            Send(route, OutgoingMessages.WhoIs(route.destinationAddressForNPCI, hopCount, null, null, false));
        }

        /// <summary>
        /// Global Who-Is (DNET 0xFFFF) broadcast on every channel, optionally for one instance
        /// </summary>
        public void SendWhoIsGlobalBroadcast(uint? instance)
        {
            BroadcastOnAllChannels(cc => OutgoingMessages.WhoIs(new BACnetAddress(BACnetAddress.GlobalBroadcastNetwork, new BACnetMACAddressBroadcast()), 255, instance, instance, true));
        }

        /// <summary>
        /// Local Who-Is broadcast on every channel
        /// </summary>
        public void SendWhoIsLocalBroadcast()
        {
            BroadcastOnAllChannels(cc => OutgoingMessages.WhoIs(null, 255, null, null, true));
        }

        public void SendWhatIsNetworkNumberLocalBroadcast()
        {
            BroadcastOnAllChannels(cc => OutgoingMessages.WhatIsNetworkNumber(true));
        }

        public void SendWhoIsRouterLocalBroadcast()
        {
            BroadcastOnAllChannels(cc => OutgoingMessages.WhoIsRouterToNetwork(null, true));
        }

        public void SendWhoIsRouterLocalBroadcast(ushort network)
        {
            BroadcastOnAllChannels(cc => OutgoingMessages.WhoIsRouterToNetwork(network, true));
        }

        /// <summary>
        /// Records the networks an I-Am-Router-To-Network lists against the router that sent it. A second router for a known
        /// network goes into that entry's dupHashSet. null is ignored.
        /// </summary>
        public void SubmitRoutesToNetwork(ExchTypeNetworkMessageIAmRouter iamr)
        {
            if (iamr == null || iamr.bacnetRoute == null) return;
            BACnetRouteDirect routerRoute = new BACnetRouteDirect(iamr.bacnetRoute.commChannel, iamr.bacnetRoute.localMACaddress);
            lock (accessibleNetworks)
            {
                foreach (ushort net in iamr.networks)
                {
                    RouterCacheEntry rce = accessibleNetworks.Find(p => p.networkNumber == net);
                    if (rce == null)
                    {
                        accessibleNetworks.Add(new RouterCacheEntry(routerRoute, net));
                    }
                    else if (!Equals(rce.bacnetRoute.localMACaddress, routerRoute.localMACaddress))
                    {
                        rce.dupHashSet.Add(routerRoute);
                    }
                    else
                    {
                        rce.lastHeard = DateTime.UtcNow;
                        rce.busy = false;
                    }
                }
            }
        }

        public void SubmitNewNetworkNumberAgent(NetworkNumberAgent nna)
        {
            if (nna == null) return;
            lock (listOfNetworkNumberAgents)
            {
                NetworkNumberAgent old = listOfNetworkNumberAgents.Find(p => Equals(p.macAddress, nna.macAddress));
                if (old != null)
                {
                    old.networkNumber = nna.networkNumber;
                    old.configured = nna.configured;
                    old.directedRequest |= nna.directedRequest;
                    old.timeStamp = nna.timeStamp;
                    return;
                }
                listOfNetworkNumberAgents.Add(nna);
            }
        }

        public RouterCacheEntry FindRouterCacheEntry(ushort networkNumber)
        {
            lock (accessibleNetworks)
            {
                return accessibleNetworks.Find(p => p.networkNumber == networkNumber);
            }
        }

        /// <summary>
        /// The networks reachable through the router with this MAC
        /// </summary>
        public List<ushort> AccessibleNetworkList(BACnetMACaddress mac)
        {
            List<ushort> res = new List<ushort>();
            lock (accessibleNetworks)
            {
                foreach (RouterCacheEntry rce in accessibleNetworks)
                {
                    if (Equals(rce.bacnetRoute.localMACaddress, mac)) res.Add(rce.networkNumber);
                }
            }
            res.Sort();
            return res;
        }

        /// <summary>
        /// Is this route's node a router on one of our local networks (one we route through)?
        /// </summary>
        public bool isLocalRouter(BACnetRoute route)
        {
            if (route == null || !route.isOnLocalBACnetNetwork) return false;
            return AccessibleNetworkList(route.localMACaddress).Count > 0;
        }

        /// <summary>
        /// The channel whose network has this number (configured, or learned from a Network-Number-Is), or null
        /// </summary>
        public CommChannelBACnet FindCommChannelForNetworkNumber(ushort networkNumber)
        {
            if (networkNumber == 0) return null;
            lock (listOfBACnetChannels)
            {
                foreach (CommChannelBACnet cc in listOfBACnetChannels)
                {
                    if (cc.PredefinedLocalNetworkNumber == networkNumber) return cc;
                }
                foreach (CommChannelBACnet cc in listOfBACnetChannels)
                {
                    if (cc.PredefinedLocalNetworkNumber == 0 && cc.learnedNetworkNumber == networkNumber) return cc;
                }
            }
            return null;
        }

        /// <summary>
        /// The route to the router that leads to a network: from the router cache, else by asking (Who-Is-Router-To-Network,
        /// 3 tries of 3 s). null if nobody answers.
        /// </summary>
        public BACnetRouteDirect EstablishRouteToNetwork(ushort networkNumber)
        {
            RouterCacheEntry rce = FindRouterCacheEntry(networkNumber);
            if (rce != null) return rce.bacnetRoute;
            using (PacketQueue pq = new PacketQueue(this, "Route to " + networkNumber, null, new Type[] { typeof(ExchTypeNetworkMessageIAmRouter) }, null, true))
            {
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    SendWhoIsRouterLocalBroadcast(networkNumber);
                    Stopwatch sw = Stopwatch.StartNew();
                    while (sw.ElapsedMilliseconds < 3000)
                    {
                        ExchangeType res = pq.WaitForExchange(3000 - (int)sw.ElapsedMilliseconds, true, false, false, null, null, null);
                        if (res is RespTypeTimeout) break;
                        SubmitRoutesToNetwork(res as ExchTypeNetworkMessageIAmRouter);
                        rce = FindRouterCacheEntry(networkNumber);
                        if (rce != null) return rce.bacnetRoute;
                    }
                }
            }
            return null;
        }

        #endregion

        #region Discovery

        /// <summary>
        /// On a worker thread: What-Is-Network-Number and Who-Is-Router-To-Network local broadcasts, then a global Who-Is.
        /// Every I-Am, I-Am-Router-To-Network and Network-Number-Is heard in the next few seconds goes to onIDmessage, then
        /// onCompletion is called. intervalMs is the gap between the broadcasts.
        /// </summary>
        public Thread DiscoverDevices(delegateOnCompletion onCompletion, delegateIDmessageReceived onIDmessage, bool localOnly, int intervalMs)
        {
            Thread thr = new Thread(() => DoDiscoverDevices(onCompletion, onIDmessage, localOnly, intervalMs));
            thr.Name = "BACnet Discovery";
            thr.IsBackground = true;
            RegisterThreadForClosing(thr);
            thr.Start();
            return thr;
        }

        void DoDiscoverDevices(delegateOnCompletion onCompletion, delegateIDmessageReceived onIDmessage, bool localOnly, int intervalMs)
        {
            try
            {
                Type[] wanted = new Type[] { typeof(ReqTypeIAm), typeof(ExchTypeNetworkMessageIAmRouter), typeof(ExchTypeNetworkNumberIs) };
                using (PacketQueue pq = new PacketQueue(this, "Discovery", null, wanted, null, localOnly))
                {
                    SendWhatIsNetworkNumberLocalBroadcast();
                    Thread.Sleep(intervalMs);
                    SendWhoIsRouterLocalBroadcast();
                    Thread.Sleep(intervalMs);
                    SendWhoIsGlobalBroadcast(null);
                    int window = Math.Max(5000, 10 * intervalMs);
                    Stopwatch sw = Stopwatch.StartNew();
                    while (sw.ElapsedMilliseconds < window && !BaseLib.shutDownInitiated && !staticsForBaseLib.stopDiagnosticsAndScans)
                    {
                        ExchangeType res = pq.WaitForExchange(window - (int)sw.ElapsedMilliseconds, true, false, false, null, null, null);
                        if (res is RespTypeTimeout) break;
                        try
                        {
                            onIDmessage?.Invoke(res, localOnly);
                        }
                        catch (Exception e)
                        {
                            Reports.MessagePanic("m2963 - Discovery callback failed", e);
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                return;
            }
            catch (Exception e)
            {
                Reports.MessagePanic("m2964 - Discovery failed", e);
            }
            try
            {
                onCompletion?.Invoke();
            }
            catch (Exception e)
            {
                Reports.MessagePanic("m2965 - Discovery completion failed", e);
            }
        }

        #endregion

        /// <summary>
        /// Decodes a datagram from a channel into a BACnetInPacket and sets its route and time stamp. null if it is not BACnet.
        /// </summary>
        internal BACnetInPacket DecodeIncoming(CommChannelBACnet cc, CommChannelPacketUDP cpkt)
        {
            BACnetInPacket pkt = BACnetInPacket.Decode(cpkt.inbuf, cpkt.remoteIPEP);
            if (pkt == null) return null;
            pkt.timeStamp = cpkt.timeStamp;
            pkt.commChannel = cc;
            pkt.route = RouteFromPacket(cc, pkt, cpkt.remoteIPEP);
            return pkt;
        }

        public override string ToString()
        {
            return name + " (" + deviceInstance + ")";
        }
    }

    /// <summary>
    /// One line of the Connections file: Name, Interface, Port, Broadcast[:port], NetworkNumber
    /// </summary>
    public class ConnectionSetting
    {
        public string name;
        public string interfaceName;
        public int port;
        public IPAddress broadcastAddress;
        public int broadcastPort;
        public ushort networkNumber;

        public const string DefaultFileText =
            "# BACnet Site Auditor connections: one comm channel per line\r\n" +
            "# Name, Interface (an IPv4 address of this machine, or Any), UDP Port, Broadcast address:port, Network number (0 = not configured)\r\n" +
            "Loopback, 127.0.0.1, 47809, 127.255.255.255:47808, 0\r\n";

        public static List<ConnectionSetting> ReadOrCreate(string filename)
        {
            if (!File.Exists(filename))
            {
                string dir = Path.GetDirectoryName(filename);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(filename, DefaultFileText);
            }
            List<ConnectionSetting> res = new List<ConnectionSetting>();
            int lineNumber = 0;
            foreach (string raw in File.ReadAllLines(filename))
            {
                lineNumber++;
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] f = line.Split(',');
                if (f.Length < 4)
                {
                    throw new ProgrammingException("m2966 - " + filename + " line " + lineNumber + ": expected Name, Interface, Port, Broadcast[, NetworkNumber]");
                }
                ConnectionSetting cs = new ConnectionSetting();
                cs.name = f[0].Trim();
                cs.interfaceName = f[1].Trim();
                cs.port = int.Parse(f[2].Trim());
                string bc = f[3].Trim();
                cs.broadcastPort = CommChannelBACnet.DefaultBACnetPort;
                int colon = bc.IndexOf(':');
                if (colon > 0)
                {
                    cs.broadcastPort = int.Parse(bc.Substring(colon + 1));
                    bc = bc.Substring(0, colon);
                }
                cs.broadcastAddress = IPAddress.Parse(bc);
                cs.networkNumber = f.Length > 4 && f[4].Trim().Length > 0 ? ushort.Parse(f[4].Trim()) : (ushort)0;
                res.Add(cs);
            }
            return res;
        }
    }
}
