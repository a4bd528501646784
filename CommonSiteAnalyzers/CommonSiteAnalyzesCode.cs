/*
 * Connects a WinForms site-analysis front end to shared BACnet state held in SiteAnalyzers.
 * Startup applies settings, installs a packet handler and starts listeners. The CSV importers turn
 * device and subnet rows into monitors and subnets, using the subnet list to check device IP
 * addresses. RetrieveListViewItem builds virtual list rows from the shared monitor list, locking
 * it against the importers and the background MS/TP probe thread, which reads the same list and
 * the manager's accessible-network cache. ClearLists empties that list, the subnets and the device
 * queues together.
 */
using BACnetLibrary;
using BaseLibrary;
using DeviceKnowledgebase;
using GUILibrary;
using LINQtoCSV;
using Reporters;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace CommonSiteAnalyzers
{
    /// <summary>
    /// Static helpers that start the analyzer, pick input files, fill the device list view and run
    /// the MS/TP probe.
    /// </summary>
    public class CommonSiteAnalyzerUtilities
    {
        /// <summary>
        /// Set to the UTC time at which Startup began.
        /// </summary>
        public static DateTime startTime2;
        /// <summary>
        /// Copies the configured poll interval into the socket throttle. The int value is cast to
        /// uint, so the setting must be non-negative.
        /// </summary>
        public static void ApplySettings()
        {
            OurSocket.throttle = (uint)SiteAnalyzers.pollInterval;
        }

        /// <summary>
        /// Startup order matters: the start time is recorded first, and settings are applied before
        /// listening starts. The application-layer handler is assigned before StartListeners, so
        /// the first received packets already go to it.
        /// </summary>
        public static void Startup(string connectionFilename)
        {
            startTime2 = DateTime.UtcNow;

            ApplySettings();
            VendorDeviceControl.AutoPopulateBTLstatus();

            SiteAnalyzers.ourBACnetManager.AppLayerHandler = NoOp;
            SiteAnalyzers.ourBACnetManager.StartListeners(connectionFilename);

        }


        /// <summary>
        /// Accepts each packet and returns true without inspecting it.
        /// </summary>
        private static bool NoOp(BACnetInPacket pkt)
        {

            return true;
        }


        /// <summary>
        /// When a file is chosen, its path goes into both the combo box text and
        /// SiteAnalyzers.deviceFilename. A null result from the chooser leaves both unchanged.
        /// </summary>
        public static void DetermineDeviceFilenames(ComboBox comboboxFilenames)
        {

            string filename = FileOperations.ChooseFileDropdownHistory(comboboxFilenames, "Device File Details", "*.csv");
            if (filename != null)
            {
                comboboxFilenames.Text = filename;
                SiteAnalyzers.deviceFilename = filename;
            }
        }

        /// <summary>
        /// Works like DetermineDeviceFilenames but stores the chosen path in
        /// SiteAnalyzers.subnetsFilename.
        /// </summary>
        public static void DetermineSubnets(ComboBox comboboxFilenames)
        {

            string filename = FileOperations.ChooseFileDropdownHistory(comboboxFilenames, "Subnet File Details", "*.csv");
            if (filename != null)
            {
                comboboxFilenames.Text = filename;
                SiteAnalyzers.subnetsFilename = filename;
            }
        }


        /// <summary>
        /// Builds a placeholder row with "*" in every column, so the virtual list always gets an
        /// item whose sub-item count matches the columns. With five columns, the result is "*" plus
        /// four "*" sub-items.
        /// </summary>
        private static ListViewItem DummyListViewItem(ListView listView)
        {
            ListViewItem retme = new ListViewItem("*");
            while (retme.SubItems.Count < listView.Columns.Count)
            {
                retme.SubItems.Add("*");
            }
            return retme;
        }


        /// <summary>
        /// Virtual-mode handler that builds the row for e.ItemIndex from
        /// SiteAnalyzers.monitoredDeviceList. The columns are, in order: route, device object ID,
        /// model name, object name, router flag, reachable network numbers, broadcast distribution
        /// table, foreign device table, then "****" padding. Any exception is reported, and the row
        /// becomes a placeholder, so e.Item is always set.
        /// </summary>
        public static void RetrieveListViewItem(ListView sender, RetrieveVirtualItemEventArgs e)
        {
            lock (SiteAnalyzers.monitoredDeviceList)
            {
                // An empty list still has to supply an item, so a placeholder row is returned.
                if (SiteAnalyzers.monitoredDeviceList.Count == 0)
                {
                    ListViewItem dummyEntry = DummyListViewItem(sender);
                    e.Item = dummyEntry;
                    return;
                }
            }

            try
            {
                // The lock is released between the first check and this one, so the list can
                // shrink in between. The index is therefore checked again, and an out-of-range
                // index gets a placeholder.
                lock (SiteAnalyzers.monitoredDeviceList)
                {
                    if (e.ItemIndex >= SiteAnalyzers.monitoredDeviceList.Count)
                    {
                        e.Item = DummyListViewItem(sender);
                        return;
                    }

                    BACnetMonitor mon = SiteAnalyzers.monitoredDeviceList[e.ItemIndex];

                    ListViewItem lvItem;
                    if (mon.bacnetRoute != null)
                    {
                        lvItem = new ListViewItem("" + mon.bacnetRoute);
                    }
                    else
                    {
                        lvItem = new ListViewItem("TBD");
                    }


                    // The null-conditional chain handles a missing device object or object ID with
                    // a "-" cell.
                    if (mon?.bacnetDeviceObject?.propObjectID != null)
                    {
                        lvItem.SubItems.Add("" + mon.bacnetDeviceObject.propObjectID);
                    }
                    else
                    {
                        lvItem.SubItems.Add("-");
                    }

                    if (mon.bacnetDeviceObject != null && mon.bacnetDeviceObject.FindProperty(PROPERTY_ID.PROP_MODEL_NAME) != null)
                    {
                        // Reading the model name's application data can throw. The failure is
                        // reported, and a fixed text fills the cell so the column order stays
                        // intact.
                        try
                        {
                            lvItem.SubItems.Add("" + mon.bacnetDeviceObject.FindProperty(PROPERTY_ID.PROP_MODEL_NAME).GetBACnetApplicationData());
                        }
                        catch (Exception ex)
                        {
                            Reports.MessagePanic("m2693", ex);
                            lvItem.SubItems.Add("m2694");
                        }
                    }
                    else
                    {
                        lvItem.SubItems.Add("-");
                    }

                    if (mon.bacnetDeviceObject != null && mon.bacnetDeviceObject.propObjectName != null)
                    {
                        lvItem.SubItems.Add("" + mon.bacnetDeviceObject.propObjectName);
                    }
                    else
                    {
                        lvItem.SubItems.Add("-");
                    }

                    // The monitor is locked while its error list and node tables are enumerated.
                    lock (mon)
                    {
                        string sbErrors = "--";
                        // A monitor with any recorded errors gets an orange row background.
                        if (mon.data.errors.Count > 0)
                        {
                            foreach (string err in mon.data.errors)
                            {
                                if (!String.IsNullOrEmpty(sbErrors)) sbErrors += " / ";
                                sbErrors += err;
                            }
                            lvItem.BackColor = Color.Orange;
                        }

                        // Routers get two cells: "Router", then the network numbers reachable
                        // through the router's MAC. Non-routers get "-" in both cells so later
                        // columns keep their positions.
                        if (mon.BACnetNodeBeingMonitored.isRouter)
                        {
                            BACnetLibrary.RoutingFeatures rf = mon.BACnetNodeBeingMonitored.routingFeatures;
                            sbErrors = "Router";
                            Reports.MessageTodo("m2695", ReleaseTarget.thisVersion);
                            Reports.MessageTodo("m2696", ReleaseTarget.thisVersion);

                            lvItem.SubItems.Add(sbErrors);

                            List<ushort> rlist = SiteAnalyzers.ourBACnetManager.AccessibleNetworkList(mon.bacnetRoute.bacnetAddress.mac);
                            string rl = "NN: ";
                            foreach (ushort net in rlist)
                            {
                                rl += net + ", ";
                            }
                            // The trailing comma and space are trimmed. Networks 5 and 7 give "NN:
                            // 5, 7"; an empty list leaves "NN: ", which trims to "NN:".
                            rl = rl.Trim(new Char[] { ',', ' ' });
                            lvItem.SubItems.Add(rl);

                        }
                        else
                        {
                            lvItem.SubItems.Add("-");
                            lvItem.SubItems.Add("-");
                        }

                        // Each table entry is joined with ", " and the trailing separator is
                        // trimmed. A null table shows "-", and an empty table shows an empty cell.
                        if (mon.BACnetNodeBeingMonitored.broadcastDistributionTable != null)
                        {
                            string bdt = "";
                            foreach (BACnetLibrary.BDTentry myBDT in mon.BACnetNodeBeingMonitored.broadcastDistributionTable)
                            {
                                bdt += myBDT + ", ";
                            }
                            lvItem.SubItems.Add(bdt.Trim(new Char[] { ' ', ',' }));
                        }
                        else
                        {
                            lvItem.SubItems.Add("-");
                        }

                        if (mon.BACnetNodeBeingMonitored.foreignDeviceTable != null)
                        {
                            string fDt = "";
                            foreach (BACnetLibrary.FDTentry myfdt in mon.BACnetNodeBeingMonitored.foreignDeviceTable)
                            {
                                fDt += myfdt + ", ";
                            }
                            lvItem.SubItems.Add(fDt.Trim(new Char[] { ' ', ',' }));
                        }
                        else
                        {
                            lvItem.SubItems.Add("-");
                        }

                        // Pads with "****" so every row has as many sub-items as the view has
                        // columns.
                        while (lvItem.SubItems.Count < sender.Columns.Count)
                        {
                            lvItem.SubItems.Add("****");
                        }
                    }
                    e.Item = lvItem;
                }
            }
            catch (Exception ex)
            {
                Reports.MessagePanic("m2697", ex);
                e.Item = DummyListViewItem(sender);
            }
        }

        /// <summary>
        /// Clears the shared monitor list, the subnet list and all four device queues. The list
        /// view is reset only when devicelist and the view both have entries. Clearing runs inside
        /// BeginUpdate/SuspendLayout with virtual mode off. Virtual mode is then restored, and
        /// Invalidate redraws the view so rows are fetched again through RetrieveListViewItem.
        /// </summary>
        public static void ClearLists(ListView listViewDevices, List<BACnetMonitor> devicelist)
        {
            try
            {
                lock (SiteAnalyzers.monitoredDeviceList)
                {
                    if (devicelist.Count > 0)
                    {
                        if (listViewDevices.Items.Count > 0)
                        {
                            listViewDevices.EnsureVisible(0);
                            listViewDevices.BeginUpdate();
                            listViewDevices.SuspendLayout();
                            listViewDevices.VirtualMode = false;
                            SiteAnalyzers.Clearme(SiteAnalyzers.monitoredDeviceList);
                            listViewDevices.ResumeLayout();
                            listViewDevices.EndUpdate();
                            listViewDevices.VirtualMode = true;
                            listViewDevices.Invalidate();
                        }
                    }
                }

                // Subnets and queues are cleared even when the monitor list was empty.
                SiteAnalyzers.subnetControl.subnets.Clear();

                SiteAnalyzers.ClearMyQueue(SiteAnalyzers.newDeviceQueue);               // device queues
                SiteAnalyzers.ClearMyQueue(SiteAnalyzers.unboundBACnetNodeQueue);
                SiteAnalyzers.ClearMyQueue(SiteAnalyzers.devicePollQueue);
                SiteAnalyzers.ClearMyQueue(SiteAnalyzers.deviceOfflineQueue);
            }
            catch (Exception ex)
            {
                Reports.MessagePanic("mxxxx", ex);
            }
        }


        /// <param name="bmList">
        /// These are the accessible BACnet Monitors on a given network.
        /// One of them is a router. There can be MS/TP devices included in the list.
        /// </param>

        private static void SearchForOrphans(List<BACnetMonitor> bmList)
        {
            try
            {
                // The first monitor's route must be a direct route, because it is used as the base
                // for every probe route. Otherwise the search for this network stops.
                BACnetRouteDirect route = bmList[0].bacnetRoute as BACnetRouteDirect;
                if (route == null)
                {
                    Reports.MessagePanic("mxxxx - " + route);
                    return;
                }

                // Finds the highest MS/TP MAC among the known devices; probing starts at the next
                // MAC. For MACs 3, 10 and 12, it probes 13 through 127.
                byte highestmac = 0;
                foreach (BACnetMonitor bm in bmList)
                {
                    if (((BACnetMACAddressMSTP)bm.bacnetRoute.bacnetAddress.mac).value > highestmac) highestmac = ((BACnetMACAddressMSTP)bm.bacnetRoute.bacnetAddress.mac).value;
                }
                Console.WriteLine("Searching Network Number [{0}] for orphan devices, starting after [{1}]", route.bacnetAddress.networkNumber, highestmac);

                // 127 is the highest MS/TP master MAC, so the loop stops after probing it. A list
                // that already holds MAC 127 or higher probes nothing.
                while (highestmac < 127)
                {
                    highestmac++;
                    BACnetRouteDirect probeRoute = new BACnetRouteDirect(route, route.bacnetAddress.networkNumber, new BACnetMACAddressMSTP(highestmac));
                    BACnetDevice bacnetDeviceObject = new BACnetDevice(probeRoute);
                    // Reads Object_Identifier from the wildcard device instance at the probe
                    // address, so any device there can answer without its instance being known.
                    // Any result other than a timeout is logged as an orphan at that MAC.
                    RespType res = bacnetDeviceObject.PollPropertyResp(new BACnetDatatypeObjectIdentifier(BACnetEnums.OBJECT_TYPE.DEVICE, BACnetDevice.BACNET_MAX_INSTANCE, false), PROPERTY_ID.PROP_OBJECT_IDENTIFIER, null, false, true);
                    if (!(res is RespTypeTimeout))
                    {
                        SiteAnalyzers.Log("We have an orphan " + probeRoute, Array.Empty<Object>());
                        Reports.MessageTodo("mxxx - we have an orphan " + probeRoute, new DateTime(2021, 7, 20));
                    }
                }
            }
            catch (Exception ex)
            {
                Reports.MessagePanic("mxxxx", ex);
            }
        }

        /// <summary>
        /// Runs on the background thread. The accessible-network cache stays locked for the whole
        /// search, including every probe. The monitor list is locked only while the per-network
        /// list is gathered.
        /// </summary>
        private static void DoMSTPsearch(BACnetManager bacnetManager, delegateOnCompletion onCompletion)
        {
            try
            {
                lock (bacnetManager.accessibleNetworks)
                {
                    foreach (RouterCacheEntry e in bacnetManager.accessibleNetworks)
                    {
                        List<BACnetMonitor> devList = new List<BACnetMonitor>();
                        lock (SiteAnalyzers.monitoredDeviceList)
                        {
                            foreach (BACnetMonitor bm in SiteAnalyzers.monitoredDeviceList)
                            {
                                // Collects monitors on this network with one-byte MACs. The first
                                // monitor on the network with a different MAC length stops the
                                // scan of the remaining monitors.
                                if (bm.bacnetRoute.bacnetAddress.networkNumber == e.networkNumber)
                                {
                                    if (bm.bacnetRoute.bacnetAddress.mac.length != 1)
                                    {
                                        break;
                                    }
                                    devList.Add(bm);
                                }
                            }
                        }
                        if (devList.Count > 0)
                        {
                            SearchForOrphans(devList);
                        }
                    }
                }

                // Reached only if no exception escapes the loop. An exception is reported, and
                // onCompletion is not called.
                onCompletion();
            }
            catch (Exception ex)
            {
                Reports.MessagePanic("mxxxx", ex);
            }
        }



        /// <summary>
        /// Find MS/TP networks that exist
        /// Find devices that can respond
        /// </summary>
        public static void StartMSTPsearch(BACnetManager bacnetManager, delegateOnCompletion onCompletion)
        {
            // Runs the search on a named background thread, so the caller returns at once and the
            // thread does not keep the process alive on exit.
            Thread thr = new Thread(() => DoMSTPsearch(bacnetManager, onCompletion));
            thr.Name = "MS/TP Search";
            thr.IsBackground = true;
            thr.Start();
        }
    }

    /// <summary>
    /// Filename validation and a persisted site-name setting.
    /// </summary>
    public class staticsForCommonSiteAnalyzers
    {
        // https://stackoverflow.com/questions/422090/in-c-sharp-check-that-filename-is-possibly-valid-not-that-it-exists
        // validate filename
        public static bool IsValidFileName(string expression, bool platformIndependent)
        {
            // The default pattern checks a single name. It rejects reserved device names, with or
            // without an extension, names starting with a dot, control characters, and the listed
            // separator and wildcard characters.
            string pattern = @"^(?!^(PRN|AUX|CLOCK\$|NUL|CON|COM\d|LPT\d|\..*)(\..+)?$)[^\x00-\x1f\\?*:\"";|/]+$";
            if (platformIndependent)
            {
                // The platform-independent pattern accepts an optional drive or leading-backslash
                // prefix and backslash-separated segments, including "." and "..". Segments and
                // the final name may not start or end with a dot or space.
                pattern = @"^(([a-zA-Z]:|\\)\\)?(((\.)|(\.\.)|([^\\/:\*\?""\|<>\. ](([^\\/:\*\?""\|<>\. ])|([^\\/:\*\?""\|<>]*[^\\/:\*\?""\|<>\. ]))?))\\)*[^\\/:\*\?""\|<>\. ](([^\\/:\*\?""\|<>\. ])|([^\\/:\*\?""\|<>]*[^\\/:\*\?""\|<>\. ]))?$";
            }
            return Regex.IsMatch(expression, pattern, RegexOptions.CultureInvariant);
        }


        /// <summary>
        /// The setter saves the settings immediately, so each assignment persists.
        /// </summary>
        public static string siteName
        {
            get
            {
                return Properties.Settings.Default.siteName;
            }
            set
            {
                Properties.Settings.Default.siteName = value;
                Properties.Settings.Default.Save();
            }
        }
    }

    /// <summary>
    /// CSV import of device and subnet files into the shared monitor and subnet state, with helpers
    /// to merge duplicate device rows.
    /// </summary>
    public class Config
    {
        /// <summary>
        /// Header names matched against the subnet CSV's first line. Because unknown columns are
        /// ignored, a column with any other header is skipped.
        /// </summary>
        internal class ColHeaderSubnet
        {
            internal const string networkAddress = "NetworkAddress";
            internal const string mask = "Mask";
            internal const string comment = "Comment";
            internal const string active = "Active";
        }

        /// <summary>
        /// One row of the subnet CSV. Every field may be null and is kept as text; parsing happens
        /// in ImportSubnetFile.
        /// </summary>
        public class SubnetDescriptor : IEquatable<SubnetDescriptor>
        {
            [CsvColumn(FieldIndex = 1, Name = ColHeaderSubnet.networkAddress, CanBeNull = true)]
            public string networkAddress { get; set; }
            [CsvColumn(FieldIndex = 2, Name = ColHeaderSubnet.mask, CanBeNull = true)]
            public string mask { get; set; }
            [CsvColumn(FieldIndex = 3, Name = ColHeaderSubnet.comment, CanBeNull = true)]
            public string comment { get; set; }
            [CsvColumn(FieldIndex = 4, Name = ColHeaderSubnet.active, CanBeNull = true)]
            public string active { get; set; }

            /// <summary>
            /// Equality uses only the network address and mask; the comment and active flag do not
            /// count.
            /// </summary>
            public bool Equals(SubnetDescriptor obj)
            {
                if (!networkAddress.Equals(obj.networkAddress)) return false;
                if (!mask.Equals(obj.mask)) return false;
                return true;
            }

            public override string ToString()
            {
                return String.Format("{0}, {1}", networkAddress, mask);
            }
        }



        /// <summary>
        /// Set at the start of each ImportDeviceFile call, before the file's existence is checked,
        /// so it is true even if the file was missing.
        /// </summary>
        internal static bool importDone = false;
        /// <summary>
        /// Reads device rows from a CSV and builds one BACnetMonitor per usable row. New monitors
        /// go to the unbound-node queue and are established; duplicates are merged into the
        /// existing monitor. Problems with a row are written to a timestamped report under
        /// "Reports\Import Reports" or logged, and the row is skipped or imported with defaults.
        /// </summary>
        public static void ImportDeviceFile(String filename)
        {
            CsvFileDescription logFileDescription = new CsvFileDescription
            {
                SeparatorChar = ',',          // comma delimited
                FirstLineHasColumnNames = true,    // column names in first record
                EnforceCsvColumnAttribute = true,    // Enforce Csv attribute
                IgnoreUnknownColumns = true			// Allows to process CSV files where the header tags appear in varying order or even some of them are missing
            };
            importDone = true;
            CsvContext cc = new CsvContext();
            try
            {
                if (!File.Exists(filename))
                {
                    MessageBox.Show(String.Format("File [{0}] does not exist", filename), "Missing File");
                    return;
                }

                IEnumerable<DeviceDescriptor> users = cc.Read<DeviceDescriptor>(filename, logFileDescription);
                StreamWriter ImportLogFile = null;
                try
                {
                    // setup the main logfile
                    string logfilefolder = FileHandling.EstablishApplicationSubpath(@"Reports\Import Reports");
                    // The timestamp in the name makes each import write its own report file.
                    ImportLogFile = new StreamWriter(logfilefolder + @"\Import Report " + DateTime.UtcNow.ToString(@"yyyy-MM-dd HH.mm.ss") + ".txt");

                    // Starts at 1 for the header, so the first data record is reported as record
                    // 2, which matches the file line when each record is one line.
                    int lineCounter = 1;                     // count for error reporting purposes

                    foreach (DeviceDescriptor user in users)
                    {
                        lineCounter++;

                        // for each record build the appropriate entries in the device monitoring problems
                        if (user != null)
                        {
                            try
                            {
                                int net;
                                IPAddress ip = null;
                                IPAddress subnetMask = null;


                                // When parsing fails, TryParse leaves net at 0, and the row
                                // continues with network 0.
                                if (!Int32.TryParse(user.NetWork, out net))
                                {
                                    ImportLogFile.WriteLine(string.Format("Record {0}: Network number not found.", lineCounter));
                                }

                                BACnetRouteDynamic br = null;

                                // An explicit MAC takes priority over IP address and port columns.
                                // Only an IP endpoint MAC also supplies an IP address for the
                                // later subnet checks.
                                if (user.macAddr != null)
                                {
                                    BACnetMACaddress mac = BACnetMACaddress.Factory(user.macAddr);
                                    br = new BACnetRouteDynamic(SiteAnalyzers.ourBACnetManager, net, mac);
                                    if (mac is BACnetMACaddressIPEP)
                                    {
                                        ip = ((BACnetMACaddressIPEP)mac).ipEndPoint.Address;
                                    }
                                }
                                else
                                {
                                    if (!string.IsNullOrEmpty(user.IPaddr))
                                    {

                                        /*
                                         * Registered BACnet/IP Responder Port: 47808 (0xBAC0)
                                         * Unregistered BACnet/IP Initiator Ports (utility functions): 47809-47823 (0xBAC1 - 0xBACF)
                                         * Private Opportunistic-Use BACnet/IP Ports (local site use): 49152-65535 (0xC000 - 0xFFFF)
                                         */

                                        int port = 0;
                                        bool sourcePort = false;
                                        if (!string.IsNullOrEmpty(user.IPport))
                                        {
                                            sourcePort = Int32.TryParse(user.IPport, out port);
                                        }

                                        // A missing or non-numeric port becomes the default port.
                                        if (!sourcePort)
                                        {
                                            ImportLogFile.WriteLine(string.Format("Record {0}: Route, not found, IP Address [{1}] is found, but Port not found. Substituting a 47808 for Port.", lineCounter, user.IPaddr));
                                            port = CommChannelBACnet.DefaultBACnetPort;
                                        }

                                        // A port is kept only if it is 47808–47823 or 49152–65534.
                                        // For example, 47900 and 65535 are both replaced by the
                                        // default.
                                        if (!((port >= 47808 && port <= 47823) || (port >= 49152)) || port > 65534)
                                        {
                                            ImportLogFile.WriteLine(string.Format("Record {0}: Illegal BACnet port [{1}] specified, substituting 47808.", lineCounter, port));
                                            port = CommChannelBACnet.DefaultBACnetPort;
                                        }

                                        // An IP that does not parse leaves br null, and the row
                                        // may still be used if it has a device name or ID.
                                        if (IPAddress.TryParse(user.IPaddr, out ip))
                                        {
                                            BACnetMACaddressIPEP bipep = new BACnetMACaddressIPEP(new myIPEndPoint(ip, port));
                                            br = new BACnetRouteDynamic(SiteAnalyzers.ourBACnetManager, net, bipep);
                                        }
                                        else
                                        {
                                            ImportLogFile.WriteLine(string.Format("Record {0}: Failed to parse IP Address [{1}]", lineCounter, user.IPaddr));
                                        }
                                    }
                                }

                                if (!string.IsNullOrEmpty(user.subnetMask))
                                {
                                    if (!IPAddress.TryParse(user.subnetMask, out subnetMask))
                                    {
                                        ImportLogFile.WriteLine(string.Format("Record {0}: Failed to parse IP Subnet Mask [{1}]", lineCounter, user.subnetMask));
                                    }
                                }

                                // A parsed mask is only checked for the presence of an IP; it is
                                // not stored here.
                                if (subnetMask != null)
                                {
                                    if (ip == null)
                                    {
                                        ImportLogFile.WriteLine(string.Format("Record {0}: Has a Subnet Mask [{1}] but we could not resolve an IP Address!", lineCounter, user.subnetMask));
                                    }
                                }

                                // An IP outside every declared subnet is logged but still
                                // imported, so the subnet file should be imported before this one.
                                if (ip != null)
                                {
                                    if (!SiteAnalyzers.subnetControl.InSubnet(ip))
                                    {
                                        SiteAnalyzers.LogError(string.Format("IP Address [{0}] is not in any of the declared IP Networks.", ip), Array.Empty<Object>());
                                    }
                                }

                                BACnetMonitor incomingMonitor;
                                // A row with neither name nor ID is kept only if it has a route.
                                // Otherwise it is skipped.
                                if (string.IsNullOrEmpty(user.deviceName) && string.IsNullOrEmpty(user.deviceID))
                                {
                                    // something has to be said about what device this is...
                                    if (br != null)
                                    {
                                        incomingMonitor = new BACnetMonitor(MonitorOrigin.import, br);
                                    }
                                    else
                                    {
                                        // if all we have is an instance number (from the EDE file...) we can't use it.
                                        continue;
                                    }
                                }
                                else
                                {
                                    if (string.IsNullOrEmpty(user.deviceID))
                                    {
                                        incomingMonitor = new BACnetMonitor(MonitorOrigin.import, br);
                                    }
                                    else
                                    {
                                        // A device ID of "5:210501" splits into "5" and "210501".
                                        // Only the second part is parsed, as the device instance.
                                        // Any other number of parts throws, and the per-row catch
                                        // logs the row and moves on.
                                        string[] sp = user.deviceID.Split(':');               // expect '5:210501' or 'UINT16:UINT32'
                                        if (sp.Length != 2)
                                            throw new ProgrammingException("m2367 - " + user.deviceID, null);
                                        if (!string.IsNullOrEmpty(user.deviceName))
                                        {
                                            incomingMonitor = new BACnetMonitor(MonitorOrigin.import, br, UInt32.Parse(sp[1]), user.deviceName);
                                        }
                                        else
                                        {
                                            incomingMonitor = new BACnetMonitor(MonitorOrigin.import, br, UInt32.Parse(sp[1]), null);
                                        }
                                    }

                                }

                                // The descriptor is attached before the duplicate check, because
                                // TransferConditional reads it from the incoming monitor.
                                incomingMonitor.devDescriptor = user;

                                // When a matching monitor already exists, the row's non-empty
                                // fields are merged into it instead of adding a second monitor.
                                BACnetMonitor existingMonitor = BACnetMonitor.Find(SiteAnalyzers.monitoredDeviceList, incomingMonitor);
                                if (existingMonitor != null)
                                {
                                    // record these as duplicate rows in the record
                                    ImportLogFile.WriteLine(string.Format("Record {0}: Duplicate entry [{1}]", lineCounter, incomingMonitor));
                                    TransferConditional(ImportLogFile, existingMonitor, incomingMonitor);
                                }
                                else
                                {
                                    // ... add it to the list
                                    SiteAnalyzers.SubmitUnboundBACnetNodeQueue(incomingMonitor);
                                    BACnetMonitor.EstablishMonitor(incomingMonitor);
                                }

                                // The test is case-sensitive and uses Contains, so "T" or "TRUE"
                                // marks a BBMD, but "true" does not. A BBMD needs an IP inside a
                                // declared subnet; otherwise the error is logged and the row's
                                // BBMD handling stops.
                                if (!string.IsNullOrEmpty(user.isBBMD) && user.isBBMD.Contains("T"))
                                {
                                    // this is (treated as) a BBMD
                                    if (ip == null)
                                    {
                                        SiteAnalyzers.LogError("We cannot have a BBMD without an IP address: " + user, Array.Empty<Object>());
                                        continue;
                                    }
                                    Subnet s = SiteAnalyzers.subnetControl.GetSubnet(ip);
                                    if (s == null)
                                    {
                                        SiteAnalyzers.LogError(String.Format("Trying to specify a BBMD at IP address [{0}] but no IP Network Address exists for that", ip), Array.Empty<Object>());
                                        continue;
                                    }
                                    s.monitorlist.Add(incomingMonitor);
                                    Reports.MessageTodo("m1599 - review the removal of this");
                                }
                                else
                                {
                                    if (!String.IsNullOrEmpty(user.isBBMD))
                                    {
                                        Reports.MessageTodo("m2171 - Check BBMD entry, not understood: " + user.isBBMD, ReleaseTarget.thisVersion);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure in one row is logged, and the import carries on with
                                // the next row.
                                SiteAnalyzers.LogError(String.Format("Could not convert [{0}] due to [{1}]", user, ex), Array.Empty<Object>());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Reports.MessagePanic("m2546", ex);
                }
                finally
                {
                    // The report file is closed even when a row loop error is caught.
                    if (ImportLogFile != null)
                        ImportLogFile.Close();
                }

            }

            catch (Exception ex)
            {
                Reports.MessagePanic("m2292", ex);
            }
        }

        /// <summary>
        /// Reads the subnet CSV named in the settings and submits each row with a valid address and
        /// mask to the subnet control.
        /// </summary>
        public static void ImportSubnetFile()
        {
            CsvFileDescription subnetFileDescription = new CsvFileDescription
            {
                SeparatorChar = ',',          // comma delimited
                FirstLineHasColumnNames = true,    // column names in first record
                EnforceCsvColumnAttribute = true,    // Enforce Csv attribute
                IgnoreUnknownColumns = true     // Allows to process CSV files where the header tags appear in varying order or even some of them are missing
            };
            CsvContext cc = new CsvContext();
            try
            {
                string filename = Properties.Settings.Default.subnetsFilename;
                if (!File.Exists(filename))
                {
                    // The "newInstall" value means no file has been configured yet, so the
                    // missing-file message is suppressed.
                    if (!filename.Equals("newInstall"))
                    {
                        MessageBox.Show(String.Format("Subnet file [{0}] does not exist", filename), "Missing File");
                    }
                    return;
                }

                IEnumerable<SubnetDescriptor> users = cc.Read<SubnetDescriptor>(filename, subnetFileDescription);
                try
                {
                    int lineCounter = 1;                    // count for error reporting purposes

                    foreach (SubnetDescriptor user in users)
                    {
                        lineCounter++;

                        if (user != null)
                        {
                            try
                            {
                                IPAddress ip = null;
                                IPAddress subnetMask = null;

                                // On failure TryParse sets the address to null, which later causes
                                // the row to be skipped.
                                if (!IPAddress.TryParse(user.networkAddress, out ip))
                                {
                                    SiteAnalyzers.Log(String.Format("Record {0}: Failed to parse IP Address [{1}]", lineCounter, user.networkAddress), Array.Empty<Object>());
                                }
                                if (!IPAddress.TryParse(user.mask, out subnetMask))
                                {
                                    SiteAnalyzers.Log(String.Format("Record {0}: Failed to parse Mask [{1}]", lineCounter, user.mask), Array.Empty<Object>());
                                }

                                // Rows are active by default. The tests match substrings, so any
                                // value containing "N", "n" or "0" deactivates the row: "No" and
                                // "0" deactivate, while "Yes" stays active. The longer "No"/"no"
                                // checks never change the outcome.
                                bool activate = true;
                                if (!string.IsNullOrEmpty(user.active))
                                {
                                    if (user.active.Contains("N") || user.active.Contains("No") || user.active.Contains("n") || user.active.Contains("no") || user.active.Contains("0"))
                                    {
                                        activate = false;
                                    }
                                }

                                // A row needs both an address and a mask; otherwise it is logged
                                // and not submitted.
                                if (ip != null && subnetMask != null)
                                {
                                    SiteAnalyzers.subnetControl.Submit(ip, subnetMask, user.comment, activate);
                                }
                            }
                            catch (Exception ex)
                            {
                                Reports.MessageLog(String.Format("Could not convert [{0}] due to [{1}]", user, ex), true);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Reports.MessagePanic("m2369", ex);
                }
            }

            catch (Exception ex)
            {
                Reports.MessagePanic("m2296", ex);
            }
        }


        /// <summary>
        /// Picks the value to keep when merging one descriptor field. An empty update keeps the
        /// target, an empty target takes the update, and equal values keep the target. Different
        /// non-empty values are written to the log, and the update wins. For example, "A" and "B"
        /// log a replacement and return "B".
        /// </summary>
        private static string TransferString(StreamWriter logfile, string target, string update)
        {
            if (string.IsNullOrEmpty(update))
                return target;
            if (string.IsNullOrEmpty(target))
            {
                return update;
            }
            if (target.Equals(update))
                return target;
            logfile.WriteLine("Record {0}: Replacing [{1}] with [{2}]", 0, target, update);
            return update;
        }

        /// <summary>
        /// Merges every listed descriptor field from src into target through TransferString, so
        /// non-empty imported values overwrite older ones. Both monitors must have a devDescriptor.
        /// </summary>
        private static void TransferConditional(StreamWriter logfile, BACnetMonitor target, BACnetMonitor src)
        {
            target.devDescriptor.deviceID = TransferString(logfile, target.devDescriptor.deviceID, src.devDescriptor.deviceID);
            target.devDescriptor.description = TransferString(logfile, target.devDescriptor.description, src.devDescriptor.description);
            target.devDescriptor.deviceName = TransferString(logfile, target.devDescriptor.deviceName, src.devDescriptor.deviceName);
            target.devDescriptor.Status = TransferString(logfile, target.devDescriptor.Status, src.devDescriptor.Status);
            target.devDescriptor.Vendor = TransferString(logfile, target.devDescriptor.Vendor, src.devDescriptor.Vendor);
            target.devDescriptor.Model = TransferString(logfile, target.devDescriptor.Model, src.devDescriptor.Model);
            target.devDescriptor.Enabled = TransferString(logfile, target.devDescriptor.Enabled, src.devDescriptor.Enabled);
            target.devDescriptor.sourceDocs = TransferString(logfile, target.devDescriptor.sourceDocs, src.devDescriptor.sourceDocs);
            target.devDescriptor.subnetMask = TransferString(logfile, target.devDescriptor.subnetMask, src.devDescriptor.subnetMask);
            target.devDescriptor.gateway = TransferString(logfile, target.devDescriptor.gateway, src.devDescriptor.gateway);
            target.devDescriptor.location = TransferString(logfile, target.devDescriptor.location, src.devDescriptor.location);
            target.devDescriptor.version = TransferString(logfile, target.devDescriptor.version, src.devDescriptor.version);
            target.devDescriptor.notes = TransferString(logfile, target.devDescriptor.notes, src.devDescriptor.notes);
            target.devDescriptor.isBBMD = TransferString(logfile, target.devDescriptor.isBBMD, src.devDescriptor.isBBMD);
        }
    }


    /// <summary>
    /// Plain record with public fields and no behavior.
    /// </summary>
    public class WhoHasRecord
    {
        public string description;

        public BACnetAddress sourceNode;

        public int count;

        public WhoHasRecord()
        {
        }
    }

    public class SiteDatabase
    {
        /// <summary>
        /// Writes each byte as two uppercase hex digits, high nibble first. For example, { 0x0A,
        /// 0xFF } gives "0AFF". The builder is sized at two characters per byte, and an empty array
        /// gives an empty string.
        /// </summary>
        public static string ByteArrayToHexString(byte[] Bytes)
        {
            StringBuilder Result = new StringBuilder(Bytes.Length * 2);
            string HexAlphabet = "0123456789ABCDEF";

            foreach (byte B in Bytes)
            {
                // Shifting right by 4 selects the high nibble, and masking with 0xF selects the
                // low nibble. Both index into the 16-character alphabet.
                Result.Append(HexAlphabet[(int)(B >> 4)]);
                Result.Append(HexAlphabet[(int)(B & 0xF)]);
            }

            return Result.ToString();
        }





        public static void SaveMonitorToSiteDatabase(BACnetMonitor mon)
        {
        }
    }
}
