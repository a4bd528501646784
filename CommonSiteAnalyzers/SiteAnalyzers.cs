/*
 * Runs a BACnet site monitor from shared static state. Imported monitors start on the unbound
 * queue and get a route. They then wait on the new-device queue to be learned, and finally join
 * the poll queue, where each poll either sends them back to the poll queue or parks them on the
 * offline queue. ThreadMeasureLatency drives this in a paced loop after a one-time network-number
 * and router discovery, and the tmrMeasure_Elapsed handler offers a timer path that uses the
 * faster binder. ThreadOpportunisticDetection separately feeds unsolicited traffic to
 * BACnetMonitor.EstablishMonitor. The queue and list helpers lock on the collection object itself,
 * the three log writers share a lock on the log file name, and the report methods work on sorted
 * snapshots of the monitored list.
 */
using BACnetLibrary;
using BaseLibrary;
using DeviceKnowledgebase;
using Reporters;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using static BACnetLibrary.MessageTypeApp;
using static BACnetLibrary.APDUUnconfirmedService;
using static BACnetLibrary.MessageTypeNet;

namespace CommonSiteAnalyzers
{
    public class SiteAnalyzers
    {
        /// <summary>
        /// Each run gets its own session folder named by the UTC start time; static field
        /// initializers run in textual order, so the chained assignment below rewrites this value
        /// before the log file names are built.
        /// </summary>
        public static string sessionDirectoryName = FileHandling.EstablishApplicationSubpath("Reports\\Session\\" + DateTime.UtcNow.ToString("yyyy-MM-dd HH.mm.ss"));
        /// <summary>
        /// Both fields end up as the session path plus \Reports\, because the assignment chain also
        /// rewrites sessionDirectoryName; the three log files below are therefore created inside
        /// that same Reports folder.
        /// </summary>
        public static string reportDirectoryName = sessionDirectoryName = sessionDirectoryName + "\\Reports\\";
        internal static string logfileName = sessionDirectoryName + "Logfile.txt";
        static string errorfileName = sessionDirectoryName + "ErrorLog.txt";
        static string unusualfileName = sessionDirectoryName + "UnusualLog.txt";

        /// <summary>
        /// Monitors waiting for LearnAboutDevice; filled by SubmitNewDeviceQueue and
        /// SubmitMonitorToNewDeviceQueue and drained one per pass of ThreadMeasureLatency.
        /// </summary>
        public static myQueue<BACnetMonitor> newDeviceQueue = new myQueue<BACnetMonitor>("sitemonitorpollqueue");
        /// <summary>
        /// Imported monitors that still need a route; BindAllDevices and FastBindAllDevices each
        /// take one per call.
        /// </summary>
        public static myQueue<BACnetMonitor> unboundBACnetNodeQueue = new myQueue<BACnetMonitor>("savedDeviceQueue");
        /// <summary>
        /// Round-robin of monitors being measured: DoMeasurement takes one out and PollThatDevice
        /// puts it back at the tail unless it has timed out three times in a row.
        /// </summary>
        public static myQueue<BACnetMonitor> devicePollQueue = new myQueue<BACnetMonitor>("sitemonitorpollqueue");
        /// <summary>
        /// Monitors taken out of polling after three sequential timeouts; DoMeasurement retries one
        /// of them once it has been offline for two hours.
        /// </summary>
        public static myQueue<BACnetMonitor> deviceOfflineQueue = new myQueue<BACnetMonitor>("sitemonitorofflinequeue");

        /// <summary>
        /// Live list behind the save wrapper; code here locks this list object while reading or
        /// changing it, and AddMonitor keeps it sorted.
        /// </summary>
        public static List<BACnetMonitor> monitoredDeviceList { get { return deviceListSaveWrapper.deviceList; } }
        public static BACnetMonitorSerializeWrapper deviceListSaveWrapper = new BACnetMonitorSerializeWrapper();

        public static SubnetControl subnetControl = new SubnetControl();
        public static BACnetManager ourBACnetManager = new BACnetManager("BACnet Analyzer", 3034305);
        /// <summary>
        /// Site-wide latency and failure totals, fed by PollDevice alongside each monitor's own
        /// statistics.
        /// </summary>
        public static CritStats siteStats = new CritStats();
        public static BroadcastStats siteBroadcastStats = new BroadcastStats();

        
        /// <summary>
        /// Guards the one-time network number and local router discovery in ThreadMeasureLatency;
        /// it is set before discovery runs, so a cancelled attempt is not repeated.
        /// </summary>
        static bool networkDiscoveryTried = false;

        /// <summary>
        /// Timer for the fast measurement path; tmrMeasure_Elapsed stops it while working and
        /// restarts it with the current poll interval.
        /// </summary>
        public static System.Timers.Timer tmrMeasure = new System.Timers.Timer();
        /// <summary>
        /// Who-Has requests seen on the wire, one record per distinct request text and source
        /// address; guarded by locking the list itself.
        /// </summary>
        public static List<WhoHasRecord> whoHasRequests = new List<WhoHasRecord>();

        #region Settings
        /// <summary>
        /// These properties pass straight through to the application settings; changes persist only
        /// when SaveSettings runs, except localNN, which saves on every set.
        /// </summary>
        public static string sitename
        {
            get { return Properties.Settings.Default.siteName; }
            set { Properties.Settings.Default.siteName = value; }
        }
        public static int pollInterval
        {
            get { return Properties.Settings.Default.pollInterval; }
            set { Properties.Settings.Default.pollInterval = value; }
        }
        public static int discoveryInterval
        {
            get { return Properties.Settings.Default.discoveryInterval; }
            set { Properties.Settings.Default.discoveryInterval = value; }
        }
        public static bool reportToCloud
        {
            get { return Properties.Settings.Default.reportToCloud; }
            set { Properties.Settings.Default.reportToCloud = value; }
        }
        public static bool reportToFile
        {
            get { return Properties.Settings.Default.reportToFile; }
            set { Properties.Settings.Default.reportToFile = value; }
        }
        public static bool runRouterAudit
        {
            get { return Properties.Settings.Default.runRouterAudit; }
            set { Properties.Settings.Default.runRouterAudit = value; }
        }
        public static bool probeBBMDs
        {
            get { return Properties.Settings.Default.probeBBMDs; }
            set { Properties.Settings.Default.probeBBMDs = value; }
        }
        public static bool autostartOpportunisticAtStartup
        {
            get { return Properties.Settings.Default.autostartOpportunisticAtStartup; }
            set { Properties.Settings.Default.autostartOpportunisticAtStartup = value; }
        }
        public static bool autostartOpportunisticAfterLearn
        {
            get { return Properties.Settings.Default.autostartOpportunisticAfterLearn; }
            set { Properties.Settings.Default.autostartOpportunisticAfterLearn = value; }
        }
        public static bool dontShowInconsequential
        {
            get { return Properties.Settings.Default.dontShowInconsequential; }
            set { Properties.Settings.Default.dontShowInconsequential = value; }
        }
        public static string measurementTimeout
        {
            get { return Properties.Settings.Default.measurementTimeout; }
            set { Properties.Settings.Default.measurementTimeout = value; }
        }
        /// <summary>
        /// Validated timeout in milliseconds: a value that does not parse, or lies outside 500 to
        /// 300000 (5*60*1000), is replaced by 50000 and the stored setting string is rewritten to
        /// match. For example "200" yields 50000 and "60000" yields 60000. The rewritten string is
        /// only persisted by a later SaveSettings.
        /// </summary>
        public static uint measurementTimeoutValue
        {
            get
            {
                uint tempu32;
                if (!UInt32.TryParse(Properties.Settings.Default.measurementTimeout,out tempu32) || tempu32>5*60*1000 || tempu32<500)
                {
                    measurementTimeout = "50000";
                    tempu32=50000;
                }
                return tempu32;
            }
        }
        public static string subnetsFilename
        {
            get { return Properties.Settings.Default.subnetsFilename; }
            set { Properties.Settings.Default.subnetsFilename = value; }
        }
        public static string deviceFilename
        {
            get { return Properties.Settings.Default.deviceFilename; }
            set { Properties.Settings.Default.deviceFilename = value; }
        }
        public static string latencyThreshold
        {
            get { return Properties.Settings.Default.latencyThreshold; }
            set { Properties.Settings.Default.latencyThreshold = value; }
        }
        public static string failThreshold
        {
            get { return Properties.Settings.Default.failThreshold; }
            set { Properties.Settings.Default.failThreshold = value; }
        }
        /// <summary>
        /// Setting this saves all settings at once, so any pending changes to other settings are
        /// written along with it.
        /// </summary>
        public static string localNN //Preserved at this location because the GUI is involved.
        {
            get { return Properties.Settings.Default.localNN; }
            set { Properties.Settings.Default.localNN = value;
                Properties.Settings.Default.Save();
            }
        }
        public static void SaveSettings()
        {
            Properties.Settings.Default.Save();
        }
        #endregion

