using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using BaseLibrary;
using static BACnetLibrary.MessageTypeApp;

namespace BACnetLibrary
{
    /// <summary>
    /// A listener on a BACnetManager: it collects the incoming exchanges that no waiting request claimed (I-Am, Who-Is,
    /// I-Am-Router-To-Network, Network-Number-Is, COV notifications...) until they are taken with WaitForExchange.
    /// A diagnostic's queue (filtered to its IUT) also gets the answers to the requests it sent itself (BACnetOutPacket), taken
    /// with WaitForPacket / WaitForResponse / WaitForRequest. Dispose it to stop listening.
    /// </summary>
    public partial class PacketQueue : IDisposable
    {
        public string name;
        public BACnetManager bacnetManager;
        /// <summary>
        /// Only exchanges from this node (null: any)
        /// </summary>
        public BACnetRoute filterRoute;
        /// <summary>
        /// Only exchanges of these types or their subclasses (null: any)
        /// </summary>
        public Type[] filterTypes;
        /// <summary>
        /// Called (on the dispatch thread) for each exchange queued
        /// </summary>
        public Action<ExchangeType> onExchange;
        /// <summary>
        /// Only exchanges that came from this MAC address, on any of our channels (null: any)
        /// </summary>
        public BACnetMACaddress filterMACaddress;
        /// <summary>
        /// Only exchanges from nodes on our local networks (no SNET in the NPCI)
        /// </summary>
        public bool localOnly;
        public int maxQueued = 10000;
        public long dropped;

        readonly Queue<ExchangeType> queue = new Queue<ExchangeType>();
        bool disposed;

        public PacketQueue(BACnetManager bacnetManager, string name, BACnetRoute filterRoute, Type[] filterTypes, Action<ExchangeType> onExchange, bool localOnly)
        {
            this.bacnetManager = bacnetManager;
            this.name = name;
            this.filterRoute = filterRoute;
            this.filterTypes = filterTypes;
            this.onExchange = onExchange;
            this.localOnly = localOnly;
            bacnetManager.RegisterPacketQueue(this);
        }

        /// <summary>
        /// A queue for one node's traffic (a diagnostic's queue): only exchanges that come from filterNode (null: any)
        /// </summary>
        public PacketQueue(BACnetManager bacnetManager, string name, object unused, BACnetNode filterNode, Action<ExchangeType> onExchange, bool localOnly)
            : this(bacnetManager, name, filterNode?.bacnetRoute, (Type[])null, onExchange, localOnly)
        {
        }

        /// <summary>
        /// A diagnostic's queue for one node's traffic, with no callback, from any network
        /// </summary>
        public PacketQueue(BACnetManager bacnetManager, string name, object unused, BACnetNode filterNode)
            : this(bacnetManager, name, unused, filterNode, null, false)
        {
        }

        /// <summary>
        /// A queue for what comes from one MAC address, on whichever channel (e.g. a diagnostic's extra out-of-band channel)
        /// </summary>
        public PacketQueue(BACnetManager bacnetManager, string name, BACnetMACaddress localMACaddress)
        {
            this.bacnetManager = bacnetManager;
            this.name = name;
            filterMACaddress = localMACaddress;
            bacnetManager.RegisterPacketQueue(this);
        }

