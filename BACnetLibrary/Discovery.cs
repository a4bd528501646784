using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using BaseLibrary;
using Reporters;

namespace BACnetLibrary
{
    /// <summary>
    /// Discovery beyond the local broadcast domain
    /// </summary>
    public class Discovery
    {
        /// <summary>
        /// On a worker thread: finds the BBMDs we can reach and the devices behind them. Starts from the seed BBMDs given and from
        /// every B/IP node on our local networks that answers a global Who-Is; reads each one's Broadcast Distribution Table
        /// (and Foreign Device Table when readFDTs is set), follows the BDT entries to further BBMDs, and sends a directed Who-Is
        /// to every BBMD and foreign device found. Each I-Am goes to onIDmessage; onCompletion is called at the end.
        /// intervalMs is the pause between requests; progress (may be null) gets a line of text per step.
        /// </summary>
        public static Thread StartBBMDDiscovery(BACnetManager bacnetManager, delegateOnCompletion onCompletion, delegateIDmessageReceived onIDmessage,
            IEnumerable<myIPEndPoint> seedBBMDs, bool readFDTs, int intervalMs, Action<string> progress)
        {
            Thread thr = new Thread(() => DoBBMDDiscovery(bacnetManager, onCompletion, onIDmessage, seedBBMDs, readFDTs, intervalMs, progress));
            thr.Name = "BBMD Discovery";
            thr.IsBackground = true;
            bacnetManager.RegisterThreadForClosing(thr);
            thr.Start();
            return thr;
        }

        static void DoBBMDDiscovery(BACnetManager mgr, delegateOnCompletion onCompletion, delegateIDmessageReceived onIDmessage,
            IEnumerable<myIPEndPoint> seedBBMDs, bool readFDTs, int intervalMs, Action<string> progress)
        {
            try
            {
                CommChannelBACnet cc;
                lock (mgr.listOfBACnetChannels)
                {
                    cc = mgr.listOfBACnetChannels.Count > 0 ? mgr.listOfBACnetChannels[0] : null;
                }
                if (cc == null)
                {
                    progress?.Invoke("No comm channel");
                    return;
                }
                Queue<myIPEndPoint> toProbe = new Queue<myIPEndPoint>();
                HashSet<string> probed = new HashSet<string>();
                if (seedBBMDs != null)
                {
                    foreach (myIPEndPoint ep in seedBBMDs) toProbe.Enqueue(ep);
                }

                using (PacketQueue pq = new PacketQueue(mgr, "BBMD Discovery", null, new Type[] { typeof(ReqTypeIAm) }, null, false))
                {
                    mgr.SendWhoIsGlobalBroadcast(null);
                    CollectIAms(pq, Math.Max(3000, 10 * intervalMs), onIDmessage, toProbe, false);

                    while (toProbe.Count > 0 && !BaseLib.shutDownInitiated && !staticsForBaseLib.stopDiagnosticsAndScans)
                    {
                        myIPEndPoint ep = toProbe.Dequeue();
                        if (!probed.Add(ep.ToString())) continue;
                        BACnetNode node = new BACnetNode(cc, ep);
                        progress?.Invoke("Reading BDT of " + ep);
                        RespType rt = node.ReadBroadcastDistributionTable(true, 1);
                        if (rt is RespTypeBVLLreadBroadcastDistributionTableAck bdtAck)
                        {
                            foreach (BDTentry be in bdtAck.bvll.bdt)
                            {
                                if (!probed.Contains(be.ipEndPoint.ToString()))
                                {
                                    toProbe.Enqueue(be.ipEndPoint);
                                    Thread.Sleep(intervalMs);
                                    mgr.Send(new BACnetRouteDirect(cc, new BACnetMACaddressIPEP(be.ipEndPoint)), OutgoingMessages.WhoIs(null, 255, null, null, false));
                                }
                            }
                        }
                        Thread.Sleep(intervalMs);
                        if (readFDTs)
                        {
                            progress?.Invoke("Reading FDT of " + ep);
                            rt = node.ReadForeignDeviceTable(true, 1);
                            if (rt is RespTypeBVLLreadForeignDeviceTableAck fdtAck)
                            {
                                foreach (FDTentry fe in fdtAck.bvll.foreignDeviceTable)
                                {
                                    Thread.Sleep(intervalMs);
                                    mgr.Send(new BACnetRouteDirect(cc, new BACnetMACaddressIPEP(fe.ipAddr)), OutgoingMessages.WhoIs(null, 255, null, null, false));
                                }
                            }
                            Thread.Sleep(intervalMs);
                        }
                        CollectIAms(pq, 500, onIDmessage, null, false);
                    }
                    CollectIAms(pq, Math.Max(2000, 5 * intervalMs), onIDmessage, null, false);
                }
            }
            catch (ThreadAbortException)
            {
                return;
            }
            catch (Exception e)
            {
                Reports.MessagePanic("m2970 - BBMD discovery failed", e);
            }
            try
            {
                onCompletion?.Invoke();
            }
            catch (Exception e)
            {
                Reports.MessagePanic("m2971 - BBMD discovery completion failed", e);
            }
        }

        /// <summary>
        /// Hands every I-Am taken within windowMs to onIDmessage; the B/IP senders on our local networks go on toProbe
        /// </summary>
        static void CollectIAms(PacketQueue pq, int windowMs, delegateIDmessageReceived onIDmessage, Queue<myIPEndPoint> toProbe, bool localOnly)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < windowMs)
            {
                ExchangeType res = pq.WaitForExchange(windowMs - (int)sw.ElapsedMilliseconds, true, false, false, null, null, null);
                if (res is RespTypeTimeout) break;
                if (toProbe != null && res.bacnetRoute != null && res.bacnetRoute.isOnLocalBACnetNetwork)
                {
                    myIPEndPoint ep = res.bacnetRoute.localIPEndPoint;
                    if (ep != null) toProbe.Enqueue(ep);
                }
                try
                {
                    onIDmessage?.Invoke(res, localOnly);
                }
                catch (Exception e)
                {
                    Reports.MessagePanic("m2972 - Discovery callback failed", e);
                }
            }
        }
    }
}