        /// <summary>
        /// Appends one UTC-stamped line to the session log, creating the folder first. Writes are
        /// serialized by locking the static log file name string, which LogError and LogUnusual
        /// also take. The entry goes through string.Format, so a preformatted message passed
        /// without parameters must not contain stray braces; if it does, the format exception is
        /// caught and reported through Reports.MessagePanic instead of the line being written.
        /// </summary>
        public static void Log(string logEntry, params object[] mparams)
        {
            var directory = Path.GetDirectoryName(logfileName);
            Directory.CreateDirectory(directory);
            lock (logfileName)
            {
                try
                {
                    using (System.IO.StreamWriter file = new System.IO.StreamWriter(logfileName, true, Encoding.UTF8))
                    {
                        var text = string.Format(logEntry, mparams);
                        file.WriteLine(System.DateTime.UtcNow.ToString("yyyy-MM-dd HH.mm.ss : ")
                            + text);
                    }
                }
                catch (Exception e) { Reports.MessagePanic("m2480", e); }
            }
            // When a debugger is attached, the same message also goes to the console.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                Console.WriteLine(logEntry, mparams);
            }
        }
        /// <summary>
        /// Records an error both in the main log, prefixed with Err:, and in the separate error
        /// file. The lock is taken here and again inside Log; monitor locks are reentrant, so the
        /// thread does not block itself. Calling Log first also makes sure the session folder
        /// exists before the error file is opened. Unlike Log, a failure writing the error file is
        /// not caught here.
        /// </summary>
        public static void LogError(string logEntry, params object[] mparams)
        {
            lock (logfileName)
            {
                Log("Err: {0}", string.Format(logEntry, mparams));
                using (System.IO.StreamWriter file = new System.IO.StreamWriter(errorfileName, true, Encoding.UTF8))
                {
                    file.WriteLine(System.DateTime.UtcNow.ToString("yyyy-MM-dd HH.mm.ss : ")
                        + string.Format(logEntry, mparams));
                }
            }
        }
        /// <summary>
        /// Same pattern as LogError for events that are odd but not errors: one line in the main
        /// log and one in the unusual-events file. The text is formatted here and then passed to
        /// Log as its format string, so braces in the result reach string.Format a second time.
        /// </summary>
        public static void LogUnusual(string logEntry, params object[] mparams)
        {
            lock (logfileName)
            {
                Log(string.Format(logEntry, mparams));
                using (StreamWriter file = new StreamWriter(unusualfileName, true, Encoding.UTF8))
                {
                    file.WriteLine(System.DateTime.UtcNow.ToString("yyyy-MM-dd HH.mm.ss : ")
                        + string.Format(logEntry, mparams));
                }
            }
        }
        /// <summary>
        /// Turns an imported monitor into a reachable one, slowly and with checks. A dynamic route
        /// is first resolved to a direct route. A Who-Is then confirms the node and may upgrade the
        /// monitor to a device monitor; if it gets no I-Am, a wildcard Object_Identifier read is
        /// tried. Finally the routing table is read so that routers are upgraded to router
        /// monitors. Returns null only when no route could be found; otherwise it returns dev even
        /// if the node never answered.
        /// </summary>
        public static BACnetMonitor BindImportedBACnetNode(BACnetMonitor dev)
        {
            // Reset before the Who-Is and again before the routing-table read, so only the Who-Is
            // answer decides whether the wildcard read runs.
            bool deviceFoundNicely = false;
            {
                // Only dynamic routes need resolving; any other route is used as it is.
                if (dev.bacnetRoute is BACnetRouteDynamic)
                {
                    BACnetRouteDynamic devIsDynamic = dev.bacnetRoute as BACnetRouteDynamic;
                    Log(string.Format("Attempting to bind device by its dynamic route [{0}]", devIsDynamic));
                    var networkNumber = ((BACnetRoute)devIsDynamic).bacnetAddress.networkNumber;
                    CommChannelBACnet comm;
                    // Network number 0 means a directly attached network, so the first local
                    // channel is used; with no channels at all this is treated as a programming
                    // error.
                    if (networkNumber == 0)
                    {
                        if (ourBACnetManager.listOfBACnetChannels.Count == 1)
                        {
                            comm = ourBACnetManager.listOfBACnetChannels[0];
                        }
                        else if (ourBACnetManager.listOfBACnetChannels.Count > 1)
                        {
                            Reports.MessageTodo("m2734 - what do we do when there are multiple local comm channels???");
                            comm = ourBACnetManager.listOfBACnetChannels[0];
                        }
                        else
                        {
                            throw new ProgrammingException("m2735 - No comm channels, we should not be here!", null);
                        }
                    }
                    else
                    {
                        // A nonzero network number can still be local if one of our channels is
                        // attached to it.
                        comm = ourBACnetManager.FindCommChannelForNetworkNumber(networkNumber);
                    }
                    if (comm == null)
                    {
                        // No channel faces that network, so the manager is asked for a router to
                        // it; if none is found, the node is abandoned.
                        var rtr = ourBACnetManager.EstablishRouteToNetwork(networkNumber);
                        if (rtr == null)
                        {
                            LogError(string.Format("Error: Could not establish router to NN [{0}] for [{1}]", networkNumber, dev));
                            return null; //We could establish no route to network?
                        }
                        // The routed case keeps the full BACnet address, network number plus MAC,
                        // so the router can forward to the node.
                        var tempRoute = new BACnetRouteDirect(rtr, ((BACnetRoute)devIsDynamic).bacnetAddress);
                        dev.BACnetNodeBeingMonitored.bacnetRoute = tempRoute;
                        deviceFoundNicely = true;
                        Log("Found Router [{0}] to NN [{1}]", tempRoute, networkNumber);
                    }
                    else
                    {
                        // On a local channel the MAC alone is enough to reach the node.
                        var tempmac = ((BACnetRoute)devIsDynamic).bacnetAddress.mac;
                        var tempRoute = new BACnetRouteDirect(comm, tempmac);
                        dev.BACnetNodeBeingMonitored.bacnetRoute = tempRoute;
                    }
                }
                deviceFoundNicely = false;
                try
                {
                    ExchangeType result;
                    // With a known route the Who-Is goes straight to the node; without one, a
                    // global broadcast asks for this device instance, and the answering I-Am
                    // supplies the route.
                    if (dev.bacnetRoute != null)
                    {
                        Log(string.Format("Sending Who-Is to [{0}]", dev.BACnetNodeBeingMonitored.bacnetRoute));
                        result = dev.BACnetNodeBeingMonitored.SendWhoIsToNode_WaitResp();
                    }
                    else
                    {
                        Log(string.Format("Sending Who-Is to [{0}]", dev));
                        result = dev.BACnetNodeBeingMonitored.SendWhoIsGlobalBroadcast_WaitResp(ourBACnetManager,
                            ((BACnetDevice)dev.BACnetNodeBeingMonitored).bacnetDeviceObject.propObjectID.objectInstance);
                    }
                    if (result is ReqTypeIAm)
                    {
                        Log(string.Format("I-Am received [{0}], Route [{1}]", result, result.bacnetRoute));
                        // An I-Am only fills in a missing route; when a route already exists and
                        // differs, the difference is logged but the existing route is kept.
                        if (dev.bacnetRoute == null)
                        {
                            dev.BACnetNodeBeingMonitored.bacnetRoute = result.bacnetRoute;
                        }
                        else
                        {
                            if (!dev.bacnetRoute.Equals(result.bacnetRoute))
                            {
                                LogUnusual(string.Format("tpde01710 - Having to upgrade Route from [{0}] to [{1}] for DeviceID [{2}]", dev.bacnetRoute, result.bacnetRoute, dev));
                            }
                        }
                        // An I-Am proves the node is a BACnet device, so the monitor is upgraded
                        // before further probing.
                        dev.UpgradeToDeviceMonitorIfNecessary(result);
                        deviceFoundNicely = true;
                    }
                }
                catch (Exception xee)
                {
                    // Timeouts are an expected result of probing a silent node and are dropped
                    // quietly; any other exception is reported.
                    if (!(xee is TimeoutException)) Reports.MessagePanic(string.Format("m2418 - 1 [{0}]", xee));
                }

                // Pause between probes so that binding many imported nodes does not flood the
                // network.
                Thread.Sleep(Properties.Settings.Default.pollInterval);
            }

            // The route is still missing when the node was imported without one and nobody
            // answered the broadcast Who-Is.
            if (dev.bacnetRoute == null)
            {
                LogError(string.Format("Could not establish a route to device, through import, construction or who-is. Abandoning [{0}]", dev));
                return null;
            }

            // Fallback when the Who-Is got no I-Am: read Object_Identifier through the wildcard
            // device instance BACNET_MAX_INSTANCE, which a device answers with its own identifier.
            if (!deviceFoundNicely)
            {
                var objIdW = new BACnetDevice(dev.BACnetNodeBeingMonitored); //We just want the location, and so like to capture our DADR and route too.
                Log(string.Format("Attempting to read [{0}] from [{1}] using wildcard", "ObjectID", objIdW));
                var resObjID = objIdW.PollPropertyResp(
                    new BACnetDatatypeObjectIdentifier(BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE, BACnetEnums.BACNET_MAX_INSTANCE, false),
                    PROPERTY_ID.PROP_OBJECT_IDENTIFIER, null, true, true, 5 * 1000, 0);
                // Any non-error reply still upgrades the monitor. An error other than a timeout
                // goes to the error log, and a timeout, the expected outcome, is only logged.
                if (!(resObjID is RespTypeError))
                {
                    dev.UpgradeToDeviceMonitorIfNecessary(resObjID);
                    LogUnusual(string.Format("tpde01676: Reading [{0}] from [{1}] succeeded, but we did not expect it to because the Who-Is attempt has already failed.", resObjID, objIdW));
                }
                else if (!(resObjID is RespTypeTimeout))
                {
                    LogError(string.Format("tpde01705: Expected a timeout error reading [{0}] from [{1}], which succeeded, but we did not expect it to because the Who-Is attempt has already failed.", resObjID, objIdW));
                }
                else Log("Response: " + resObjID);

                Thread.Sleep(Properties.Settings.Default.pollInterval);
            }

            // Every bound node, device or not, is asked for its routing table; an
            // Init-Routing-Table-Ack reply upgrades the monitor to a router monitor.
            Log("Reading [{0}] routing table", dev);
            deviceFoundNicely = false;
            try
            {
                ExchangeType result2;
                result2 = dev.BACnetNodeBeingMonitored.ReadRoutingTable(false, true, 0, 5 * 1000, null);
                if (result2 is RespTypeNetworkMessageInitRoutingTableAck)
                {
                    dev.UpgradeToRouterMonitorIfNecessary(result2);
                    deviceFoundNicely = true;
                }
            }
            catch (Exception xxr)
            {
                if (!(xxr is TimeoutException)) Reports.MessagePanic(string.Format("m2419 - 1 [{0}]", xxr));
            }
            // Returned whether or not the routing-table read succeeded; callers only check for
            // null.
            return dev;
        }