        bool Wanted(ExchangeType exch)
        {
            // A source address in the NPCI means the exchange was routed from another network.
            if (localOnly && exch.bacnetInPacket?.npci?.sourceAdr != null) return false;
            if (filterRoute != null && !filterRoute.Equals(exch.bacnetRoute)) return false;
            // Matches on the MAC address alone, so the same sender is accepted on whichever
            // channel it arrives.
            if (filterMACaddress != null && !Equals(filterMACaddress, exch.bacnetRoute?.localMACaddress)) return false;
            // When filterDestinationMACaddress is set, an exchange passes only if it came as a
            // broadcast exactly when that address is a broadcast one.
            if (filterDestinationMACaddress != null && filterDestinationMACaddress.isBroadcast != CameAsBroadcast(exch)) return false;
            // IsInstanceOfType lets subclasses pass. An empty, non-null filterTypes lets nothing
            // through.
            if (filterTypes != null)
            {
                bool ok = false;
                foreach (Type t in filterTypes)
                {
                    if (t.IsInstanceOfType(exch))
                    {
                        ok = true;
                        break;
                    }
                }
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>
        /// Called by the manager's dispatch thread
        /// </summary>
        internal void Offer(ExchangeType exch)
        {
            // Checked outside the lock; an exchange offered while Dispose runs may still be
            // queued.
            if (disposed || !Wanted(exch)) return;
            lock (queue)
            {
                // At the cap the oldest exchange is dropped to make room, so the queue never
                // exceeds maxQueued. With 10000 queued, the 10001st exchange evicts the first and
                // dropped becomes 1.
                if (queue.Count >= maxQueued)
                {
                    queue.Dequeue();
                    dropped++;
                }
                queue.Enqueue(exch);
                // PulseAll rather than Pulse: every waiter has its own match, so waking only one
                // could wake one that does not want this exchange while the one that does keeps
                // sleeping.
                Monitor.PulseAll(queue);
            }
            // The callback runs after the lock is released, so a slow or re-entrant callback does
            // not hold up waiters or the dispatch thread's next Offer.
            onExchange?.Invoke(exch);
        }

        public int Count
        {
            get
            {
                lock (queue)
                {
                    return queue.Count;
                }
            }
        }

        /// <summary>
        /// Takes the next exchange, waiting up to timeoutMs. On timeout returns an ExchangeTypeTimeout (which is also a
        /// RespTypeTimeout) when timeoutObject is set, else null. fromRoute / ofType narrow what is taken (others stay queued,
        /// or are dropped with discardOthers); peekOnly leaves the exchange queued. The latency stopwatch, if given, is stopped on return.
        /// </summary>
        public ExchangeType WaitForExchange(int timeoutMs, bool timeoutObject, bool peekOnly, bool discardOthers, BACnetRoute fromRoute, Type ofType, Stopwatch latencyStopwatch)
        {
            Stopwatch sw = Stopwatch.StartNew();
            lock (queue)
            {
                while (true)
                {
                    ExchangeType found = null;
                    int n = queue.Count;
                    // Dequeuing and re-enqueuing exactly n items rotates the queue once, leaving
                    // the kept exchanges in their original order. Only the first match is taken,
                    // because found is set after it.
                    for (int i = 0; i < n; i++)
                    {
                        ExchangeType e = queue.Dequeue();
                        bool match = found == null && (fromRoute == null || fromRoute.Equals(e.bacnetRoute)) && (ofType == null || ofType.IsInstanceOfType(e));
                        if (match)
                        {
                            found = e;
                            // Re-enqueued during the same rotation, so a peeked exchange keeps its
                            // place in the queue.
                            if (peekOnly) queue.Enqueue(e);
                        }
                        else if (!discardOthers)
                        {
                            queue.Enqueue(e);
                        }
                    }
                    if (found != null)
                    {
                        latencyStopwatch?.Stop();
                        return found;
                    }
                    // Elapsed time is subtracted so that repeated wake-ups that find no match
                    // still end at the overall timeout.
                    int left = timeoutMs - (int)sw.ElapsedMilliseconds;
                    // A timeout of 0 or less still scans the queue once. A disposed queue stops
                    // waiting but still returns what is already queued.
                    if (left <= 0 || disposed) break;
                    Monitor.Wait(queue, left);
                }
            }
            latencyStopwatch?.Stop();
            return timeoutObject ? new ExchangeTypeTimeout(null, name + ": nothing within " + timeoutMs + " ms") : null;
        }

        /// <summary>
        /// The next exchange of any kind, waiting up to timeoutMs; an ExchangeTypeTimeout if none came
        /// </summary>
        public ExchangeType WaitForExchange(int timeoutMs)
        {
            return WaitForExchange(timeoutMs, true, false, false, null, null, null);
        }

        /// <summary>
        /// Takes the first queued exchange that match accepts, waiting up to timeoutMs; null on timeout, or when a stop is requested
        /// (staticsForBaseLib.stopDiagnosticsAndScans). Others stay queued.
        /// </summary>
        ExchangeType Take(uint timeoutMs, Func<ExchangeType, bool> match)
        {
            Stopwatch sw = Stopwatch.StartNew();
            lock (queue)
            {
                while (true)
                {
                    ExchangeType found = null;
                    int n = queue.Count;
                    for (int i = 0; i < n; i++)
                    {
                        ExchangeType e = queue.Dequeue();
                        if (found == null && match(e))
                        {
                            found = e;
                        }
                        else
                        {
                            queue.Enqueue(e);
                        }
                    }
                    if (found != null) return found;
                    // With a timeout of 0 the queue is still scanned once before giving up.
                    long left = timeoutMs - sw.ElapsedMilliseconds;
                    // A stop request also ends here with null, so callers report it the same way
                    // as a timeout.
                    if (left <= 0 || disposed || staticsForBaseLib.stopDiagnosticsAndScans || BaseLib.shutDownInitiated) return null;
                    // Waits at most 100 ms at a time. The stop flags are never pulsed, so polling
                    // is how a stop is noticed, within about 100 ms.
                    Monitor.Wait(queue, (int)Math.Min(left, 100));
                }
            }
        }

        static bool FromNode(ExchangeType e, BACnetNode node)
        {
            // A node with no route yet matches every exchange.
            return node == null || node.bacnetRoute == null || node.bacnetRoute.Equals(e.bacnetRoute);
        }

        static bool IsNetworkMessage(ExchangeType e, MessageTypeNet.NETWORK_MESSAGE_TYPE? type)
        {
            // && binds tighter than ||: a null type accepts anything, otherwise the packet must
            // carry a network message of that type.
            return type == null || e.bacnetInPacket?.messageNet != null && e.bacnetInPacket.messageNet.messageType == type.Value;
        }

        /// <summary>
        /// The next exchange (from filterNode, of the network message type, if given). On timeout: an ExchangeTypeTimeout when
        /// timeoutTolerated, else TimeoutException.
        /// </summary>
        public ExchangeType WaitForExchange(uint timeout, bool timeoutTolerated, bool badDecodeTolerated, bool errorsTolerated, BACnetOutPacket origPkt,
            BACnetNode filterNode, MessageTypeNet.NETWORK_MESSAGE_TYPE? expectedNetworkMessageType)
        {
            ExchangeType x = Take(timeout, e => FromNode(e, filterNode) && IsNetworkMessage(e, expectedNetworkMessageType));
            if (x != null) return x;
            if (!timeoutTolerated) throw new TimeoutException(name + ": nothing within " + timeout + " ms");
            return new ExchangeTypeTimeout(filterNode?.bacnetRoute, name + ": nothing within " + timeout + " ms");
        }

        /// <summary>
        /// The next response: with invokeID, the reply with that invoke id (to origPkt's destination, if given); with
        /// expectedNetworkMessageType, that network message; of expectedType, if given; from filterNode, if given.
        /// On timeout: a RespTypeTimeout when timeoutTolerated, else TimeoutException. An error, reject or abort PDU throws
        /// BACnetErrorException unless bacnetErrorsOK... except that callers mostly want to look at it, so it is returned whenever
        /// errors are tolerated or the caller asked for this invoke id.
        /// </summary>
        public RespType WaitForResponse(uint timeout, bool timeoutTolerated, bool badDecodeTolerated, bool bacnetErrorsOK, byte? invokeID, BACnetOutPacket origPkt = null,
            MessageTypeNet.NETWORK_MESSAGE_TYPE? expectedNetworkMessageType = null, Type expectedType = null, BACnetNode filterBACnetNode = null)
        {
            BACnetRoute to = origPkt?.route;
            ExchangeType x = Take(timeout, e =>
                (e is RespType || expectedNetworkMessageType != null && e is ExchTypeNetworkMessage)
                && (invokeID == null || e is RespType rt && rt.invokeId == invokeID && (to == null || to.Equals(e.bacnetRoute) || Equals(to.localMACaddress, e.bacnetRoute?.localMACaddress)))
                && IsNetworkMessage(e, expectedNetworkMessageType)
                && (expectedType == null || expectedType.IsInstanceOfType(e))
                && FromNode(e, filterBACnetNode));
            if (x == null)
            {
                if (!timeoutTolerated) throw new TimeoutException(name + ": no response within " + timeout + " ms");
                return new RespTypeTimeout(filterBACnetNode?.bacnetRoute ?? to, name + ": no response within " + timeout + " ms");
            }
            // A network message answer is not a RespType, so it is wrapped to fit the return type.
            return x as RespType ?? new RespTypeNetworkMessage(x.bacnetInPacket);
        }

        /// <summary>
        /// The next response (to invokeID, if given); a RespTypeTimeout if none came, errors returned
        /// </summary>
        public RespType WaitForResponse(uint timeout, byte? invokeID = null)
        {
            return WaitForResponse(timeout, true, false, true, invokeID);
        }

        /// <summary>
        /// The packet of the next response (to invokeID, if given); TimeoutException if none came, errors returned
        /// </summary>
        public BACnetInPacket WaitForPacket(uint timeout, byte? invokeID = null, BACnetNode filterNode = null)
        {
            return WaitForPacket(timeout, false, false, true, null, invokeID, filterNode);
        }

        /// <summary>
        /// The packet of the next response (invokeID given) or unconfirmed request (unconfirmedService given), or of anything from
        /// filterNode. On timeout: null when timeoutsTolerated, else TimeoutException. An error, reject or abort PDU throws
        /// BACnetErrorException unless errorReturnsTolerated.
        /// </summary>
        public BACnetInPacket WaitForPacket(uint timeout, bool timeoutsTolerated, bool badDecodeTolerated, bool errorReturnsTolerated, BACnetOutPacket origPkt, byte? invokeID,
            BACnetNode filterNode = null, APDUUnconfirmedService.UNCONFIRMED_SERVICE? unconfirmedService = null)
        {
            BACnetRoute to = origPkt?.route;
            ExchangeType x = Take(timeout, e =>
                (invokeID == null || e is RespType rt && rt.invokeId == invokeID && (to == null || to.Equals(e.bacnetRoute) || Equals(to.localMACaddress, e.bacnetRoute?.localMACaddress)))
                && (unconfirmedService == null || e.bacnetInPacket?.messageAPDU?.unconfirmedServiceChoice == unconfirmedService)
                && FromNode(e, filterNode));
            if (x == null)
            {
                if (!timeoutsTolerated) throw new TimeoutException(name + ": no packet within " + timeout + " ms");
                return null;
            }
            // Only RespTypeErrorPDU carries an error class and code. Other error responses throw
            // with no BACnetError.
            if (!errorReturnsTolerated && x is RespTypeError)
            {
                RespTypeErrorPDU ep = x as RespTypeErrorPDU;
                throw new BACnetErrorException("Unexpected " + x, ep == null ? null : new BACnetError(ep.errorClass, ep.errorCode));
            }
            return x.bacnetInPacket;
        }

        /// <summary>
        /// The next request (confirmed, unconfirmed or network layer) from filterNode (null: anyone). On timeout: a ReqTypeTimeout
        /// when timeoutTolerated, else TimeoutException.
        /// </summary>
        public ReqType WaitForRequest(uint timeout, bool timeoutTolerated = true, BACnetNode filterNode = null)
        {
            ExchangeType x = Take(timeout, e => e is ReqType && FromNode(e, filterNode));
            if (x != null) return (ReqType)x;
            if (!timeoutTolerated) throw new TimeoutException(name + ": no request within " + timeout + " ms");
            // The ReqTypeTimeout carries no route or message, unlike the response timeouts.
            return new ReqTypeTimeout();
        }

        /// <summary>
        /// After a router restart: waits up to restartDelayMs for its I-Am-Router-To-Network
        /// </summary>
        public bool WaitForResponseFromRouterStartup(int restartDelayMs)
        {
            // A negative delay is clamped to 0, giving a single scan of what is already queued.
            ExchangeType x = Take((uint)Math.Max(0, restartDelayMs), e => e is ExchTypeNetworkMessageIAmRouter);
            return x != null;
        }

        public void Clear()
        {
            lock (queue)
            {
                queue.Clear();
            }
        }

        public void Dispose()
        {
            // Dispose is idempotent. Queued exchanges stay readable after it.
            if (disposed) return;
            disposed = true;
            bacnetManager.UnregisterPacketQueue(this);
            lock (queue)
            {
                // Wakes every waiter so it sees disposed and returns now instead of sleeping until
                // its timeout.
                Monitor.PulseAll(queue);
            }
        }

        public override string ToString()
        {
            // Count takes the lock, so this waits if a waiter is scanning the queue.
            return name + " (" + Count + ")";
        }
    }
}