        /// <summary>
        /// Quicker binding for the timer path. It resolves a dynamic route like
        /// BindImportedBACnetNode does, but also treats the configured local network number as
        /// local. It sends a Who-Is only when there is still no route, and does no sleeping,
        /// wildcard read or routing-table read. Exceptions from the Who-Is are not caught here and
        /// reach FastBindAllDevices.
        /// </summary>
        private static BACnetMonitor FastBindImportedBACnetNode(BACnetMonitor dev)
        {
            if (dev.bacnetRoute is BACnetRouteDynamic)
            {
                BACnetRouteDynamic devIsDynamic = dev.bacnetRoute as BACnetRouteDynamic;
                var networkNumber = ((BACnetRoute)devIsDynamic).bacnetAddress.networkNumber;

                CommChannelBACnet comm;
                // localNN is parsed on every call, so a non-numeric setting throws here. For
                // example, with localNN set to 5, a node on network 5 is reached directly by its
                // MAC on the first channel instead of through a router.
                if ((networkNumber == 0 || networkNumber == Int32.Parse(Properties.Settings.Default.localNN)))
                {
                    if (ourBACnetManager.listOfBACnetChannels.Count == 1)
                    {
                        comm = ourBACnetManager.listOfBACnetChannels[0];
                    }
                    else if (ourBACnetManager.listOfBACnetChannels.Count > 1)
                    {
                        Reports.MessageTodo("m2374 - what do we do when there are multiple local comm channels???");
                        comm = ourBACnetManager.listOfBACnetChannels[0];
                    }
                    else
                    {
                        throw new ProgrammingException("m2375 - No comm channels, we should not be here!", null);
                    }
                    var mac = ((BACnetRoute)devIsDynamic).bacnetAddress.mac;
                    var tempRoute = new BACnetRouteDirect(comm, mac);
                    dev.BACnetNodeBeingMonitored.bacnetRoute = tempRoute;
                }
                else
                {
                    // Any other network needs a router; the route keeps the full address so the
                    // router can forward to the node's MAC on the far side.
                    var rtr = ourBACnetManager.EstablishRouteToNetwork(networkNumber);
                    if (rtr == null)
                    {
                        LogError(string.Format("Error: Could not establish router to NN [{0}] for [{1}]", networkNumber, dev));
                        return null; //We could establish no route to network?
                    }
                    else
                    {
                        comm = rtr.commChannel;
                        var tempRoute = new BACnetRouteDirect(rtr, ((BACnetRoute)devIsDynamic).bacnetAddress);
                        dev.BACnetNodeBeingMonitored.bacnetRoute = tempRoute;
                    }
                }
            }
            // A broadcast goes out only for a node that still has no route; a node whose route was
            // resolved above is returned without any check that it answers.
            if (dev.bacnetRoute == null)
            {
                Log(string.Format("Sending Who-Is to [{0}]", dev));
                ExchangeType result=dev.BACnetNodeBeingMonitored.SendWhoIsGlobalBroadcast_WaitResp(ourBACnetManager, 
                    ((BACnetDevice)dev.BACnetNodeBeingMonitored).bacnetDeviceObject.propObjectID.objectInstance);
                if (result is ReqTypeIAm)
                {
                    Log(string.Format("I-Am received [{0}], Route [{1}]", result, result.bacnetRoute));
                    if (dev.bacnetRoute == null)
                    {
                        dev.BACnetNodeBeingMonitored.bacnetRoute = result.bacnetRoute;
                    }
                    else
                    {
                        if (!dev.bacnetRoute.Equals(result.bacnetRoute))
                        {
                            LogUnusual(string.Format("tpde01091 - Having to upgrade Route from [{0}] to [{1}] for DeviceID [{2}]", dev.bacnetRoute, result.bacnetRoute, dev));
                        }
                    }
                    dev.UpgradeToDeviceMonitorIfNecessary(result);
                }
                else
                {
                    LogError(string.Format("Failed to find device, thus route, using Who-Is."));
                }
            }

            if (dev.bacnetRoute == null)
            {
                LogError(string.Format("Could not establish a route to device, through import, construction or who-is. Abandoning [{0}]", dev));
                return null;
            }
            return dev;
        }

        /// <summary>
        /// Switches DoMeasurement between polling the head of the poll queue (0) and polling
        /// round-robin by network number (1).
        /// </summary>
        private static uint measureState = 0;
        /// <summary>
        /// Network numbers of polled devices, rotated in state 1 so that each network gets a turn;
        /// a number is added the first time a device on it is polled in state 0.
        /// </summary>
        private static Queue<UInt16> netNumberList;

        /// <summary>
        /// Measures one monitor per call, then retries at most one long-offline monitor. State 0
        /// takes the head of the poll queue; state 1 takes the next network from netNumberList and
        /// polls the first queued monitor on it. For example, with A1, A2 and A3 on net 1 and B1 on
        /// net 2, the calls poll A1, A2, A3, A1 and then B1, and only then does net 2 join the
        /// rotation. The poll-queue lock is held for the whole poll.
        /// </summary>
        private static void DoMeasurement()
        {
            if (netNumberList == null) netNumberList = new Queue<ushort>();
            try
            {
                // The socket throttle becomes the poll interval here; FastBindAllDevices sets it
                // to the discovery interval, so it follows whichever phase ran last.
                OurSocket.throttle = (uint?)Properties.Settings.Default.pollInterval;
                lock (devicePollQueue)
                {
                    if (devicePollQueue.Count > 0)
                    {
                        switch (measureState) //This prevents looking at the same router networks repeatedly, now all are on queue
                        {
                            case 0:
                                BACnetMonitor dev = devicePollQueue.Dequeue();
                                PollThatDevice(dev);
                                try
                                {
                                    BACnetAddress ba;
                                    ba = dev.bacnetRoute.bacnetAddress;
                                    // A monitor without a route throws here; the panic is reported
                                    // but the state still advances.
                                    if (!netNumberList.Contains(ba.networkNumber)) netNumberList.Enqueue(ba.networkNumber);
                                }
                                catch (Exception e) { Reports.MessagePanic("mxxxx", e); }
                                measureState++;
                                break;
                            case 1:
                                if (netNumberList.Count > 0)
                                {
                                    ushort nextNet = netNumberList.Dequeue();
                                    // Moving the number to the back keeps every listed network in
                                    // the cycle, even while it has no queued device.
                                    netNumberList.Enqueue(nextNet);
                                    BACnetMonitor nextDev = devicePollQueue.FirstOrDefault(p => p.bacnetRoute.bacnetAddress.networkNumber == nextNet);
                                    // If no queued monitor is on that network, this turn polls
                                    // nothing, and the state still returns to 0.
                                    if (nextDev != null)
                                    {
                                        devicePollQueue.RemoveFromQueue(nextDev);
                                        PollThatDevice(nextDev);
                                    }
                                }
                                measureState = 0;
                                break;
                            default:
                                Reports.MessagePanic("mxxxx");
                                break;
                        }
                    }
                }

                Reports.MessageTodo("m2534 - improve this, including inline queue removal when device ID changed, as opposed just offline", ReleaseTarget.TarBeta);
                // Offline monitors are retried only after 7200 seconds (60*2*60). The timestamp is
                // reset before the poll, so a monitor that is still silent waits another two
                // hours.
                foreach (var d in deviceOfflineQueue)
                {
                    var since = DateTime.UtcNow.Subtract(d.data.timeOffline).TotalSeconds;
                    if (since > 60*2*60)
                    {
                        d.data.timeOffline = DateTime.UtcNow;
                        Log(string.Format("Checking offline Device {0} that is languishing on deviceOfflineQueue", d.ToString()));
                        var res = PollDevice(d);
                        // Any result other than a timeout, including an error response, counts as
                        // the node being back.
                        if (!(res is RespTypeTimeout))
                        {
                            deviceOfflineQueue.RemoveFromQueue(d);
                            SubmitDevicePollQueue(d);
                            LogUnusual(string.Format("Replacing Node [{0}] to poll queue", d));
                            // Stops after restoring one monitor, which also avoids going on
                            // enumerating a queue that was just changed.
                            break;
                        }
                    }

                }
            }
            catch (ThreadAbortException) { }
            catch (Exception e) { Reports.MessagePanic("m2535", e); }
        }

        /// <summary>
        /// Polls and pings one monitor that has already been taken off the poll queue, then decides
        /// where it goes: three or more sequential timeouts park it on the offline queue stamped
        /// with the current time, otherwise it goes back on the poll queue. An exception during the
        /// poll or ping is reported and the placement still happens.
        /// </summary>
        private static void PollThatDevice(BACnetMonitor dev)
        {
            try
            {
                PollDevice(dev);
                TryPing(dev);
            }
            catch (Exception e) { Reports.MessagePanic("m2380", e); }
            if (dev.critStats.seqTimeouts >= 3)
            {
                LogUnusual(string.Format("Placing Device {0} on deviceOfflineQueue", dev.ToString()));
                deviceOfflineQueue.Enqueue(dev);
                dev.data.timeOffline = DateTime.UtcNow;
                Reports.MessageTodo("m2533 - these are defined in a higher layer... think what to do");
            }
            else
            {
                SubmitDevicePollQueue(dev);
            }
        }

        /// <summary>
        /// Decodes a received packet from the start of its buffer. It reads a 16-bit type code; for
        /// data packets it then reads an uptime as whole and fractional 32-bit parts, and a flags
        /// byte saying which optional 16-bit rx and tx counts follow. The fields must be read in
        /// this order because each Decode call advances the buffer pointer.
        /// </summary>
        private static void SiteMonitorObserver(CommChannelPacket pkt)
        {
            pkt.inbuf.ptr = 0;
            uint BTAcode = pkt.inbuf.DecodeUInt16();
            BTApacketType p = (BTApacketType)BTAcode;
            switch (p)
            {
                case BTApacketType.BTA_PID_DATA_PACKET:
                    {
                        uint uptimeSecWhole = pkt.inbuf.DecodeUInt32();
                        uint uptimeSecFraction = pkt.inbuf.DecodeUInt32();
                        float uptimeSec = 0;
                        float bitvalue = 0.5f;
                        // Builds the fractional seconds by testing bit 0x8000 sixteen times while
                        // shifting right, with the weight starting at 0.5 and halving on each
                        // pass.
                        for (int i = 0; i < 16; i++)
                        {
                            if ((uptimeSecFraction & 0x8000) != 0) uptimeSec += bitvalue;
                            uptimeSecFraction >>= 1;
                            bitvalue /= 2;
                        }
                        uptimeSec += uptimeSecWhole;

                        uint rxData = 0;
                        uint txData = 0;

                        uint BTAprofFlags = pkt.inbuf.GetByte();
                        // An optional field is present only when its flag bit is set, and rx comes
                        // before tx.
                        if ((BTAprofFlags & (uint)BTA_PID_DataPacket_Profilers.rxData) != 0) rxData = (uint)pkt.inbuf.DecodeUInt16();
                        if ((BTAprofFlags & (uint)BTA_PID_DataPacket_Profilers.txData) != 0) txData = (uint)pkt.inbuf.DecodeUInt16();
                        break;
                    }
                case BTApacketType.BTA_PID_ACK:
                    break;
                default:
                    break;
            }

        }

        #region IncomingProcessing

        /// <summary>
        /// Passes a discovery reply to BACnetMonitor.EstablishMonitor with an origin naming how it
        /// was found; unknown reply types fall back to WhoIsDiscovery. With localOnly set, replies
        /// whose NPCI carries a source address are ignored; routers add that address when
        /// forwarding, so only nodes on an attached network are accepted.
        /// </summary>
        public static void Callback_IDmessageReceived(ExchangeType idm, bool localOnly)
        {
            if (localOnly)
            {
                if (idm.bacnetInPacket.npci.sourceAdr != null) return;
            }
            if (idm is ExchTypeNetworkMessageIAmRouter)
            {
                var m = BACnetMonitor.EstablishMonitor(MonitorOrigin.RouterDiscovery, idm);
            }
            else if (idm is ExchTypeNetworkNumberIs)
            {
                var m = BACnetMonitor.EstablishMonitor(MonitorOrigin.WhatIsNetworkNumber, idm);
            }
            else if (idm is ReqTypeIAm)
            {
                var m = BACnetMonitor.EstablishMonitor(MonitorOrigin.WhoIsDiscovery, idm);
            }
            else
            {
                Reports.MessageTodo("m2536 - Document this discovery properly: " + idm);
                var m = BACnetMonitor.EstablishMonitor(MonitorOrigin.WhoIsDiscovery, idm);
            }
        }

        #endregion


        /// <summary>
        /// Blocks the audit in 500 ms steps while router auditing is off, paused or frozen, then
        /// waits a further 40 ms so checks stay spaced out even when running.
        /// </summary>
        private static void CheckAuditPause()
        {
            while (!runRouterAudit || paused || freeze)
            {
                Thread.Sleep(500);
            }
            Thread.Sleep(40);
        }
        /// <summary>
        /// Background audit loop. Each pass copies the non-null monitors under the list lock, so
        /// the slow checks run without holding it. It then runs the per-router and cross-router
        /// checks, calling CheckAuditPause between each so that pausing takes effect mid-pass.
        /// Passes repeat until shutdown, separated by the poll interval plus 400 ms.
        /// </summary>
        private static void ThreadSearchForTrouble()
        {
            // Reused across passes; cleared and refilled under the lock each time.
            List<BACnetMonitor> readableCopy=new List<BACnetMonitor>();
            CheckAuditPause();
            while (!staticsForBaseLib.shutDownInitiated)
            {
                lock (monitoredDeviceList)
                {
                    readableCopy.Clear();
                    foreach (BACnetMonitor bm in monitoredDeviceList)
                    {
                        if (bm != null)
                        {
                            readableCopy.Add(bm);
                        }
                    }
                }

                foreach (var router in readableCopy)
                {
                    CheckAuditPause();
                    Reports.MessageTodo("m2569");
                    CheckAuditPause();
                    Reports.MessagePanic("m2570 new11");
                    CheckAuditPause();
                    CheckRoutingTableForDuplicates(router);
                    CheckAuditPause();
                    LookForFarsideDuplicates(router); //Network numbers that are not in our routing table
                    CheckAuditPause();
                    ConfirmRouterRespondsToWhoIs(router);
                    CheckAuditPause();
                    CheckForMultiplePortEntries(router);
                }
                CheckAuditPause();
                EnsureCommonNearside(readableCopy);//18a accessible nets duplication
                CheckAuditPause();
                EnsureNoDuplicateAccessibleNetworks(readableCopy);//This search is bad because it lends itself to be foiled by us asking for
                Thread.Sleep(Properties.Settings.Default.pollInterval);
                Thread.Sleep(400);
                //routers that don't really learn remote things on their eth ports. 
                //Have to systematically shut down all our our router queries to list/probe them to check that each does (or doesn't, per the test) have dup routes.
            }
        }
        public static void ConfirmRouterRespondsToWhoIs(BACnetMonitor router)
        {
            Reports.MessageTodo("m2571");
        }
        private static void LookForFarsideDuplicates(BACnetMonitor router)
        {
            Reports.MessageTodo("m2574");
        }
        private static void CheckForMultiplePortEntries(BACnetMonitor router)
        {
            Reports.MessageTodo("m2575");
        }
        private static void CheckRoutingTableForDuplicates(BACnetMonitor router)
        {
            Reports.MessageTodo("m2576");
        }
        private static void EnsureCommonNearside(List<BACnetMonitor> routers)
        {
            ushort? commonNN = null;
            foreach (var router in routers)
            {
                Reports.MessagePanic("m2577 new2");
            }
        }
        /// <summary>
        /// Visits every ordered pair of distinct entries, so each pair is seen twice; three routers
        /// give six inner passes.
        /// </summary>
        private static void EnsureNoDuplicateAccessibleNetworks(List<BACnetMonitor> routers)
        {
            byte? nextAvailableID = null;
            foreach (var router in routers)
            {
                foreach (var router2 in routers)
                {
                    if (router2 == router) continue;
                    Reports.MessageTodo("m2578");
                }
            }
        }
        /// <summary>
        /// Pings only monitors on the local BACnet network whose MAC is an IP endpoint; routed
        /// nodes and other MAC kinds are skipped with no measurement. The stopwatch starts before
        /// Send, so the recorded time includes the call itself, and the reply is awaited for up to
        /// 2000 ms. Every ping is followed by a pollInterval sleep as throttling.
        /// </summary>
        internal static void TryPing(BACnetMonitor dev)
        {
            try
            {
                if (dev.BACnetNodeBeingMonitored.bacnetRoute.isOnLocalBACnetNetwork)
                {
                    var IParepr = dev.bacnetRoute.bacnetAddress.mac as BACnetMACaddressIPEP;
                    if (IParepr != null)
                    {
                        Ping pinger = new Ping();
                        Stopwatch sw = Stopwatch.StartNew();
                        PingReply pr = pinger.Send(((IPEndPoint)IParepr.ipEndPoint).Address, 2000);
                        if (pr.Status == IPStatus.Success)
                        {
                            dev.critStats.UpdatePingMeasurements(dev, sw);
                        }
                        else
                        {
                            dev.critStats.UpdatePingFailureMeasurements(dev);
                        }
                        Thread.Sleep(Properties.Settings.Default.pollInterval);
                    }
                }
            }
            catch (Exception e) { Reports.MessagePanic("m2517", e); }
        }

        #region Discovery
        /// <summary>
        /// Learns the local network number with up to three What-Is-Network-Number broadcasts, each
        /// waiting up to 5 seconds for a Network-Number-Is. Returns false only when scans are being
        /// stopped. A reply, an error, an exception or three unanswered attempts all return true,
        /// so the caller carries on in every case.
        /// </summary>
        private static bool DiscoverNetworkNumbers()
        {
            using (var nnq = new PacketQueue(ourBACnetManager, "Temp Discovery Queue", null, null, null, true))//Test the network number is responsive
            {
                {
                    try
                    {
                        for (int searchAttempts = 0; searchAttempts < 3; searchAttempts++)
                        {
                            ourBACnetManager.SendWhatIsNetworkNumberLocalBroadcast();
                            {
                                Stopwatch sw = Stopwatch.StartNew();
                                while (sw.ElapsedMilliseconds < 5000)
                                {
                                    if (staticsForBaseLib.stopDiagnosticsAndScans) return false;
                                    var res = nnq.WaitForExchange(5000, true, false, false, null, null, null);
                                    // A timeout ends this attempt and moves on to the next
                                    // broadcast.
                                    if (res is RespTypeTimeout) break; //break out to wait for more Q additions.
                                    if (res is RespTypeError) { Reports.MessagePanic("m2548", res.ToString()); return true; }
                                    if (res is ExchTypeNetworkNumberIs)
                                    {
                                        Log(string.Format("Local Network Number is [{0}]", (res as ExchTypeNetworkNumberIs).networkNumber));
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception) { }
                    return true;
                }
            }
        }
        /// <summary>
        /// Looks for a local router with Who-Is-Router broadcasts for up to 5 seconds. The first
        /// I-Am-Router reply has its routes handed to the manager of the channel it came in on, and
        /// becomes a monitor on the new-device queue; only that first reply is handled here. A
        /// 5-second wait with no reply returns at once, while other traffic leads to a 500 ms pause
        /// and another broadcast. Returns false only when scans are being stopped.
        /// </summary>
        private static bool DiscoverLocalRouters()
        {
            using (var rq = new PacketQueue(ourBACnetManager, "Router Discovery Queue", null, null, null, true))
            {
                try
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    Log("Establishing our Local Routers");
                    while (sw.ElapsedMilliseconds < 5000)
                    {
                        if (staticsForBaseLib.stopDiagnosticsAndScans) return false;
                        ourBACnetManager.SendWhoIsRouterLocalBroadcast();
                        var res = rq.WaitForExchange(5000, true, false, false, null, null, null);
                        if (res is RespTypeTimeout)
                        {
                            return true;
                        }
                        if (res is RespTypeError) { Reports.MessagePanic("m2392", res.ToString()); return true; }//this should be mapped to a timeout }
                        if (res is ExchTypeNetworkMessageIAmRouter)
                        {
                            res.bacnetRoute.commChannel.bacnetManager.SubmitRoutesToNetwork(res as ExchTypeNetworkMessageIAmRouter);
                            var m = BACnetMonitor.EstablishMonitor(MonitorOrigin.RouterDiscovery, (ExchangeType)(res as ExchTypeNetworkMessageIAmRouter));
                            SubmitMonitorToNewDeviceQueue(m); ;
                            return true;
                        }
                        Thread.Sleep(500);
                    }
                    LogError("Error: Failed to find our Local Network's Network Number");//This may force router testing to stop also, or the move on to the next step
                }
                catch (Exception) { }
                return true;
            }
        }
        /// <summary>
        /// Sorts one unsolicited exchange by type, hands it to BACnetMonitor.EstablishMonitor with
        /// a matching origin, and records broadcast, Who-Has and router-busy details. Timeouts are
        /// ignored, and BVLL results and table replies are dropped before any monitor is made.
        /// </summary>
        public static void ProcessIncoming(ExchangeType exch)
        {
            if (!(exch is ExchangeTypeTimeout))
            {
                MonitorOrigin origin;
                if (exch is ExchTypeNetworkMessageIAmRouter)
                {
                    origin = MonitorOrigin.opportunisticIAmRouter;

                }
                else if (exch is ReqTypeIAm)
                {
                    origin = MonitorOrigin.opportunisticIAm;
                }
                else if (exch is ExchTypeBVLLresult || exch is RespTypeBVLLreadForeignDeviceTableAck || exch is RespTypeBVLLreadForeignDeviceTableNak
                    || exch is RespTypeBVLLreadBroadcastDistributionTableNak || exch is RespTypeBVLLreadBroadcastDistributionTableAck)
                {
                    return; //Just because these get in the way and throw other exceptions
                }
                else
                {
                    Reports.MessageTodo("mxxxx - I want to eliminate 'other' in my reports - " + exch);
                    origin = MonitorOrigin.opportunisticOther;
                }

                BACnetMonitor dev = BACnetMonitor.EstablishMonitor(origin, exch);

                BACnetMonitor.RecordIfGlobalBroadcast(exch, dev);
                if (exch is ReqTypeWhoHas)
                {
                    var idm = exch as ReqTypeWhoHas;
                    // The Who-Has parameters sit in the APDU, and RecordWhoHas keys its records on
                    // the APDU's text and the source address.
                    var aos = ((ExchangeType)idm).GetBACnetAPDU();
                    var whoHas = aos as APDUUnconfirmedServiceRequestWhoHas;
                    RecordWhoHas(whoHas);
                }
                else if (exch is ReqTypeNetworkMessageRouterBusyToNetwork)
                {
                    // A Router-Busy message shows the sender is a router, so the monitor is
                    // upgraded before its busy count goes up.
                    dev.UpgradeToRouterMonitorIfNecessary(exch);
                    dev.critStats.routerBusy++;
                }
            }
        }
        /// <summary>
        /// Starts opportunistic listening on a background thread, which does not keep the process
        /// alive at exit; the thread only processes traffic while startOpportunistic is true.
        /// </summary>
        public static void StartOpportunistic()
        {
            opportunisticDiscoveryThread = new Thread(ThreadOpportunisticDetection);
            opportunisticDiscoveryThread.Name = "Opportunistic";
            opportunisticDiscoveryThread.IsBackground = true;
            opportunisticDiscoveryThread.Start();
        }
        public static Thread opportunisticDiscoveryThread;
        public static bool paused = false;
        public static bool freeze = false;
        /// <summary>
        /// Opportunistic listener. While startOpportunistic is false, the queue is emptied every 40
        /// ms and messageLogged is reset, so the start message is logged again when listening
        /// resumes. While paused it sleeps in 400 ms steps without clearing. Otherwise it waits up
        /// to 5 seconds for an exchange and passes the result, timeout included, to
        /// ProcessIncoming, which ignores timeouts.
        /// </summary>
        public static void ThreadOpportunisticDetection()
        {
            using (var rq = new PacketQueue(ourBACnetManager, "Opportunistic", null, null, null, false))
            {
                //This section shuts it off
                while (!staticsForBaseLib.shutDownInitiated)
                {
                    try
                    {
                        if (startOpportunistic == false)
                        {
                            rq.Clear();
                            Thread.Sleep(40);
                            messageLogged = false;
                            continue;
                        }
                        if (!messageLogged)
                        {
                            messageLogged = true;
                            Log("Opportunistic logging starting");
                        }
                        if (paused)
                        {
                            Thread.Sleep(400); continue;
                        }
                    }
                    catch (Exception e) { Reports.MessagePanic("m2376", e); continue; }

                    try
                    {//This one waits
                        var res = rq.WaitForExchange(5000, true, false, false, null, null, null);
                        ProcessIncoming(res);
                    }
                    catch (Exception e) { Reports.MessagePanic("m2391", e); }
                }
            }
        }

        /// <summary>
        /// Timer-driven measurement step. The timer is stopped first so a long step cannot overlap
        /// the next tick. All unbound monitors are then fast-bound; each call removes one whether
        /// or not binding works, so the loop ends once the queue is empty. On shutdown the timer
        /// stays stopped. Otherwise one DoMeasurement runs and the timer restarts with the current
        /// poll interval, so a changed setting applies from the next tick.
        /// </summary>
        public static void tmrMeasure_Elapsed(object sender, EventArgs e)
        {
            ((System.Timers.Timer)sender).Stop();
            while (FastBindAllDevices()) ;
            if (staticsForBaseLib.shutDownInitiated)
            {
                tmrMeasure.Stop();
                return;
            }
            DoMeasurement();
            tmrMeasure.Interval = Properties.Settings.Default.pollInterval;
            ((System.Timers.Timer)sender).Start();
        }

        public static bool startToDiscover = false;
        public static bool startToMeasure = false;
        public static bool startToLearn = false;
        public static bool startOpportunistic = false;
        public static bool startImport = false;
        public static bool makesureitlinks = false;
        internal static string measurementFileName = null;
        public static Thread devicePingThread;
        public static Thread threadSearchForTrouble;
        private static bool measurementStarted;
        /// <summary>
        /// Main discovery and measurement loop. It waits for startToLearn the first time, then
        /// paces itself to at most one pass per poll interval. After the one-time discovery,
        /// binding continues until the unbound queue is empty, learning takes one device per pass,
        /// and measurement runs only when neither queue has work.
        /// </summary>
        public static void ThreadMeasureLatency()
        {
            try
            {
                // measurementStarted lets a later call of this method skip the wait.
                if (!measurementStarted)
                {
                    while (!startToLearn)
                    {
                        Thread.Sleep(1000);
                    }

                }
                measurementStarted = true;

                Stopwatch sw = Stopwatch.StartNew();// begin weak timing
                bool first = true;
                bool putOpportunisticAtEnd = false;
                while (!staticsForBaseLib.shutDownInitiated)
                {
                    try
                    {
                        if (!first)
                        {
                            var timeInterval = (int)Properties.Settings.Default.pollInterval; //The poll interval may get shorter before the next poll, but this gives us a chance to wait a minute, however long it is
                            // For example, with a 1000 ms interval and 300 ms already spent, the
                            // loop sleeps 700 ms before this pass.
                            if (sw.ElapsedMilliseconds < timeInterval)
                            {
                                Thread.Sleep(timeInterval - (int)sw.ElapsedMilliseconds);
                            }
                            sw.Restart();
                        }
                        first = false;
                        // The stopwatch was already restarted, so while paused the check comes
                        // round roughly once per poll interval.
                        if (paused || freeze) { Thread.Sleep(200); continue; }
                        if (!networkDiscoveryTried)
                        {
                            networkDiscoveryTried = true;
                            // When scans are being stopped, discovery returns false and router
                            // discovery is skipped; since the flag is already set, neither is
                            // tried again.
                            if (!DiscoverNetworkNumbers())
                            {
                                continue;
                            }

                            DiscoverLocalRouters();
                        }

#region Add Devices to List
                        if (BindAllDevices()) continue;
                        //*******************Careful with breaks or continues!! Check to ensure that stuff always gets run
                        lock (newDeviceQueue)
                        {
                            if (newDeviceQueue.Count > 0)
                            {
                                try
                                {
                                    var dev = newDeviceQueue.Dequeue();
                                    // Only devices that LearnAboutDevice accepts go on to polling;
                                    // the rest leave the pipeline. Enqueue is used directly here,
                                    // without the duplicate check in SubmitDevicePollQueue.
                                    if (BACnetMonitor.LearnAboutDevice(dev))
                                    {
                                        devicePollQueue.Enqueue(dev);
                                    }
                                }

                                catch (Exception e) { LogError("m2417 - " + e); Reports.MessagePanic("m2377", e); }
                                // Restarting the stopwatch makes the next pass wait a full
                                // interval after learning a device.
                                sw.Restart();
                                continue;
                            }
                        }
#endregion
                        if (!putOpportunisticAtEnd)
                        {
                            putOpportunisticAtEnd = true;
                        }

                        if (BindAllDevices()) continue;
                        DoMeasurement();
                    }
                    catch (ThreadAbortException) { }
                    catch (Exception e) { Reports.MessagePanic("m2664", e); }
                }
            }
            catch (Exception e) { Reports.MessagePanic("m2381", e); }
        }
#endregion

        /// <summary>
        /// Slow-binds one monitor from the unbound queue and, when a route was found, passes it to
        /// the new-device queue for learning. A monitor that fails to bind is reported and not
        /// requeued. Returns true while unbound monitors remain, which ThreadMeasureLatency uses to
        /// keep binding ahead of everything else.
        /// </summary>
        private static bool BindAllDevices()
        {
            if (unboundBACnetNodeQueue.Count > 0)
            {
                try
                {
                    BACnetMonitor dev = unboundBACnetNodeQueue.Dequeue();
                    var dev2 = BindImportedBACnetNode(dev);
                    if (dev2 != null)
                    {
                        SubmitNewDeviceQueue(dev2);
                    }
                    else Reports.MessagePanic(string.Format("m2537 - Could not bind [{0}]", dev));
                }
                catch (Exception e) { Reports.MessagePanic("m2736", e); }
            }
            return unboundBACnetNodeQueue.Count != 0;
        }
        /// <summary>
        /// Timer-path counterpart of BindAllDevices. It sets the socket throttle to the discovery
        /// interval and fast-binds one monitor. On success it puts the monitor on both the
        /// new-device and poll queues, so measuring starts without waiting for learning. Returns
        /// true while unbound monitors remain.
        /// </summary>
        private static bool FastBindAllDevices()
        {
            OurSocket.throttle = (uint?)Properties.Settings.Default.discoveryInterval;
            if (unboundBACnetNodeQueue.Count > 0)
            {
                try
                {
                    BACnetMonitor dev = unboundBACnetNodeQueue.Dequeue();
                    var dev2 = FastBindImportedBACnetNode(dev);
                    if (dev2 != null)
                    {
                        SubmitNewDeviceQueue(dev2);
                        SubmitDevicePollQueue(dev2);
                    }
                    else Reports.MessagePanic(string.Format("m2538 - Could not bind [{0}]", dev));
                }
                catch (Exception e) { Reports.MessagePanic("m2378", e); }
            }
            return unboundBACnetNodeQueue.Count != 0;
        }

        /// <summary>
        /// Copies the source hopcount into the target when the target has none. Equal values change
        /// nothing, and differing values are logged as an error with the target left as it was. A
        /// null source hopcount leaves the target alone.
        /// </summary>
        private void UpdateHopcount(BACnetRouteDirect target, BACnetRouteDirect source)
        {
            if (source.hopcount != null)
            {
                if (target.hopcount != null)
                {
                    if (target.hopcount.Value == source.hopcount.Value) return;
                    LogError(string.Format("Hopcounts different between [{0}] and [{1}]", target, source));
                }
                else
                {
                    Log(string.Format("Updating hopcount [{0}] to [{1}]", target, source));
                    target.hopcount = source.hopcount;
                }
            }
        }

        /// <summary>
        /// Takes one latency sample. A BACnetDevice is asked for Model_Name and a router for its
        /// routing table, each with the validated measurement timeout. A success updates the
        /// monitor's and the site's measurements, and a timeout or failure updates their failure
        /// counts. The result starts as a timeout, so a node that is neither kind returns a timeout
        /// without touching any statistics.
        /// </summary>
        public static RespType PollDevice(BACnetMonitor dev)
        {
            RespType BpollRes = new RespTypeTimeout();
            // Read once, so validation, and any reset of the setting, happen before the request.
            var localMeasurementTimeoutValue = measurementTimeoutValue;
            if (dev.BACnetNodeBeingMonitored is BACnetDevice)
            {
                try
                {
                    System.Diagnostics.Stopwatch sw = new Stopwatch();
                    BpollRes = dev.ReadProperty(
                        PROPERTY_ID.PROP_MODEL_NAME, -1, true, true,
                        localMeasurementTimeoutValue, 0, sw);
                    // ReadProperty should have stopped the stopwatch when the reply arrived; if it
                    // is still running, the timing cannot be used, and the exception sends this
                    // poll to the failure path below.
                    if (sw.IsRunning) throw new ProtocolException();
                    Reports.MessageTodo("m2420 - Turns out we never see a hopcount, we are not a router, and routers strip the DADR. Contrive a way to fake us being a router to get a chance to look?", ReleaseTarget.TarAlpha);
                    if (BpollRes is RespTypeComplexAck)
                    {
                        dev.UpdateMeasurements(sw);
                        // Three sequential timeouts is where PollThatDevice parks a monitor
                        // offline; a successful reply clears that count.
                        if (dev.critStats.seqTimeouts >= 3)
                        {
                            dev.critStats.seqTimeouts = 0; //since the arduino device is no longer watchdog crashing.
                        }

                        // Converts ticks to milliseconds: 25000 ticks at a frequency of 10,000,000
                        // per second gives 2.5 ms.
                        siteStats.UpdateMeasurements(sw.ElapsedTicks * 1000.0 / Stopwatch.Frequency);
                    }
                    else if (BpollRes is RespTypeTimeout)
                    {//Timeouts are valid for our statistics, and are presentable in report, so shouldn't show this informational message.
                        dev.UpdateFailureMeasurements();
                        siteStats.UpdateFailureMeasurements();
                    }
                    else
                    {
                        // An unknown-object error is logged as a candidate for rebinding; nothing
                        // is queued for rebinding here.
                        if (BpollRes.CheckErrorPDU(ERROR_CLASS.ERROR_CLASS_OBJECT,
                            ERROR_CODE.ERROR_CODE_UNKNOWN_OBJECT))
                        {
                            LogUnusual("Submitting [{0}], [{1}] for rebinding", dev.bacnetDeviceObject.propObjectID, dev.bacnetRoute);
                            Reports.MessageTodo(string.Format("m2552 - Submitting [{0}], [{1}] for rebinding", dev.bacnetDeviceObject.propObjectID, dev.bacnetRoute));
                        }
                        else Reports.MessageTodo(string.Format("m2421 - Unexpected failure mode [{0}] for [{1}] (Model Name) at {2}", BpollRes, dev, DateTime.Now.ToString("yy-MM-dd HH:mm:ss.ffff")));
                    }
                }
                catch (Exception xe)
                {
                    // An exception counts as a failed sample for this monitor only, and site
                    // statistics are not updated; only non-timeout exceptions are reported.
                    dev.UpdateFailureMeasurements();
                    if (!(xe is TimeoutException)) Reports.MessagePanic(string.Format("m2382 - 2 [{0}]", xe));
                }
            }
            else if (dev.BACnetNodeBeingMonitored.isRouter)
            {
                Stopwatch sw = new Stopwatch();
                // Router polling has no exception handling here, so exceptions from the
                // routing-table read reach the caller.
                BpollRes = ((BACnetNode)(dev.BACnetNodeBeingMonitored as BACnetRouter)).ReadRoutingTable(false, true, 0, localMeasurementTimeoutValue, sw);
                Reports.MessageTodo("m2422 - Turns out we never see a hopcount, we are not a router, and routers strip the DADR. Contrive a way to fake us being a router to get a chance to look?", ReleaseTarget.TarAlpha);
                if (BpollRes is RespTypeNetworkMessageInitRoutingTableAck)
                {
                    dev.UpdateMeasurements(sw);
                    if (dev.critStats.seqTimeouts >= 3)
                    {
                        dev.critStats.seqTimeouts = 0; //since the arduino device is no longer watchdog crashing.
                    }

                    siteStats.UpdateMeasurements(sw.ElapsedTicks * 1000.0 / Stopwatch.Frequency);
                }
                else
                {
                    // For routers, any reply other than the acknowledgement, including an error,
                    // counts as a failure.
                    dev.UpdateFailureMeasurements();
                    siteStats.UpdateFailureMeasurements();
                }

            }
            return BpollRes;
        }

        /// <summary>
        /// Clears under a lock on the list itself, the same object other code here locks for
        /// monitoredDeviceList.
        /// </summary>
        public static void Clearme(List<BACnetMonitor> list)
        {
            lock (list)
            {
                list.Clear();
            }
        }
        /// <summary>
        /// Clears under a lock on the queue itself, matching the Submit methods that lock the same
        /// queue objects.
        /// </summary>
        public static void ClearMyQueue(myQueue<BACnetMonitor> list)
        {
            lock (list)
            {
                list.Clear();
            }
        }

        public static void ExamineBBMDs()
        {
        }

        /// <summary>
        /// Writes only the plain device text report into a new UTC-timestamped folder under
        /// reportDirectory; the names are concatenated, so reportDirectory must end with a path
        /// separator.
        /// </summary>
        public static void DoServiceReports(string reportDirectory)
        {
            try
            {
                string folderToMakeInside = reportDirectory + DateTime.UtcNow.ToString("yyyy-MM-dd HH.mm.ss") + "\\";
                Reports.LogDiagnosticMessageToFile("Reporting to folder [{0}]", folderToMakeInside);
                Directory.CreateDirectory(folderToMakeInside);
                List<BACnetMonitor> clonedList; // For reporting so there are not concurrency issues
                lock (monitoredDeviceList)
                {
                    // The copy is sorted, not the live list, so reporting leaves the shared list's
                    // order alone.
                    clonedList = new List<BACnetMonitor>(monitoredDeviceList);
                    clonedList.Sort();
                }

                Analysis.ReportDevicesTxt(clonedList, folderToMakeInside + "BSA Device Report.txt",
                    siteStats, false, false, false, false, false, false, false);

            }
            catch (Exception e) { Reports.MessagePanic("mxxxx", e); }
        }

        /// <summary>
        /// Writes the full report set into a new folder named by UTC time plus an optional phase
        /// suffix, advancing progressBar1 once per report, then opens the reports directory. All
        /// reports read a sorted copy of the monitored list taken under its lock. A failure while
        /// sorting ends reporting. A failure while writing stops the remaining reports, but the
        /// directory is still opened.
        /// </summary>
        public static void DoAllReports(ProgressBar progressBar1, string filenameComment)
        {
            try
            {
                string folderToMake = BaseLibrary.FileHandling.EstablishApplicationSubpath(reportDirectoryName + DateTime.UtcNow.ToString("yyyy-MM-dd HH.mm.ss") + MakePhaseDirectoryExtension(filenameComment) + "\\");
                List<BACnetMonitor> clonedList;
                try
                {
                    lock (monitoredDeviceList)
                    {
                        clonedList = new List<BACnetMonitor>(monitoredDeviceList);
                        clonedList.Sort();
                        Reports.MessageTodo("mxxxx - If message 1737 not seen by now, we can remove this diagnostic.",
                            new DateTime(2021,06,26));
                        // Diagnostic only: compares the live list with the sorted copy and raises
                        // m1737 at the first position where they differ, which means the live list
                        // was not in sorted order.
                        for (int ii = 0; ii < monitoredDeviceList.Count; ii++)
                        {
                            if (!clonedList[ii].Equals(monitoredDeviceList[ii]))
                            {
                                Reports.MessageTodo("m1737 - This little sidestep was because our reports had sorting mistakes.",
                                    new DateTime(2021, 1, 26));
                                break;//for the log, and cease comparing
                            }
                        }
                    }
                }
                catch (Exception e) { Reports.MessagePanic("m2425 - Failed to sort", e); return; }

                try
                {
                    progressBar1.Value = progressBar1.Minimum;
                    // Maximum must equal the number of increments: 26 fixed reports plus one per
                    // GBT value, so 40 fits exactly only when GBT has 14 values. ProgressBar
                    // throws when Value goes above Maximum, and the catch below would then skip
                    // the remaining reports, so adding a report means raising this number.
                    progressBar1.Maximum = 40;     //Update n below as well
                    Analysis.ReportTopology(clonedList, folderToMake + "BSA Topology Report.txt", ourBACnetManager); progressBar1.Value += 1;
                    Analysis.ReportSubnets(clonedList, subnetControl, folderToMake + "\\Subnets.txt"); progressBar1.Value += 1;
                    Analysis.ReportDevicesCSV(clonedList, folderToMake + "BSA Device Report.csv", false); progressBar1.Value += 1;
                    Analysis.ReportDevicesCSV(clonedList, folderToMake + "BSA Device Report - with statistics.csv", true); progressBar1.Value += 1;
                    Analysis.ReportDevicesTxt(clonedList, folderToMake + "BSA Device Report" + MakePhaseDirectoryExtension(filenameComment) + ".txt", siteStats, false, false, false, false, false, false, true); progressBar1.Value += 1;
                    Analysis.ReportDevicesTxt(clonedList, folderToMake + "BSA Device Report - with statistics.txt", siteStats, true, false, false, false, false, true, false); progressBar1.Value += 1;
                    Analysis.ReportDevicesTxt(clonedList, folderToMake + "BSA Device Report - with pertinent statistics.txt", siteStats, false, true, false, false, false, true, false); progressBar1.Value += 1;
                    Analysis.ReportDevicesTxt(clonedList, folderToMake + "BSA Device Report - offline devices.txt", siteStats, false, false, true, false, false, true, false); progressBar1.Value += 1;
                    Analysis.ReportDevicesTxt(clonedList, folderToMake + "BSA Device Report - unreliable devices.txt", siteStats, false, false, false, true, false, true, false); progressBar1.Value += 1;
                    Analysis.ReportDevicesTxt(clonedList, folderToMake + "BSA Device Report - slow devices.txt", siteStats, false, false, false, false, true, true, false); progressBar1.Value += 1;
                    Analysis.ReportDiscoveriesNotImports(clonedList, folderToMake + "BSA Discoveries Not Imports.txt"); progressBar1.Value += 1;
                    Analysis.ReportBBMDsTxt(clonedList, subnetControl, folderToMake + "BSA BBMD Report.txt"); progressBar1.Value += 1;
                    Analysis.ReportFDTsTxt(clonedList, subnetControl, folderToMake + "BSA FDT Report.txt"); progressBar1.Value += 1;
                    Analysis.ReportRoutersTxt(clonedList, folderToMake + "BSA Router Report.txt", false, false, false, false, false); progressBar1.Value += 1;
                    Analysis.ReportRoutersTxt(clonedList, folderToMake + "BSA Router Report - active, unreliable.txt", true, false, true, true, false); progressBar1.Value += 1;
                    Analysis.ReportRoutersTxt(clonedList, folderToMake + "BSA Router Report - active, slow.txt", true, true, false, true, false); progressBar1.Value += 1;
                    Analysis.ReportRoutersTxt(clonedList, folderToMake + "BSA Router Report - active.txt", true, false, false, true, false); progressBar1.Value += 1;
                    Analysis.ReportRoutersTxt(clonedList, folderToMake + "BSA Router Report - busy.txt", false, false, false, true, true); progressBar1.Value += 1;
                    Analysis.ReportRoutersTxt(clonedList, folderToMake + "BSA Router Report - all, with stats.txt", false, false, false, true, false); progressBar1.Value += 1;

                    // The manager's network collection is locked while the three network reports
                    // read it.
                    lock (ourBACnetManager.accessibleNetworks)
                    {
                        Analysis.ReportBACnetNetworksTxt(clonedList, ourBACnetManager.accessibleNetworks,
                            folderToMake + "BSA BACnet Networks Report.txt", false, false); progressBar1.Value += 1;
                        Analysis.ReportBACnetNetworksTxt(clonedList, ourBACnetManager.accessibleNetworks,
                            folderToMake + "BSA BACnet Networks Report - unreliable networks.txt", false, true); progressBar1.Value += 1;
                        Analysis.ReportBACnetNetworksTxt(clonedList, ourBACnetManager.accessibleNetworks,
                            folderToMake + "BSA BACnet Networks Report - slow networks.txt", true, false); progressBar1.Value += 1;
                    }
                    Analysis.ReportDuplicateDevicesTxt(clonedList, folderToMake + "BSA BACnet Duplicate Device Identifiers.txt"); progressBar1.Value += 1;
                    Analysis.ReportDuplicateDeviceNames(clonedList, folderToMake + "BSA BACnet Duplicate Device Names.txt"); progressBar1.Value += 1;
                    Analysis.ReportProblems(clonedList, ourBACnetManager, folderToMake + "BSA Problem Report.txt"); progressBar1.Value += 1;
                    // One broadcast report per GBT value, each adding one step to the progress
                    // bar.
                    foreach (GBT broadcastType in Enum.GetValues(typeof(GBT)))
                    {
                        Analysis.ReportBroadcasts(clonedList, broadcastType, folderToMake);
                        progressBar1.Value += 1;
                    }
                    Analysis.ReportVendorModelVersion(clonedList, folderToMake); progressBar1.Value += 1;
                    // A gap here means Maximum is too high; m2426 reports the count actually
                    // reached.
                    if (progressBar1.Maximum != progressBar1.Value)
                    {
                        Reports.MessageTodo(string.Format("m2426 - update progress bar to {0}", progressBar1.Value));
                    }
                }
                catch (Exception e)
                {
                    Reports.MessagePanic("m2665 - Report failed", e);
                }
                // Opens the reports directory through the shell; this still runs when the report
                // writing above failed part-way.
                Process.Start(reportDirectoryName);
            }
            catch (Exception e)
            {
                Reports.MessagePanic("m2427 - Report failed", e);
            }
        }

        /// <summary>
        /// Builds the phase suffix for folder and file names: "No Comment" gives an empty string,
        /// and "Before" gives " - Phase - Before". A null comment throws, which DoAllReports
        /// reports as a failed report.
        /// </summary>
        private static string MakePhaseDirectoryExtension(string filenameComment)
        {
            string phaseExtension = "";
            if (!filenameComment.Equals("No Comment"))
            {
                phaseExtension += " - Phase - " + filenameComment;
            }
            return phaseExtension;
        }

        private static bool messageLogged;

        /// <summary>
        /// Adds a monitor to the live list and re-sorts it with CompareTo under the list lock,
        /// keeping it ordered for reporting, then queues the monitor for learning. Returns the same
        /// monitor.
        /// </summary>
        public static BACnetMonitor AddMonitor(BACnetMonitor mon)
        {
            lock (monitoredDeviceList)
            {
                monitoredDeviceList.Add(mon);
                monitoredDeviceList.Sort((x, y) => x.CompareTo(y));
            }
            SubmitNewDeviceQueue(mon);
            return mon;
        }


        /// <summary>
        /// Counts Who-Has requests per distinct request text and source address. A repeat from the
        /// same address increments the existing record, while the same request from another address
        /// gets its own record with count 1.
        /// </summary>
        public static void RecordWhoHas(APDUUnconfirmedServiceRequestWhoHas whoHas)
        {
            lock (whoHasRequests)
            {
                WhoHasRecord whr = whoHasRequests.Find(p => p.description.Equals(((APDUUnconfirmedService)whoHas).ToString())
                    && p.sourceNode.Equals(((MessageType)whoHas).parentBACnetInPacket.route.bacnetAddress));
                if (whr != null)
                {
                    whr.count++;
                }
                else
                {
                    whr = new WhoHasRecord();
                    whr.description = ((APDUUnconfirmedService)whoHas).ToString();
                    whr.count = 1;
                    whr.sourceNode = ((MessageType)whoHas).parentBACnetInPacket.route.bacnetAddress;
                    whoHasRequests.Add(whr);
                }
            }
        }



        /// <summary>
        /// Returns the first monitor on the new-device queue with the same BACnet address as
        /// oldmon, or null; the match is by address only, not by monitor equality.
        /// </summary>
        public static BACnetMonitor FindMonitorOnNewDeviceQueue(BACnetMonitor oldmon)
        {
            lock (newDeviceQueue)
            {

                foreach (var dev in newDeviceQueue)
                {
                    if (dev.bacnetRoute.bacnetAddress.Equals(oldmon.bacnetRoute.bacnetAddress))
                    {
                        return dev;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Queues a discovered monitor unless one with the same address is already waiting, in
        /// which case the duplicate is only logged.
        /// </summary>
        public static void SubmitMonitorToNewDeviceQueue(BACnetMonitor mon)
        {
            var dup = FindMonitorOnNewDeviceQueue(mon);
            if (dup != null)
            {
                Log("[{0}] already on newDeviceQueue [{1}]", mon, dup);
            }
            else
            {
                lock (newDeviceQueue)
                {
                    newDeviceQueue.Enqueue(mon);
                }
            }
        }
        /// <summary>
        /// Adds a monitor to the unbound queue unless an equal one is already there.
        /// </summary>
        internal static void SubmitUnboundBACnetNodeQueue(BACnetMonitor mon)
        {
            lock (unboundBACnetNodeQueue)
            {
                foreach (var dev in unboundBACnetNodeQueue)
                {
                    if (dev.Equals(mon))
                    {
                        return;//The timer may bring in a duplicate on the loop
                    }
                }
                unboundBACnetNodeQueue.Enqueue(mon);
            }
        }

        /// <summary>
        /// Duplicates are judged by Equals here, unlike SubmitMonitorToNewDeviceQueue, which
        /// compares addresses.
        /// </summary>
        public static void SubmitNewDeviceQueue(BACnetMonitor mon)
        {
            lock (newDeviceQueue)
            {
                foreach (var dev in newDeviceQueue)
                {
                    if (dev.Equals(mon))
                    {
                        return;//The timer may bring in a duplicate on the loop
                    }
                }
                newDeviceQueue.Enqueue(mon);
            }
        }
        /// <summary>
        /// Adds a monitor to the poll queue unless a queued monitor has the same address on its
        /// uncertain route. DoMeasurement reaches this while already holding the poll-queue lock;
        /// monitor locks are reentrant, so the nested lock does not block.
        /// </summary>
        internal static void SubmitDevicePollQueue(BACnetMonitor mon)
        {
            lock (devicePollQueue)
            {
                foreach (var dev in devicePollQueue)
                {
                    if (mon.BACnetNodeBeingMonitored.bacnetRouteUncertain.bacnetAddress.Equals(dev.BACnetNodeBeingMonitored.bacnetRouteUncertain.bacnetAddress)) return;
                }
                devicePollQueue.Enqueue(mon);
            }
        }

    }
}
