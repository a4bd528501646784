/*
 * Writes the site analyzer's plain-text, CSV and JSON reports about monitored BACnet nodes,
 * subnets, BBMD broadcast tables, foreign device tables, routers and network numbers. Each public
 * Report method creates or overwrites one file and writes a heading through WriteHeading. It then
 * walks the shared monitor list, usually while holding a lock on that list and on each monitor,
 * and renders nodes through the shared helpers WriteDeviceDetails, WriteTableDetails and
 * ReportAllDevicesOnNetwork. Router and network reports first fold per-device CritStats into
 * per-network totals with AccumulateNetworkStats, then compare those totals against the latency
 * and failure thresholds read from application settings. Most per-item failures are caught and
 * passed to Reports.MessagePanic, and many reports also write them into the file, so one bad node
 * does not end the report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using BACnetLibrary;
using BaseLibrary;
using extensionMethods;
using Reporters;

namespace CommonSiteAnalyzers
{
    /// <summary>
    /// Holds no fields. Every method is static and works on its arguments plus static members of
    /// SiteAnalyzers, Config, Reports, DeviceKnowledgebase and the application settings.
    /// </summary>
    public class Analysis
    {
        /// <summary>
        /// Failure percentage above which a device or network counts as unreliable. It is parsed
        /// from the failThreshold setting string on every read, using double.Parse under the
        /// current culture, so a setting that does not parse throws at whichever report line reads
        /// it.
        /// </summary>
        private static double failPercentageThreshold
        {
            get { return double.Parse(Properties.Settings.Default.failThreshold); }
        }
        /// <summary>
        /// Latency in milliseconds above which a device or network counts as slow. It is re-parsed
        /// from the latencyThreshold setting on each access, so a negative or non-numeric value
        /// throws rather than falling back to a default.
        /// </summary>
        private static uint slowDeviceThreshold
        {
            get { return uint.Parse(Properties.Settings.Default.latencyThreshold); }
        }

        /// <summary>
        /// Writes one CSV field and its trailing comma. A field containing a comma, CR or LF is
        /// wrapped in double quotes with any embedded quotes doubled: the value a,b"c is written as
        /// "a,b""c" followed by a comma. Null or empty input writes only the comma, leaving an
        /// empty field that keeps later columns aligned.
        /// </summary>
        private static void WriteCSVrecord(StreamWriter fn, string record)
        {
            if (!string.IsNullOrEmpty(record))
            {
                if (record.Contains(',') || record.Contains('\n') || record.Contains('\r'))
                {
                    fn.Write("\"" + record.Replace("\"", "\"\"") + "\"");
                }
                else
                {
                    fn.Write(record);
                }
            }
            // The separator is written on every path, including null, so each call advances
            // exactly one column.
            fn.Write(",");
        }
        /// <summary>
        /// Fills one column from whichever of two alternative sources is present, preferring
        /// record1 and falling back to record2. For example, (null, "AHU-2") writes AHU-2,
        /// ("AHU-1", "AHU-2") writes AHU-1, and ("", null) writes an empty field.
        /// </summary>
        private static void WriteCSVrecordBestResult(StreamWriter fn, string record1, string record2)
        {
            if (string.IsNullOrEmpty (record1))
            {
                if (!string.IsNullOrEmpty(record2))
                {
                    // record1 failed, and record2 exists
                    WriteCSVrecord(fn, record2);
                }
                else
                {
                    // Both sources are empty, but the separator is still emitted so the row keeps
                    // its column count.
                    WriteCSVrecord(fn, null);
                }
            }
            else
            {
                // Record1 exists
                WriteCSVrecord(fn, record1);
            }


        }


        /// <summary>
        /// Writes the subnet report in four sections: every imported subnet; IP addresses of
        /// monitored nodes that fall in no imported subnet; subnets marked inactive that still hold
        /// BACnet nodes; and active subnets with no active BBMD. Any exception from opening or
        /// writing the file is caught at the outer level and passed to Reports.MessagePanic,
        /// leaving whatever was written so far.
        /// </summary>
        public static void ReportSubnets(List<BACnetMonitor> monitoredDeviceList, SubnetControl subnetControl, string filename)
        {
            try
            {
                // Opened with append set to false, so an existing report file is overwritten. The
                // using block flushes and closes the file even when an exception leaves the
                // method.
                using (StreamWriter outfile = new StreamWriter(filename, false, System.Text.Encoding.UTF8))
                {
                    WriteHeading(outfile, "Subnet report", "=");
                    string sss = "Subnets imported: " + subnetControl.subnets.Count.ToString();
                    WriteHeading(outfile, sss, "-");
                    // The column headings use the same Subnet.toStringFormat as each row below, so
                    // headings and values line up.
                    outfile.WriteLine(Subnet.toStringFormat, "NetworkAddress", "Mask", "Nodes", "Active", "Comment");
                    // This listing and the GetSubnet lookup below read
                    // SiteAnalyzers.subnetControl, while the inactive-subnet and BBMD sections
                    // read the subnetControl parameter.
                    foreach (Subnet subnet in SiteAnalyzers.subnetControl.subnets)
                    {
                        outfile.WriteLine(subnet.ToString(Subnet.toStringFormat));
                    }

                    outfile.WriteLine("");
                    outfile.WriteLine("");
                    WriteHeading(outfile, "Subnets referenced but not imported", "-");
                    List<IPAddress> unimportedIncludedIPs = new List<IPAddress>();
                    // The monitor list is copied before sorting so the caller's shared list keeps
                    // its order. The copy is sorted by BACnetMonitor's own comparison.
                    List<BACnetMonitor> secondList = new List<BACnetMonitor>(monitoredDeviceList);
                    secondList.Sort();
                    string formatString = "{0,-19} {1,-16} {2,-6} {3,-16} {4}";
                    outfile.WriteLine(formatString, "Detected IP", "Discovery", "Router", "DeviceID", "Path");
                    foreach (BACnetMonitor dev in secondList)
                    {
                        // The null-conditional chain yields null when the node, its route or its
                        // address is missing, and an is-test on null is false. Only monitors whose
                        // MAC is a BACnetMACaddressIPEP go on to the address check.
                        if (dev.BACnetNodeBeingMonitored?.bacnetRoute?.bacnetAddress.mac is BACnetMACaddressIPEP)
                        {
                            try
                            {
                                // A bad cast or a missing endpoint here throws into the catch
                                // below, which writes the exception text into the report and moves
                                // on to the next monitor.
                                IPAddress ipaddr = ((System.Net.IPEndPoint)((BACnetMACaddressIPEP)((BACnetRoute)dev.BACnetNodeBeingMonitored.bacnetRoute).bacnetAddress.mac).ipEndPoint).Address;
                                Subnet subnet = SiteAnalyzers.subnetControl.GetSubnet(ipaddr);
                                // A node is listed only when its address belongs to no imported
                                // subnet. unimportedIncludedIPs.Contains uses IPAddress value
                                // equality, so several monitors sharing one IP produce a single
                                // line, taken from the first monitor in sorted order.
                                if (ipaddr != null && subnet == null)
                                {
                                    // it is valid and not in a valid subnet
                                    if (!unimportedIncludedIPs.Contains(ipaddr))
                                    {
                                        // Text for the DeviceID column: "Not Device" for nodes
                                        // that are not devices, the device object identifier when
                                        // it is known, otherwise "Not established".
                                        string deviceName3 = "Not Device";
                                        if (dev.BACnetNodeBeingMonitored.isDevice)
                                        {
                                            BACnetPropertyObjectIdentifier objID = ((BACnetDevice)dev.BACnetNodeBeingMonitored)?.bacnetDeviceObject?.propObjectID;
                                            if (objID != null)
                                            {
                                                deviceName3 = objID.ToString();
                                            }
                                            else
                                            {
                                                deviceName3 = "Not established";
                                            }

                                        }
                                        string isRouterStr = "";
                                        if (dev.BACnetNodeBeingMonitored.isRouter)
                                        {
                                            isRouterStr = "Yes";
                                        }
                                        outfile.WriteLine(formatString, 
                                            ipaddr, dev.ShowDiscovery(), isRouterStr, deviceName3, dev.BACnetNodeBeingMonitored.bacnetRoute);
                                        unimportedIncludedIPs.Add(ipaddr);
                                    }
                                }
                            }
                            catch (Exception Ex)
                            {
                                outfile.WriteLine("Exception " + Ex.ToString());
                            }
                        }
                    }
                    outfile.WriteLine("");
                    outfile.WriteLine("");

                    WriteHeading(outfile, @"Subnets marked inactive in config file - but that have BACnet devices on them", "-");
                    // Counts nodes, not subnets. Its only use is deciding whether the "None" line
                    // is written.
                    int inactiveShouldActive = 0;
                    foreach (Subnet subnet in subnetControl.subnets)
                    {
                        if (!subnet.activeInConfig && subnet.bacnetNodes.Count > 0)
                        {
                            outfile.WriteLine("Inactive Subnet [{0}] contains the following BACnet Nodes", subnet.ToString(Subnet.toStringFormat));
                            foreach (BACnetMonitor bacnetNode in subnet.bacnetNodes)
                            {
                                outfile.WriteLine("   [{0}]", bacnetNode);

                                inactiveShouldActive++;
                            }
                            outfile.WriteLine("");
                        }
                    }
                    if (inactiveShouldActive == 0)
                    {
                        outfile.WriteLine("   None");
                    }
                    outfile.WriteLine("");
                    outfile.WriteLine("");

                    WriteHeading(outfile, "Active Subnets with no active BBMDs", "-");
                    int activeNoBBMDCount = 0;
                    foreach (Subnet subnet in subnetControl.subnets)
                    {
                        if (subnet.activeInConfig)
                        {
                            // For each active subnet, every monitor is scanned for one flagged as
                            // an active BBMD whose IP lies on that subnet. The break stops at the
                            // first match.
                            bool foundBBMDonSubnet = false;
                            foreach (BACnetMonitor monitor in monitoredDeviceList)
                            {
                                if (monitor.BACnetNodeBeingMonitored.isActiveBBMD)
                                {
                                    // This is a BBMD which is active
                                    BACnetMACaddressIPEP ipmac = ((BACnetRoute)monitor.BACnetNodeBeingMonitored.bacnetRoute).bacnetAddress.mac as BACnetMACaddressIPEP;
                                    // The as-cast leaves ipmac null when the MAC is not IP-based,
                                    // so such a monitor is skipped instead of throwing.
                                    if (ipmac != null)
                                    {
                                        if (subnet.onSubnet(((System.Net.IPEndPoint)ipmac.ipEndPoint).Address))
                                        {
                                            foundBBMDonSubnet = true;
                                            break;
                                        }
                                    }
                                }
                            }
                            if (!foundBBMDonSubnet)
                            {
                                activeNoBBMDCount++;
                                outfile.WriteLine("Subnet [{0}] does not contain an active BBMD", subnet);
                            }
                        }
                    }
                    if (activeNoBBMDCount == 0)
                    {
                        outfile.WriteLine("   None");
                    }
                }
            }
            catch (Exception Ex)
            {
                Reports.MessagePanic("m2660", Ex);
            }
        }

        /// <summary>
        /// Lists every entry of bacnetManager.listOfNetworkNumberAgents in the order given by its
        /// CompareTo, one formatted row each. Each sender's IP endpoint is resolved back to a
        /// monitored node to show its device ID, name, model and whether it is a local router. Each
        /// agent's row is written even when that resolution fails.
        /// </summary>
        public static void ReportTopology(List<BACnetMonitor> monitoredDeviceList, string filename, BACnetManager bacnetManager)
        {
            try
            {
                using (StreamWriter outfile = new StreamWriter(filename, false, System.Text.Encoding.UTF8))
                {
                    WriteHeading(outfile, "Topology Report", "=");
                    outfile.WriteLine("");
                    WriteHeading(outfile, "Devices issuing \"Network_Number_Is\" PDUs", "-");

                    string formatString = "{0,-5} {1,-14} {2,-20} {3,-12} {4,-15} {5,-16}   {6,-6} {7,-9}";
                    outfile.WriteLine(formatString, "NN", "Config/Learned", "Reporting Device", "Device ID", "Device Name", "Model Name", "Router", "Discovery");
                    // Copied before sorting so the manager's list keeps its own order.
                    List<NetworkNumberAgent> secondList = new List<NetworkNumberAgent>(bacnetManager.listOfNetworkNumberAgents);

                    secondList.Sort((x, y) => x.CompareTo(y));
                    foreach (NetworkNumberAgent nna in secondList)
                    {
                        // A configured value of 0 means learned, and any other value is shown as
                        // Configured. ReportProblems, by contrast, acts only on configured == 1.
                        string confLearnStr = (nna.configured == 0) ? "Learned" : "Configured";
                        // Defaults printed when the sender cannot be resolved: an "Unresolved"
                        // device, a blank name and model, and "unk" in the router column.
                        string deviceName = "Unresolved";
                        string modelName = null;
                        string deviceName2 = null;
                        string isRouterStr = "unk";
                        try
                        {
                            // The cast to BACnetMACaddressIPEP throws when the agent's MAC is not
                            // IP-based. The catch below reports it, and the row is still written
                            // with the defaults.
                            BACnetMonitor netDevice = BACnetMonitor.Find(monitoredDeviceList, (System.Net.IPEndPoint)((BACnetMACaddressIPEP)nna.macAddress).ipEndPoint);
                            if (netDevice != null)
                            {
                                if (netDevice?.BACnetNodeBeingMonitored.isDevice == true)
                                {
                                    // If the device object or its identifier is missing, the chain
                                    // yields null and the Device ID column prints blank rather
                                    // than "Unresolved".
                                    deviceName = ((BACnetDevice)netDevice.BACnetNodeBeingMonitored).bacnetDeviceObject?.propObjectID?.ToString();
                                    modelName = BestModelToStringTruncated16(netDevice);
                                    deviceName2 = ((BACnetDevice)netDevice.BACnetNodeBeingMonitored).bacnetDeviceObject?.propObjectName?.ToString()?.Truncate(15);
                                }
                                // Evaluated for any resolved monitor, device or not, so a router
                                // node that is not a device still gets yes or no.
                                isRouterStr = bacnetManager.isLocalRouter(netDevice.bacnetRoute) ? @"yes" : "no";
                            }
                            else
                            {
                                SiteAnalyzers.LogError("m0222 - Could not find a monitor for " + ((System.Net.IPEndPoint)((BACnetMACaddressIPEP)nna.macAddress).ipEndPoint).ToString());
                            }
                        }
                        catch (Exception ex)
                        {
                            Reports.MessagePanic("m1043", ex);
                        }

                        // The last column shows how the agent's message was obtained: polled for a
                        // directed request, broadcast otherwise.
                        outfile.WriteLine(formatString, nna.networkNumber, confLearnStr, nna.macAddress, deviceName, deviceName2, modelName, isRouterStr, nna.directedRequest ? @"polled" : "broadcast");
                    }
                    outfile.WriteLine("");
                    outfile.WriteLine("");
                }
            }
            catch (Exception Ex)
            {
                Reports.MessagePanic("m0005", Ex);
            }
        }

        /// <summary>
        /// Chooses the model text for display. The PROP_MODEL_NAME property from the device object
        /// is tried first, then the imported descriptor's Model, each passed through Truncate(16)
        /// to fit the 16-wide report columns. An empty string is returned when neither exists, so
        /// callers never format null.
        /// </summary>
        private static string BestModelToStringTruncated16(BACnetMonitor dev)
        {
            string modelName = dev?.bacnetDeviceObject?.FindProperty(PROPERTY_ID.PROP_MODEL_NAME)?.ToString();
            if (modelName != null) return modelName.Truncate(16);

            modelName = dev.devDescriptor?.Model;
            if (modelName != null) return modelName.Truncate(16);

            return "";
        }

        /// <summary>
        /// Writes one CSV row per monitor, in sorted order, combining live device-object properties
        /// with imported descriptor fields. With stats set, 13 statistics columns are appended to
        /// both the heading and the rows. There is no outer catch, so failing to open the file
        /// throws to the caller; a failure inside one row is reported and that row is ended.
        /// </summary>
        public static void ReportDevicesCSV(List<BACnetMonitor> monitoredDeviceList, string filename, bool stats)
        {
            // Holding the list lock stops other code that takes the same lock from changing the
            // list while it is copied and walked. Each monitor is also locked while its own row is
            // written.
            lock (monitoredDeviceList)
            {
                using (StreamWriter outfile = new StreamWriter(filename, false, System.Text.Encoding.UTF8))
                {
                    // The 18 base columns here must match the write order below field for field,
                    // or values shift under the wrong headings.
                    string headings = "Network,MAC,IP Address,Port,Name,Device ID,Status,Vendor,Model,Enabled,Source Documentation,Subnet Mask,Gateway,Location,Version,Description,Notes,BBMD";
                    if (stats)
                    {
                        headings += ",Polls,Responses,Timeouts,lastTimeout,LastResp,FirstTimeout,FirstResp,MaxMillisecs,minMillisecs,totMillisecs,Time Max,Ave Resp,Ave Ping Resp";
                    }
                    outfile.WriteLine(headings);
                    List<BACnetMonitor> secondList = new List<BACnetMonitor>(monitoredDeviceList);
                    secondList.Sort((a, b) => a.CompareTo(b));
                    foreach (BACnetMonitor dev in secondList)
                    {
                        lock (dev)
                        {
                            try
                            {
                                // Write(object) prints nothing for a null value, so a node with no
                                // route or descriptor leaves the field empty. Its comma still
                                // follows, keeping the columns aligned.
                                outfile.Write(dev?.bacnetRoute?.bacnetAddress.networkNumber);
                                outfile.Write(",");
                                outfile.Write(dev.bacnetRoute?.bacnetAddress.mac);
                                outfile.Write(",");
                                // The IP address and port columns are filled only for IP-based
                                // MACs. Other MAC types leave both fields empty but keep both
                                // separators.
                                if (dev?.bacnetRoute?.bacnetAddress.mac is BACnetMACaddressIPEP)
                                {
                                    outfile.Write(((System.Net.IPEndPoint)((BACnetMACaddressIPEP)dev?.bacnetRoute.bacnetAddress.mac).value).Address);
                                }
                                outfile.Write(",");
                                if (dev.bacnetRoute?.bacnetAddress.mac is BACnetMACaddressIPEP)
                                {
                                    outfile.Write(((System.Net.IPEndPoint)((BACnetMACaddressIPEP)dev?.bacnetRoute.bacnetAddress.mac).value).Port);
                                }
                                outfile.Write(",");
                                // Name prefers the device object's name over the descriptor name.
                                // The Device ID column below reverses the order, preferring the
                                // descriptor's deviceID over the live object identifier.
                                WriteCSVrecordBestResult(outfile, dev?.bacnetDeviceObject?.propObjectName?.ToString(), dev.devDescriptor?.deviceName);
                                WriteCSVrecordBestResult(outfile, dev.devDescriptor?.deviceID, ((BACnetObject)dev.bacnetDeviceObject)?.propObjectID?.ToString());
                                WriteCSVrecord(outfile, dev.devDescriptor?.Status);
                                WriteCSVrecordBestResult(outfile, dev?.bacnetDeviceObject?.FindProperty(PROPERTY_ID.PROP_VENDOR_IDENTIFIER)?.ToString(), dev.devDescriptor?.Vendor);
                                // The model text is written directly rather than through
                                // WriteCSVrecord, so it gets no quoting and needs its own
                                // separator after it.
                                outfile.Write(BestModelToStringTruncated16(dev));
                                outfile.Write(",");
                                outfile.Write(dev.devDescriptor?.Enabled);
                                outfile.Write(",");
                                WriteCSVrecord(outfile, dev.devDescriptor?.sourceDocs);
                                outfile.Write(dev.devDescriptor?.subnetMask);
                                outfile.Write(",");
                                outfile.Write(dev.devDescriptor?.gateway);
                                outfile.Write(",");
                                WriteCSVrecord(outfile, dev.devDescriptor?.location);
                                WriteCSVrecord(outfile, dev.devDescriptor?.version);
                                WriteCSVrecordBestResult(outfile, dev?.bacnetDeviceObject?.propDescription?.ToString(), dev.devDescriptor?.description);
                                WriteCSVrecord(outfile, dev.devDescriptor?.notes);
                                outfile.Write(dev.devDescriptor?.isBBMD);
                                outfile.Write(",");
                                // Statistics columns, each followed by a comma. The two averages
                                // use fixed-point format with two decimals, so 12.3456 prints as
                                // 12.35.
                                if (stats)
                                {
                                    outfile.Write(dev.critStats.tries);
                                    outfile.Write(",");
                                    outfile.Write(dev.critStats.responses);
                                    outfile.Write(",");
                                    outfile.Write(dev.critStats.timeouts);
                                    outfile.Write(",");
                                    outfile.Write(dev.critStats.lastTimeout);
                                    outfile.Write(",");
                                    outfile.Write(dev.critStats.lastResponse);
                                    outfile.Write(",");
                                    outfile.Write(dev.critStats.firstTimeout);
                                    outfile.Write(",");
                                    outfile.Write(dev.critStats.firstResponse);
                                    outfile.Write(",");
                                    outfile.Write(dev.critStats.maxMilliseconds);
                                    outfile.Write(",");
                                    outfile.Write(dev.critStats.minMilliseconds);
                                    outfile.Write(",");
                                    outfile.Write(dev.critStats.totMilliseconds);
                                    outfile.Write(",");
                                    outfile.Write(dev.critStats.longestDelay);
                                    outfile.Write(",");
                                    outfile.Write(dev.critStats.averageResponse.ToString("f2"));
                                    outfile.Write(",");
                                    outfile.Write(dev.critStats.averagePingResponse.ToString("f2"));
                                    outfile.Write(",");
                                }
                                // Rows end with a bare LF rather than WriteLine. Every field,
                                // including the last, is followed by a comma, so each row ends
                                // with a comma before the line feed.
                                outfile.Write("\n");
                            }
                            catch (Exception Ex)
                            {
                                // Ends the partial row so the next monitor starts on a fresh line,
                                // even though this row may be missing columns.
                                outfile.Write("\n");
                                Reports.MessagePanic("m2385", Ex);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the given number of spaces; zero or a negative count writes nothing. It provides
        /// the indent for device blocks nested inside other reports.
        /// </summary>
        private static void Spaces(StreamWriter outfile, int spaces)
        {
            for (int j = 0; j < spaces; j++)
            {
                outfile.Write(" ");
            }
        }

        /// <summary>
        /// Writes a label and value line only when the property exists, with the label left-aligned
        /// in 15 characters after the indent.
        /// </summary>
        private static void WriteIfExists(StreamWriter outfile, BACnetMonitor monitor, string parameter, BACnetProperty prop, int indent = 0)
        {
            if (prop == null) return;
            Spaces(outfile, indent);
            outfile.WriteLine(string.Format("{0,-15}: {1}", parameter, prop.ToString()));
        }
        /// <summary>
        /// Reconciles one field that can come from two sources: the device-object property and the
        /// imported descriptor string. An empty string from either source is treated as missing,
        /// and nothing is written when both are missing. When both are present and equal, one line
        /// is written; otherwise the property wins if present, else the descriptor. For example,
        /// prop "Boiler" with mondesc "Boiler" or null writes Boiler, and prop null with mondesc
        /// "Chiller" writes Chiller.
        /// </summary>
        private static void WriteOneOrBoth(StreamWriter outfile, BACnetMonitor monitor, string parameter, BACnetProperty prop, string mondesc, int indent=0, bool isOptional=false)
        {
            // A property whose text is empty counts as absent, so it cannot hide a non-empty
            // descriptor value.
            if (string.IsNullOrEmpty(prop?.ToString()))
            {
                prop = null;
            }
            if (string.IsNullOrEmpty(mondesc))
            {
                mondesc = null;
            }
            if (prop == null && mondesc == null)
            {
                // Not specified, so do not write.
                return;
            }
            if (prop != null && mondesc != null)
            {
                // Compared by the property's text with string.Equals, which is ordinal and
                // case-sensitive, so "AHU1" and "ahu1" count as different values.
                if (prop.ToString().Equals(mondesc))
                {
                    Spaces(outfile, indent);
                    outfile.WriteLine(string.Format("{0,-15}: {1}", parameter, mondesc));
                    return;
                }
            }
            // When the property is present, its text is printed whenever the two values differ;
            // the descriptor value is then not shown.
            if (prop != null)
            {
                Spaces(outfile, indent);
                outfile.WriteLine(string.Format("{0,-15}: {1}", parameter, prop.ToString()));
            }
            else if (prop == null && mondesc != null)
            {
                Spaces(outfile, indent);
                outfile.WriteLine(string.Format("{0,-15}: {1}", parameter, mondesc));
            }
            else if (mondesc != null)
            {
                Spaces(outfile, indent);
                outfile.WriteLine(string.Format("{0,-15}: {1}", parameter, prop.ToString()));
                Spaces(outfile, indent);
                outfile.WriteLine(string.Format("{0,-15}: [I] {1}", parameter, mondesc));
            }
        }
        /// <summary>
        /// Prints the device block used by most text reports: an identity line and the discovery
        /// source, then name, description, vendor, model, software and firmware versions and
        /// location, each reconciled by WriteOneOrBoth. When mstpInfo is set it adds the MAC
        /// address, Max Master and Max Info Frames properties and every property of each
        /// network-port object. A route path line ends the block. The indent shifts each line
        /// except the "Device without Application Entity" line.
        /// </summary>
        private static void WriteDeviceDetails(StreamWriter outfile, BACnetMonitor monitor, int indent = 0, bool mstpInfo = false)
        {
            Reports.MessageTodo("m0815 - show monitor device origin");
            // The as-cast yields null for nodes that are not BACnetDevice, which selects the
            // "BACnetNode without Application Entity" line instead of a device identity.
            BACnetDevice dev = monitor.BACnetNodeBeingMonitored as BACnetDevice;
            if (dev != null)
            {
                // A device gets the identity line when either the live object identifier or the
                // imported deviceID is known.
                if (monitor?.bacnetDeviceObject?.propObjectID == null && monitor.devDescriptor?.deviceID == null)
                {
                    outfile.WriteLine("Device without Application Entity");
                }
                else
                {
                    WriteOneOrBoth(outfile, monitor, "Device", monitor?.bacnetDeviceObject?.propObjectID, monitor.devDescriptor?.deviceID, indent);
                }
            }
            else
            {
                Spaces(outfile, indent);
                outfile.WriteLine("BACnetNode without Application Entity");
            }
            Spaces(outfile, indent);
            // Three spaces plus "Discovery" padded to 12 give a 15-character label. That matches
            // the 15-wide labels WriteOneOrBoth prints for "   Name" and the rest, so the colons
            // line up.
            outfile.WriteLine(string.Format("   {0,-12}: {1}", "Discovery", monitor.ShowDiscovery()));
            WriteOneOrBoth(outfile, monitor, "   Name", monitor?.bacnetDeviceObject?.propObjectName, monitor.devDescriptor?.deviceName, indent);
            WriteOneOrBoth(outfile, monitor, "   Descr", monitor?.bacnetDeviceObject?.propDescription, monitor.devDescriptor?.description, indent);
            WriteOneOrBoth(outfile, monitor, "   Vendor", monitor?.bacnetDeviceObject?.FindProperty(PROPERTY_ID.PROP_VENDOR_NAME), monitor.devDescriptor?.Vendor, indent);
            WriteOneOrBoth(outfile, monitor, "   Model Name", monitor?.bacnetDeviceObject?.FindProperty(PROPERTY_ID.PROP_MODEL_NAME), monitor.devDescriptor?.Model, indent);
            WriteOneOrBoth(outfile, monitor, "   App SW Ver", monitor?.bacnetDeviceObject?.FindProperty(PROPERTY_ID.PROP_APPLICATION_SOFTWARE_VERSION), monitor.devDescriptor?.AppVer, indent);
            WriteOneOrBoth(outfile, monitor, "   FW Rev", monitor?.bacnetDeviceObject?.FindProperty(PROPERTY_ID.PROP_FIRMWARE_REVISION), monitor.devDescriptor?.FirmwareRev, indent);

            WriteOneOrBoth(outfile, monitor, "   Location", monitor?.bacnetDeviceObject?.FindProperty(PROPERTY_ID.PROP_LOCATION), monitor.devDescriptor?.location, indent);
            // The try keeps a failure while reading the extra properties from losing the rest of
            // the device block. The cast to BACnetDevice below throws for non-device nodes and is
            // caught here.
            if (mstpInfo)
            {
                try
                {
                    WriteIfExists(outfile, monitor, "   MAC Address", monitor?.bacnetDeviceObject?.FindProperty(PROPERTY_ID.PROP_MAC_ADDRESS), indent);
                    WriteIfExists(outfile, monitor, "   Max Master", monitor?.bacnetDeviceObject?.FindProperty(PROPERTY_ID.PROP_MAX_MASTER), indent);
                    WriteIfExists(outfile, monitor, "   Max Info Fr", monitor?.bacnetDeviceObject?.FindProperty(PROPERTY_ID.PROP_MAX_INFO_FRAMES), indent);
                    foreach (BACnetObject bo in ((BACnetDevice)monitor.BACnetNodeBeingMonitored).listOfObjects)
                    {
                        // Only network-port objects contribute. Each of their properties is
                        // printed with its own text as the label.
                        if (bo.propObjectID.objectID.objectType == BACnetEnums.OBJECT_TYPE.OBJECT_NETWORK_PORT)
                        {
                            foreach (BACnetProperty bp in bo.propertyList)
                            {
                                WriteIfExists(outfile, monitor, "   " + bp.ToString(), bp, indent);
                            }
                        }
                    }
                }
                catch(Exception Ex)
                {
                    Reports.MessagePanic("mxxxx", Ex);
                }
            }

            // Unbound monitors, which have no route, get no path line.
            if (monitor.bacnetRoute != null)
            {
                Spaces(outfile, indent);
                outfile.WriteLine("   Path        : " + monitor.bacnetRoute.ToStringPath());
            }

        } // WriteDeviceDetails

        /// <summary>
        /// Appends the broadcast distribution table and the foreign device table under a device
        /// block. For routers it also appends the routable networks and, only when pertinent is
        /// set, the routing table. Each section is printed only when its list is non-empty and is
        /// followed by a blank line.
        /// </summary>
        private static void WriteTableDetails(StreamWriter outfile, BACnetMonitor monitor, bool pertinent = false)
        {
            // Broadcast distribution table
            List<BDTentry> bdtList = monitor.BACnetNodeBeingMonitored?.broadcastDistributionTable;
            if (bdtList != null && bdtList.Count > 0)
            {
                // The broadcast table is sorted on a copy so the node's stored table keeps its
                // order.
                List<BDTentry> secondList = new List<BDTentry>(bdtList);
                secondList.Sort();

                outfile.WriteLine("      Broadcast Distribution Table");
                foreach (BDTentry bdt in secondList)
                {
                    outfile.WriteLine("         {0,-21} : {1,-15}", bdt.ipEndPoint, bdt.broadcastMask);
                }
                outfile.WriteLine();
            }
            // Foreign Device Table
            List<FDTentry> fdtList = monitor.BACnetNodeBeingMonitored?.foreignDeviceTable;
            if (fdtList != null && fdtList.Count > 0)
            {
                outfile.WriteLine("      Foreign Device Table");
                List<FDTentry> secondList = new List<FDTentry>(fdtList);
                secondList.Sort();
                foreach (FDTentry fdt in secondList)
                {
                    // pertinent is passed through to FDTentry.ToString, which decides how each
                    // foreign device entry is rendered.
                    outfile.WriteLine("         {0}", fdt.ToString(pertinent));
                }
                outfile.WriteLine();
            }
            if (monitor.BACnetNodeBeingMonitored.isRouter)
            {
                RoutingFeatures rf = monitor.BACnetNodeBeingMonitored.routingFeatures;
                // The ?. chain compares a null count with 0, which is false, so a router without
                // routing features or routable networks skips this section.
                if (rf?.routableNetworks?.Count > 0)
                {
                    List<RoutableNetworkEntry> routableNetworks = rf.routableNetworks;
                    outfile.WriteLine("      Routable Networks");
                    // Unlike the tables above, this list is sorted in place, which reorders the
                    // router's stored routableNetworks.
                    routableNetworks.Sort();
                    foreach (RoutableNetworkEntry rne in routableNetworks)
                    {
                        outfile.WriteLine("         Routes to {0}", rne.net);
                    }
                    outfile.WriteLine();
                }
            }
            // The routing table appears only in pertinent mode, and only for router nodes.
            if (monitor.BACnetNodeBeingMonitored.isRouter & pertinent)
            {
                RoutingFeatures rtf = monitor.BACnetNodeBeingMonitored.routingFeatures;
                if (rtf != null && rtf.routingTableEntries.Count > 0)
                {
                    List<RoutingTableEntry> lrte = new List<RoutingTableEntry>(rtf.routingTableEntries);
                    lrte.Sort();
                    outfile.WriteLine("      Routing Table");
                    foreach (RoutingTableEntry rte in lrte)
                    {
                        outfile.WriteLine("         {0,-5} {1,5}", rte.BACnetRouterPortID, rte.networkNumber);
                    }
                    outfile.WriteLine();
                }
            }
        }//WriteTableDetails()

        /// <summary>
        /// Writes a heading followed by an underline of the same length. A heading underlined with
        /// "=" is a top-level title, and Reports.productVersion is appended before its length is
        /// taken, so the underline covers the version too. For "Subnet report" with "-", the
        /// underline is 13 dashes. underline must be non-empty, because its first character is
        /// read.
        /// </summary>
        private static void WriteHeading(StreamWriter outfile, string heading, string underline = "=")
        {
            if (underline[0] == '=')
            {
                heading = heading + " " + Reports.productVersion;
            }

            outfile.WriteLine(heading);
            for (int j = 0; j < heading.Length; j++) outfile.Write(underline);
            outfile.WriteLine("");
        }

        /// <summary>
        /// Echoes the two thresholds used by the slow and unreliable filters, so a reader of a
        /// filtered report can see the cut-offs. The failure percentage is shown with two decimals.
        /// </summary>
        private static void WriteThresholds(StreamWriter outfile)
        {
            outfile.WriteLine("Reporting Thresholds:");
            outfile.WriteLine("   Error Percentage: {0:0.00}%", failPercentageThreshold);
            outfile.WriteLine("   Latency           {0}ms", slowDeviceThreshold);
            outfile.WriteLine();
        }

        /// <summary>
        /// Writes the general device report and its filtered variants. The heading follows the
        /// first flag set, in the order offline, unreliable, slow, pertinent. Every filter flag is
        /// still applied in the loop, so several filters can combine. The unreliable, slow and
        /// pertinent modes force stats on, and devices are visited in the list's own order, not
        /// sorted.
        /// </summary>
        public static void ReportDevicesTxt(List<BACnetMonitor> monitoredDeviceList
                                            , string filename
                                            , CritStats siteStats
                                            , bool stats = false
                                            , bool pertinentOnly = false //hide all unresponsive devices
                                            , bool showOnlyOffline = false  // three consecutive timeouts or imported and no responses
                                            , bool showOnlyUnreliable = false  // only unreliable devices
                                            , bool showSlow = false
                                            , bool dontShowRouterTable = false
                                            , bool showMSTPinfo = false)
        {
            lock (monitoredDeviceList)
            {
                using (StreamWriter outfile = new StreamWriter(filename, false, System.Text.Encoding.UTF8))
                {
                    if (showOnlyOffline)
                    {
                        WriteHeading(outfile, Application.ProductName + " - Offline Devices", "=");
                    }
                    else if (showOnlyUnreliable)
                    {
                        WriteHeading(outfile, Application.ProductName + " - Unreliable Devices", "=");
                        stats = true;
                    }
                    else if (showSlow)
                    {
                        WriteHeading(outfile, Application.ProductName + " - Slow Devices", "=");
                        stats = true;
                    }
                    else if (pertinentOnly)
                    {
                        WriteHeading(outfile, Application.ProductName + " - Pertinent Stats", "=");
                        stats = true;

                    }
                    else
                    {
                        WriteHeading(outfile, Application.ProductName + " Report", "=");
                    }
                    outfile.WriteLine("Total devices " + monitoredDeviceList.Count.ToString());
                    outfile.WriteLine();
                    outfile.WriteLine("Global Site Statistics");
                    siteStats.WriteCritStats(outfile, false); // Do not give pertinent meaning here!
                    outfile.WriteLine();
                    // List enumeration throws if the list changes during the loop. Holding the
                    // list lock prevents that from any other code that takes the same lock.
                    foreach (BACnetMonitor dev in monitoredDeviceList)
                    {
                        lock (dev)
                        {
                            try
                            {
                                if (showOnlyUnreliable)
                                {
                                    // Unreliable mode keeps devices whose fail percentage is at
                                    // least the threshold and that answered at least once. With a
                                    // threshold of 10, a device at 9.99% is skipped and one at 10%
                                    // is listed.
                                    if (dev.critStats.failsPercentage < failPercentageThreshold) continue;
                                    if (dev.critStats.responses == 0) continue;                            // Not interested in all unresponsive devices
                                }
                                if (showOnlyOffline)
                                {
                                    // Offline mode needs more than three consecutive timeouts: a
                                    // seqTimeouts of 3 is skipped, and 4 is listed.
                                    if (dev.critStats.seqTimeouts <= 3) continue;                   // Ignore unreliable devices
                                    if (dev.origin == MonitorOrigin.bdtProbe || dev.origin == MonitorOrigin.fdtProbe) continue;  // Ignore all router derived devices, as we don't know they exist or not
                                }
                                if (pertinentOnly)
                                {
                                    // Pertinent mode hides devices that were polled but never
                                    // answered. Devices never polled (tries 0) are still shown.
                                    if (dev.critStats.tries > 0 && dev.critStats.responses == 0) continue;  // Not interested in all unresponsive devices
                                }
                                if (showSlow)
                                {
                                    // Slow mode keeps devices whose worst response time is at
                                    // least the threshold and that responded at least twice. With
                                    // a threshold of 500, a max of 499 is hidden, while a max of
                                    // 500 with two responses is shown.
                                    if (dev.critStats.maxMilliseconds < slowDeviceThreshold || dev.critStats.responses < 2) continue; // Not interested in quick devices OR never seen ones

                                }
                                WriteDeviceDetails(outfile, dev, 0, showMSTPinfo);
                                if (!dontShowRouterTable)
                                {
                                    // Only shown when required.
                                    WriteTableDetails(outfile, dev, pertinentOnly);
                                }
                                // Statistics are left out for devices never polled, so no block of
                                // zeros is written for them.
                                if (stats && dev.critStats.tries != 0)
                                {
                                    dev.critStats.WriteCritStats(outfile, pertinentOnly);
                                }
                                outfile.WriteLine("");
                                outfile.WriteLine("");
                            }
                            catch (Exception Ex)
                            {
                                // A failure inside one device is passed to MessagePanic and also
                                // written into the file, then the loop continues with the next
                                // device.
                                Reports.MessagePanic("m2539", Ex);
                                outfile.WriteLine("m2540 - {0}", Ex);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports device identity clashes in two sections. The first keeps the first monitor seen
        /// for each identity (matched by EqualsID) and prints a First/Second pair for each later
        /// monitor with the same identity. Three monitors sharing one ID therefore give two pairs,
        /// both naming the first. The second section lists monitors whose duplicateBACnetAddresses
        /// collection is non-empty, with every object identifier recorded there.
        /// </summary>
        public static void ReportDuplicateDevicesTxt(List<BACnetMonitor> monitoredDeviceList, string filename)
        {
            lock (monitoredDeviceList)
            {
                using (StreamWriter outfile = new StreamWriter(filename, false, System.Text.Encoding.UTF8))
                {
                    WriteHeading(outfile, "BACnet Duplicate Devices Identifiers", "=");
                    outfile.WriteLine("Total devices " + monitoredDeviceList.Count.ToString());
                    outfile.WriteLine();
                    List<BACnetMonitor> savelist = new List<BACnetMonitor>();
                    savelist.Sort();
                    WriteHeading(outfile, "Duplicate Device IDs  (Same Device Object ID, different BACnet_Address)", "-");
                    foreach (BACnetMonitor dev in monitoredDeviceList)
                    {
                        try
                        {
                            if (dev.BACnetNodeBeingMonitored is BACnetDevice)
                            {
                                // A linear search through the saved list, so this pass makes on
                                // the order of n squared comparisons for n devices.
                                BACnetMonitor savedev = savelist.Find(d => d.EqualsID(dev));
                                if (savedev != null)
                                {
                                    outfile.WriteLine("Duplicate Device Instance detected. ID: " + ((BACnetObject)savedev.bacnetDeviceObject).propObjectID?.ToString());
                                    outfile.WriteLine("   First Device:");
                                    WriteDeviceDetails(outfile, savedev, 6);
                                    outfile.WriteLine("   Second Device:");
                                    WriteDeviceDetails(outfile, dev, 6);
                                    outfile.WriteLine("");
                                }
                                else
                                {
                                    savelist.Add(dev);
                                }
                            }
                        }
                        catch (Exception Ex)
                        {
                            Reports.MessagePanic("m2728", Ex);
                            outfile.WriteLine("m2729 - {0}", Ex);
                        }
                    }

                    WriteHeading(outfile, "Duplicate BACnet_Addresses  (Different Device Object ID, same BACnet_Address)", "-");
                    foreach (BACnetMonitor dev in monitoredDeviceList)
                    {
                        try
                        {
                            if (dev.duplicateBACnetAddresses.Count() > 0)
                            {
                                // The cast to BACnetRoute throws if the route is of another type.
                                // The catch records the exception in the report and continues with
                                // the next monitor.
                                outfile.WriteLine("Duplicate BACnet_Address detected. BACnet_Address: " + ((BACnetRoute)dev.BACnetNodeBeingMonitored.bacnetRoute).bacnetAddress?.ToString());
                                outfile.WriteLine("   Device:");
                                WriteDeviceDetails(outfile, dev, 6);
                                outfile.WriteLine("   Device Object IDs seen for this device:");
                                foreach (BACnetDatatypeObjectIdentifier objID in dev.duplicateBACnetAddresses)
                                {
                                    outfile.WriteLine("      " + objID);
                                }
                                outfile.WriteLine("");
                            }
                            else
                            {
                                savelist.Add(dev);
                            }
                        }
                        catch (Exception Ex)
                        {
                            Reports.MessagePanic("m2730", Ex);
                            outfile.WriteLine("m2731 - {0}", Ex);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Finds devices that share an object name. The first device with each name is remembered,
        /// and each later one is printed as a First/Second pair against it. Devices without a name
        /// are skipped, and names are compared with the name property's Equals.
        /// </summary>
        public static void ReportDuplicateDeviceNames(List<BACnetMonitor> monitoredDeviceList, string filename)
        {
            lock (monitoredDeviceList)
            {
                using (StreamWriter outfile = new StreamWriter(filename, false, System.Text.Encoding.UTF8))
                {
                    WriteHeading(outfile, "BACnet Duplicate Device Names Report", "=");
                    outfile.WriteLine("Total devices " + monitoredDeviceList.Count.ToString());
                    outfile.WriteLine();
                    List<BACnetMonitor> listOfExistingDevices = new List<BACnetMonitor>();
                    listOfExistingDevices.Sort();
                    foreach (BACnetMonitor dev in monitoredDeviceList)
                    {
                        try
                        {
                            if (dev.BACnetNodeBeingMonitored is BACnetDevice)
                            {
                                BACnetDevice tdevice = (BACnetDevice)dev.BACnetNodeBeingMonitored;
                                if (tdevice.bacnetDeviceObject.propObjectName != null)
                                {
                                    // Only BACnetDevice monitors are ever added to the list, so
                                    // the cast in the predicate holds for every remembered entry.
                                    // A device with no device object throws at the null check
                                    // above and is reported by the catch.
                                    BACnetMonitor savedev = listOfExistingDevices.Find(d => tdevice.bacnetDeviceObject.propObjectName.Equals(((BACnetDevice)d.BACnetNodeBeingMonitored).bacnetDeviceObject.propObjectName));

                                    if (savedev != null)
                                    {
                                        outfile.WriteLine("Duplicate Device Name detected. " + tdevice.bacnetDeviceObject?.propObjectName?.ToString());
                                        outfile.WriteLine("   First Device:");
                                        WriteDeviceDetails(outfile, savedev, 6);
                                        outfile.WriteLine("   Second Device:");
                                        WriteDeviceDetails(outfile, dev, 6);
                                        outfile.WriteLine("");
                                    }
                                    else
                                    {
                                        listOfExistingDevices.Add(dev);
                                    }
                                }
                            }
                        }
                        catch (Exception Ex)
                        {
                            Reports.MessagePanic("m2661", Ex);
                            outfile.WriteLine("m2662 - {0}", Ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes one file per broadcast type. It shows the site total, then every monitor that
        /// sent this type, busiest first by weighted hourly rate, each followed by any further
        /// per-detail rates. A failure anywhere is reported once and ends the report.
        /// </summary>
        public static void ReportBroadcasts(List<BACnetMonitor> monitoredDeviceList, GBT broadcastType, string filePath)
        {
            string report = "BSA Broadcast Stats - " + broadcastType;
            // The file name is "BSA Broadcast Stats - " plus the type's text plus .txt inside
            // filePath, so a second call for the same type overwrites the earlier file.
            string filename = Path.Combine(filePath, report) + ".txt";
            // The rate is right-aligned in 8 characters with one decimal, followed by a 6-wide
            // count column and then a label.
            string formatString = "      {0,8:f1}/hr {1,6} - {2}";
            try
            {
                lock (monitoredDeviceList)
                {
                    using (StreamWriter outfile = new StreamWriter(filename, false, System.Text.Encoding.UTF8))
                    {
                        WriteHeading(outfile, report, "=");
                        outfile.WriteLine();
                        WriteHeading(outfile, string.Format("Total Stats for {0}", broadcastType), "-");
                        BroadcastStat siteStat = SiteAnalyzers.siteBroadcastStats.GetStat(broadcastType);
                        // The count column prints the stored count plus one, here and for each
                        // device and detail line below.
                        outfile.WriteLine(formatString, siteStat.weightedMovingAverage.perHour, siteStat.weightedMovingAverage.count + 1, broadcastType);

                        outfile.WriteLine();
                        WriteHeading(outfile, string.Format("Individual Stats for {0}", broadcastType), "-");
                        outfile.WriteLine();
                        List<Tuple<BACnetMonitor, BroadcastStat>> list = new List<Tuple<BACnetMonitor, BroadcastStat>>();
                        foreach (BACnetMonitor monitor in monitoredDeviceList)
                        {
                            BroadcastStat broadcastStat = BroadcastStat.GetStat(monitor, broadcastType);
                            // Monitors with no recorded broadcasts of this type are left out
                            // entirely.
                            if (broadcastStat.weightedMovingAverage.count == 0)
                            {
                                continue;
                                // We are not interested in this device
                            }
                            // Pairs are collected first so they can be sorted by rate before
                            // writing. The sort below compares q with p, which gives descending
                            // order, so a device at 120/hr comes before one at 30/hr.
                            list.Add(new Tuple<BACnetMonitor, BroadcastStat>(monitor, broadcastStat));
                        }
                        // Now sort
                        list.Sort((p, q) => q.Item2.weightedMovingAverage.perHour.CompareTo(p.Item2.weightedMovingAverage.perHour));
                        // Now report 
                        foreach (Tuple<BACnetMonitor, BroadcastStat> tupel in list)
                        {
                            WriteDeviceDetails(outfile, tupel.Item1);
                            outfile.WriteLine(formatString, tupel.Item2.weightedMovingAverage.perHour, tupel.Item2.weightedMovingAverage.count + 1, broadcastType);
                            List<FurtherDetail> fds =tupel.Item2.furtherDetails;
                            if (fds.Count > 0)
                            {
                                WriteHeading(outfile, "Further Details", "-");
                                // The further-detail list is sorted in place, which reorders the
                                // stat's own list.
                                fds.Sort();
                                foreach (FurtherDetail fd in fds)
                                {
                                    outfile.WriteLine(formatString, fd.weightedAverage.perHour, fd.weightedAverage.count + 1, fd.detail);
                                }
                            }
                            outfile.WriteLine();
                            outfile.WriteLine();
                        }

                    }
                }
            }
            catch (Exception Ex)
            {
                Reports.MessagePanic("m2530", Ex);
            }

        }
        /// <summary>
        /// Lists each network-number agent whose configured flag is exactly 1 but whose reported
        /// network number differs from the localNN setting, and writes "None" if no agent
        /// qualifies. localNN is parsed from settings for each configured agent, and a parse
        /// failure is not caught in this method.
        /// </summary>
        public static void ReportProblems(List<BACnetMonitor> monitoredDeviceList, BACnetManager bacnetManager, string filename)
        {
            lock (monitoredDeviceList)
            {
                using (StreamWriter outfile = new StreamWriter(filename, false, System.Text.Encoding.UTF8))
                {
                    WriteHeading(outfile, "BACnet Problem Report", "=");
                    outfile.WriteLine("Total devices " + monitoredDeviceList.Count.ToString());
                    outfile.WriteLine();
                    bool somethingToReport = false;

                    WriteHeading(outfile, "Incorrect 'network-number-is' messages", "-");
                    List<NetworkNumberAgent> secondList = new List<NetworkNumberAgent>(bacnetManager.listOfNetworkNumberAgents);
                    secondList.Sort((x, y) => x.CompareTo(y));
                    foreach (NetworkNumberAgent nna in secondList)
                    {
                        if (nna.configured == 1)
                        {
                            if (nna.networkNumber != int.Parse(Properties.Settings.Default.localNN))
                            {
                                somethingToReport = true;
                                outfile.WriteLine("   Device at [{0}], with configured NN, reports NN is [{1}] instead of [{2}]", nna.macAddress, nna.networkNumber, Properties.Settings.Default.localNN);
                            }
                        }
                    }
                    if (!somethingToReport)
                    {
                        outfile.WriteLine("   None");
                    }

                } // report
            }
        }

        /// <summary>
        /// Gathers vendor, model, firmware and protocol revision from each device that has a vendor
        /// ID into a new VendorDeviceControl through SubmitDevice. It then writes two JSON files
        /// into fileDirectory: the shared deviceLibrary and the list collected here. The names are
        /// appended to fileDirectory by plain concatenation, so it must already end with a
        /// directory separator.
        /// </summary>
        public static void ReportVendorModelVersion(List<BACnetMonitor> monitoredDeviceList, string fileDirectory)
        {
            lock (monitoredDeviceList)
            {
                DeviceKnowledgebase.VendorDeviceControl ourlist = new DeviceKnowledgebase.VendorDeviceControl();
                foreach (BACnetMonitor dev in monitoredDeviceList)
                {
                    try
                    {
                        if (dev.BACnetNodeBeingMonitored.isDevice)
                        {
                            BO_DeviceObject devObj = ((BACnetDevice)dev.BACnetNodeBeingMonitored).bacnetDeviceObject;
                            // Devices with no vendor ID are skipped, because the integer vendor ID
                            // is the first SubmitDevice argument.
                            if (devObj.vendorID == null)
                            {
                                Reports.MessageTodo("m2531");
                                continue;
                            }
                            string model2 = devObj.FindProperty(PROPERTY_ID.PROP_MODEL_NAME)?.ToString();
                            // BVersion receives the vendor name property and is passed as the
                            // second SubmitDevice argument.
                            string BVersion = devObj.FindProperty(PROPERTY_ID.PROP_VENDOR_NAME)?.ToString();
                            string firmwareVersion = devObj.FindProperty(PROPERTY_ID.PROP_FIRMWARE_REVISION)?.ToString();
                            // A missing property gives null through ?., so model, firmware and
                            // protocol revision may each be null when submitted.
                            uint? bprl = devObj.FindProperty(PROPERTY_ID.PROP_PROTOCOL_REVISION)?.ToUInt();

                            // The cast to BACnetPropertyWithSingleValue throws if vendorID is
                            // another kind of property. That device is then reported by the catch
                            // and left out.
                            ourlist.SubmitDevice((int)((BACnetPropertyWithSingleValue)devObj.vendorID).value.ToInt(), BVersion, model2, firmwareVersion, bprl);
                        }
                    }
                    catch (Exception Ex)
                    {
                        Reports.MessagePanic("m2733", Ex);
                    }
                }

                // write the devices out
                try
                {
                    // Both writes share one try, so if the first write fails the second is not
                    // attempted.
                    DeviceKnowledgebase.VendorDeviceControl.WriteKnowledgeBase(DeviceKnowledgebase.staticsForDeviceKnowledgebase.deviceLibrary, fileDirectory+"BACnet Model Information.json");
                    DeviceKnowledgebase.VendorDeviceControl.WriteKnowledgeBase(ourlist.ourlist, fileDirectory + "BSA Version Report.json");
                }
                catch( Exception Ex)
                {
                    Reports.MessagePanic("m2386", Ex);
                }

            }  // lock
        }

        /// <summary>
        /// For BBMDs serving the same subnet, collects every peer endpoint from their broadcast
        /// tables, ignoring each BBMD's entry for itself, and flags any endpoint seen a second
        /// time. If A holds {A, C} and B holds {B, C}, then C is flagged once. A single table that
        /// lists C twice is flagged too.
        /// </summary>
        private static void CheckNoDuplicateBBMDentries(List<BACnetMonitor> cooperatingBBMDs, StreamWriter outfile)
        {
            outfile.WriteLine("    This subnet has multiple BBMDs allocated to it. Making SURE that there are no duplicate BBMD Table entries.");
            List<myIPEndPoint> listOfBBMDaddresses = new List<myIPEndPoint>();
            foreach (BACnetMonitor dev in cooperatingBBMDs)
            {
                foreach (BDTentry bdt in dev.BACnetNodeBeingMonitored.broadcastDistributionTable)
                {
                    try
                    {
                        // Is it me?
                        if (((BACnetMACaddressIPEP)((BACnetRoute)dev.BACnetNodeBeingMonitored.bacnetRoute).bacnetAddress.mac).value.Equals(bdt.ipEndPoint))
                        {
                            // A BBMD's own entry is expected in its table, so it is skipped before
                            // the duplicate check. The cast throws for a non-IP MAC, which is
                            // reported for that entry alone.
                            continue;
                        }
                        // Contains uses the Equals of myIPEndPoint, so the same endpoint appearing
                        // in two tables is treated as a match.
                        if (listOfBBMDaddresses.Contains(bdt.ipEndPoint))
                        {
                            outfile.WriteLine(string.Format("NEEDS IMMEDIATE ATTENTION: There is a duplicate entry in cooperating BBMDS, IP Address {0} appears in more than one BBMD", bdt.ipEndPoint));
                        }
                        else
                        {
                            listOfBBMDaddresses.Add(bdt.ipEndPoint);
                        }
                    }
                    catch (Exception Ex)
                    {
                        Reports.MessagePanic("m2663", Ex);
                    }
                }
            }
        }

        /// <summary>
        /// Analyses BBMD configuration in stages. It first shows which BBMDs each subnet holds and
        /// which nodes have a configured (non-empty) or empty broadcast table. It then checks every
        /// table entry of each configured BBMD against known peers and dumps missing references per
        /// BBMD. Finally, a per-subnet check confirms each active subnet has a configured BBMD and
        /// is referenced by its peers. Nodes whose broadcast table is null count as non-BBMDs and
        /// appear in no list.
        /// </summary>
        public static void ReportBBMDsTxt(List<BACnetMonitor> monitoredDeviceList, SubnetControl subnetControl, string filename)
        {
            lock (monitoredDeviceList)
            {
                using (StreamWriter outfile = new StreamWriter(filename, false, System.Text.Encoding.UTF8))
                {
                    WriteHeading(outfile, Application.ProductName + " Report - BBMD Analysis", "=");
                    List<BACnetMonitor> listoactiveBBMD = new List<BACnetMonitor>();
                    List<BACnetMonitor> listofinactiveBBMD = new List<BACnetMonitor>();
                    bool bbmdsPresentInSharedSubnet = false;

                    List<Subnet> refListSubnets = new List<Subnet>(subnetControl.subnets);
                    refListSubnets.Sort();  // defined by order of report
                    // A second copy from which subnets are removed as BBMDs are matched to them,
                    // so the missing-entry dump below runs at most once per subnet.
                    List<Subnet> refListSubnets2 = new List<Subnet>(refListSubnets);
                    foreach (Subnet subnet in refListSubnets)
                    {
                        // Any subnet whose monitor list has more than one entry sets the
                        // shared-subnet warning.
                        if (subnet.monitorlist.Count > 1) bbmdsPresentInSharedSubnet = true;
                        foreach (BACnetMonitor dev in subnet.monitorlist)
                        {
                            outfile.WriteLine(string.Format("Subnet [{0}] contains BBMD [{1}]", subnet, dev));
                        }
                    }
                    outfile.WriteLine("");
                    outfile.WriteLine("");


                    if (bbmdsPresentInSharedSubnet)
                    {
                        outfile.WriteLine("Needs attention: Multiple BBMDs in a single subnet");
                        outfile.WriteLine("");
                        outfile.WriteLine("");
                    }

                    // Build list of active BBMDs
                    foreach (BACnetMonitor dev in monitoredDeviceList)
                    {
                        // A null table means the node is not a BBMD, an empty table means a BBMD
                        // with nothing configured, and a non-empty table means a configured BBMD.
                        if (dev.BACnetNodeBeingMonitored.broadcastDistributionTable != null)
                        {        // see if the BBMD is configured
                            if (dev.BACnetNodeBeingMonitored.broadcastDistributionTable.Count > 0)
                            {
                                listoactiveBBMD.Add(dev);
                            }
                            else
                            {
                                listofinactiveBBMD.Add(dev);
                            }
                        }
                    }

                    outfile.WriteLine("BBMD Devices which are configured. Count=" + listoactiveBBMD.Count.ToString());
                    outfile.WriteLine("");
                    foreach (BACnetMonitor dev in listoactiveBBMD)
                    {
                        outfile.WriteLine("    " + dev.BACnetNodeBeingMonitored.bacnetRoute.bacnetAddress.mac);
                    }
                    outfile.WriteLine("");
                    outfile.WriteLine("");

                    outfile.WriteLine("BBMD Devices which are not configured. Count=" + listofinactiveBBMD.Count.ToString());
                    outfile.WriteLine("");

                    foreach (BACnetMonitor dev in listofinactiveBBMD)
                    {
                        outfile.WriteLine("    " + dev.BACnetNodeBeingMonitored.bacnetRoute.bacnetAddress.mac);
                    }
                    outfile.WriteLine("");
                    outfile.WriteLine("");


                    outfile.WriteLine();
                    WriteHeading(outfile, "BBMD table analysis", "-");

                    // Only configured BBMDs are analysed entry by entry. Each device's lock is
                    // held while its table is copied and printed.
                    foreach (BACnetMonitor dev in listoactiveBBMD)
                    {
                        lock (dev)
                        {
                            if (dev.BACnetNodeBeingMonitored.broadcastDistributionTable != null)
                            {        // see if the BBMD was configured
                                try
                                {
                                    WriteDeviceDetails(outfile, dev);
                                    List<BDTentry> listBDT = new List<BDTentry>(dev.BACnetNodeBeingMonitored.broadcastDistributionTable);
                                    try
                                    {
                                        // If the sort fails, the failure is reported and the
                                        // unsorted copy is still printed.
                                        listBDT.Sort();
                                    }
                                    catch (Exception Ex)
                                    {
                                        Reports.MessagePanic("m1268 - sort failed", Ex);
                                    }
                                    foreach (BDTentry line in listBDT)
                                    {
                                        string outline = String.Format("      {0,-21} : {1,-15}", line.ipEndPoint, line.broadcastMask);
                                        // An entry whose address equals the BBMD's own IP is
                                        // marked Self, regardless of port or mask. A non-IP MAC on
                                        // the BBMD throws here, and the catch writes the exception
                                        // after the lines already printed.
                                        if (((System.Net.IPEndPoint)line.ipEndPoint).Address.Equals(((System.Net.IPEndPoint)((BACnetMACaddressIPEP)dev.bacnetRoute.bacnetAddress.mac).ipEndPoint).Address))
                                        {
                                            outline += "            Self";
                                        }
                                        else if (!line.broadcastMask.Equals(IPAddress.Parse("255.255.255.255"))) // not the typical case
                                        {
                                            outline += string.Format("            Warning: This is a one-hop entry. This site does not support one-hop BBMD entries.");
                                        }
                                        else
                                        {
                                            // Looks up a monitored node at this entry's endpoint
                                            // to judge whether a real BBMD sits there.
                                            BACnetMonitor devBBMD = BACnetMonitor.Find(monitoredDeviceList, (System.Net.IPEndPoint)line.ipEndPoint);
                                            // Now, see what is configured on it.
                                            bool goodBBMD = false;
                                            if (devBBMD != null)
                                            {
                                                // A peer counts as found when it was not created by
                                                // a BDT or FDT probe, when it has answered at least
                                                // once, or when its device object reports a model
                                                // name.
                                                if (devBBMD.origin != MonitorOrigin.bdtProbe && devBBMD.origin != MonitorOrigin.fdtProbe)
                                                {
                                                    // configured with BDT
                                                    goodBBMD = true;
                                                }
                                                else
                                                {
                                                    if (devBBMD.critStats.responses != 0)
                                                    { // it has responded to another probe
                                                        goodBBMD = true;
                                                    }
                                                    else
                                                    {
                                                        if (devBBMD?.bacnetDeviceObject?.modelName != null)
                                                        {
                                                            goodBBMD = true;
                                                        }
                                                    }
                                                }
                                            }
                                            // Pads between the mask column and the verdict text.
                                            outline += @"    ";
                                            if (goodBBMD)
                                            {
                                                // Find details of this device and show the vendor
                                                string vendorAbbrev = null;
                                                // devBBMD is non-null here, because goodBBMD is set
                                                // only inside the devBBMD != null branch.
                                                BACnetProperty vendProperty = devBBMD.bacnetDeviceObject?.FindProperty(PROPERTY_ID.PROP_VENDOR_IDENTIFIER);
                                                if (vendProperty != null)
                                                {
                                                    BACnetPropertyVendorIdentifier BACnetPropertyVendorIdentifier = vendProperty as BACnetPropertyVendorIdentifier;
                                                    if (BACnetPropertyVendorIdentifier != null)
                                                    {
                                                        vendorAbbrev = BACnetPropertyVendorIdentifier.ToString4LA();
                                                    }
                                                    else
                                                    {
                                                        // A vendor property of an unexpected type is
                                                        // reported, and the column is padded as if no vendor
                                                        // were known.
                                                        Reports.MessagePanic("mxxxx - " + devBBMD);
                                                    }
                                                }
                                                if (vendorAbbrev != null)
                                                {
                                                    // The vendor abbreviation is shown in parentheses,
                                                    // padded to 5 characters. Without one, five spaces
                                                    // keep the following text in the same column.
                                                    outline += String.Format("{0,-5}", "(" + vendorAbbrev + ")");
                                                }
                                                else
                                                {
                                                    outline += "     ";
                                                }
                                                // A found peer that was polled but never answered is
                                                // reported as unreachable. Otherwise, a peer with an
                                                // empty or null table is reported as unconfigured,
                                                // and a reachable configured peer adds nothing after
                                                // the vendor.
                                                if (devBBMD.critStats.tries > 0 && devBBMD.critStats.responses == 0)
                                                {
                                                    if (devBBMD.origin == MonitorOrigin.import)
                                                    {
                                                        outline += string.Format("Imported BBMD for this is unreachable.");
                                                    }
                                                    else
                                                    {
                                                        outline += string.Format("A BBMD for this is unreachable.");
                                                    }
                                                }
                                                else if (devBBMD.BACnetNodeBeingMonitored.broadcastDistributionTable == null || devBBMD.BACnetNodeBeingMonitored.broadcastDistributionTable.Count == 0)
                                                {
                                                    outline += string.Format("   An unconfigured BBMD has been found for this entry.");
                                                }
                                            }
                                            else
                                            {
                                                outline += @"        ";
                                                outline += string.Format("A BBMD has not been found for this entry.");
                                            }
                                        }
                                        outfile.WriteLine(outline);
                                    }
                                    outfile.WriteLine("");
                                }
                                catch (Exception Ex)
                                {
                                    Reports.MessagePanic("m2542", Ex);
                                    outfile.WriteLine("{0}", Ex);
                                }
                            }
                        }
                        // Now see if this device is on a subnet, and remove that subnet from the list 
                        Subnet subnet2RemoveFromList = null;
                        // All remaining subnets are walked without breaking, so when the BBMD's IP
                        // lies in several, the last one in sorted order is removed.
                        foreach (Subnet subnet in refListSubnets2)
                        {
                            try
                            {
                                if (dev.bacnetRoute?.bacnetAddress.mac is BACnetMACaddressIPEP)
                                {
                                    IPAddress ipaddr = ((System.Net.IPEndPoint)((BACnetMACaddressIPEP)dev.bacnetRoute.bacnetAddress.mac).value).Address;
                                    if (subnet.onSubnet(ipaddr))
                                    {
                                        subnet2RemoveFromList = subnet;
                                        // Continue iterating
                                    }
                                }
                            }
                            catch (Exception Ex)
                            {
                                Reports.MessagePanic("m2765", Ex);
                            }
                        }
                        // Only the first configured BBMD matched to each subnet gets a
                        // missing-entry dump, because the subnet is removed from refListSubnets2
                        // immediately afterwards. DumpMissingEntries receives a one-item list
                        // holding just that BBMD.
                        if (subnet2RemoveFromList != null)
                        {
                            refListSubnets2.Remove(subnet2RemoveFromList);
                            List<BACnetMonitor> copyOneDevice = new List<BACnetMonitor>();
                            copyOneDevice.Add(dev);  // In case there is something to do.
                            DumpMissingEntries(outfile, copyOneDevice, listoactiveBBMD, subnetControl, "BBMD", "BDT Entry");
                            outfile.WriteLine("");
                        }
                    }
                    // Reports peers found here
                    outfile.WriteLine();
                    WriteHeading(outfile, "IP Subnet Check (Ensuring there is an active BBMD allocated to each active IP Subnet)", "-");

                    // Only active subnets are checked. Each gets its configured BBMDs, its
                    // empty-table BBMDs, a verdict, a duplicate-entry check when more than one
                    // BBMD is configured, and a dump of the peers and subnets its BBMDs do not
                    // reference.
                    foreach (Subnet subnet in subnetControl.subnets)
                    {
                        if (!subnet.activeInConfig) continue;

                        outfile.WriteLine(string.Format("Subnet {0}:", subnet));
                        List<BACnetMonitor> BBMDsToConsider = new List<BACnetMonitor>();
                        outfile.WriteLine("   Configured BBMDs:");
                        foreach (BACnetMonitor dev in listoactiveBBMD)
                        {
                            try
                            {
                                if (dev.bacnetRoute?.bacnetAddress.mac is BACnetMACaddressIPEP)
                                {
                                    IPAddress ipaddr = ((System.Net.IPEndPoint)((BACnetMACaddressIPEP)dev.bacnetRoute.bacnetAddress.mac).value).Address;
                                    if (subnet.onSubnet(ipaddr))
                                    {
                                        BBMDsToConsider.Add(dev);
                                        outfile.WriteLine(string.Format("      BBMD: [{0}]", dev));
                                    }
                                }
                            }
                            catch (Exception Ex)
                            {
                                Reports.MessagePanic("m1390", Ex);
                            }
                        }
                        if (BBMDsToConsider.Count == 0)
                        {
                            outfile.WriteLine(string.Format("      None"));
                        }
                        outfile.WriteLine("   Unconfigured BBMDs:");
                        int unconfiguredOnSubnet = 0;
                        foreach (BACnetMonitor dev in listofinactiveBBMD)
                        {
                            try
                            {
                                if (dev.bacnetRoute?.bacnetAddress.mac is BACnetMACaddressIPEP)
                                {
                                    IPAddress ipaddr = ((System.Net.IPEndPoint)((BACnetMACaddressIPEP)dev.bacnetRoute.bacnetAddress.mac).value).Address;
                                    if (subnet.onSubnet(ipaddr))
                                    {
                                        unconfiguredOnSubnet++;
                                        outfile.WriteLine(string.Format("      BBMD: [{0}]", dev));
                                    }
                                }
                            }
                            catch (Exception Ex)
                            {
                                Reports.MessagePanic("m1550", Ex);
                            }
                        }
                        if (unconfiguredOnSubnet == 0)
                        {
                            outfile.WriteLine("      None");
                        }
                        outfile.WriteLine();
                        if (BBMDsToConsider.Count == 0)
                        {
                            outfile.WriteLine(string.Format("    This subnet needs attention: There is no reachable, or configured, BBMD allocated to it."));
                            outfile.WriteLine();
                        }
                        else if (BBMDsToConsider.Count > 1)
                        {
                            // Two or more configured BBMDs share this subnet, so their tables are
                            // also checked for peers listed by more than one of them.
                            outfile.WriteLine(string.Format("    There are multiple active BBMDs supporting this subnet. This is valid, but hard to maintain. Consolidate if possible."));
                            outfile.WriteLine();
                            CheckNoDuplicateBBMDentries(BBMDsToConsider, outfile);
                        }

                        // Runs for every active subnet even when BBMDsToConsider is empty. In that
                        // case nothing is struck off, so every configured BBMD is listed, followed
                        // by the active subnets that hold none of them.
                        DumpMissingEntries(outfile, BBMDsToConsider, listoactiveBBMD, subnetControl, "IP Subnet", "BBMD");
                        outfile.WriteLine();
                    }

                }  // file WriteHeading
            }  // lock
        }

        /// <summary>
        /// Lists each node with a non-empty foreign device table, giving each entry's address and
        /// time-to-live. Nodes with a null or empty table are omitted, and a failure in one node is
        /// reported and skipped.
        /// </summary>
        public static void ReportFDTsTxt(List<BACnetMonitor> monitoredDeviceList, SubnetControl subnetControl, string filename)
        {
            lock (monitoredDeviceList)
            {
                using (StreamWriter outfile = new StreamWriter(filename, false, System.Text.Encoding.UTF8))
                {
                    WriteHeading(outfile, Application.ProductName + " Report - FDT Analysis", "=");
                    outfile.WriteLine();

                    foreach (BACnetMonitor dev in monitoredDeviceList)
                    {
                        try
                        {
                            if (dev.BACnetNodeBeingMonitored.foreignDeviceTable != null)
                            {        // see if the BBMD was configured
                                if (dev.BACnetNodeBeingMonitored.foreignDeviceTable.Count > 0)
                                {
                                    outfile.WriteLine("BBMD with FDT entries :" + dev);

                                    foreach (FDTentry line in dev.BACnetNodeBeingMonitored.foreignDeviceTable)
                                    {
                                        outfile.WriteLine(string.Format("   {0,-15}   TTL:{1}", line.ipAddr, line.time_to_live));
                                    }
                                    outfile.WriteLine();
                                }
                            }
                        }
                        catch (Exception Ex)
                        {
                            Reports.MessagePanic("m1853", Ex);
                        }
                    }
                }  // file WriteHeading
            } // lock
        }

        // Special report - devices identified --- not in import list
        public static void ReportDiscoveriesNotImports(List<BACnetMonitor> monitoredDeviceList, string filename)
        {
            lock (monitoredDeviceList)
            {
                using (StreamWriter outfile = new StreamWriter(filename, false, System.Text.Encoding.UTF8))
                {
                    WriteHeading(outfile, Application.ProductName + " Report - Devices that were not imported, but subsequently discovered", "=");
                    // Without an import there is nothing to compare against, so only the
                    // explanation is written. Returning from inside the using block still closes
                    // the file and releases the lock.
                    if (Config.importDone == false)
                    {
                        outfile.WriteLine("There was no imported device list, so this report does not make sense to complete.");
                        return;
                    }
                    foreach (BACnetMonitor dev in monitoredDeviceList)
                    {
                        try
                        {
                            // Every monitor whose origin is not the import is listed, whatever its
                            // other origin.
                            if (dev.origin != MonitorOrigin.import)
                            {
                                WriteDeviceDetails(outfile, dev);
                                outfile.WriteLine("");
                                outfile.WriteLine("");
                            }
                        }
                        catch (Exception Ex)
                        {
                            Reports.MessagePanic("m2387", Ex);
                            outfile.WriteLine("{0}", Ex);
                        }
                    }
                }  // file WriteHeading
            }  // lock
        }

        /// <summary>
        /// Works out which peers and subnets the given BBMDs' broadcast tables fail to reference.
        /// It starts from every configured BBMD and every active subnet. It strikes off each BBMD
        /// whose endpoint appears in a supporting table, and the subnet holding each entry's
        /// address, then prints what remains. For each unreferenced BBMD its subnet is also struck
        /// off, so that subnet is not listed twice. With S1 holding A, S2 holding B and S3 none, if
        /// A's table is {A, B}, only S3 is printed.
        /// </summary>
        private static void DumpMissingEntries(StreamWriter outfile,
                                                List<BACnetMonitor> bbmdsSupportingSubnet,
                                                List<BACnetMonitor> activeBBMDs,
                                                SubnetControl subnetControl,
                                                string titleHelp,
                                                string titleHelp2
                                                )
        {
            try
            {
                List<BACnetMonitor> bbmdsNotResponding = new List<BACnetMonitor>(activeBBMDs);
                List<Subnet> subnetsWithoutReferencingBBMD = new List<Subnet>();

                foreach (Subnet subnet in subnetControl.subnets)
                {
                    if (subnet.activeInConfig) subnetsWithoutReferencingBBMD.Add(subnet);                    // clone ip addresses
                }

                // Working out what's missing is the aim
                //  Start by removing all devices and IP addresses that are discovered
                foreach (BACnetMonitor responding in bbmdsSupportingSubnet)
                {
                    foreach (BDTentry bbmd in responding.BACnetNodeBeingMonitored.broadcastDistributionTable)
                    {
                        // A BBMD's own entry matches itself, so a BBMD that lists itself is struck
                        // off like any referenced peer. The cast throws for a non-IP MAC and ends
                        // the whole dump through the outer catch.
                        BACnetMonitor matching = bbmdsNotResponding.Find(p => ((BACnetMACaddressIPEP)((BACnetRoute)p.BACnetNodeBeingMonitored.bacnetRoute).bacnetAddress.mac).value.Equals(bbmd.ipEndPoint));
                        if (matching != null)
                        {
                            bbmdsNotResponding.Remove(matching);
                        }
                        // Entries are matched to subnets by address alone, so an entry outside
                        // every active subnet removes nothing.
                        RemoveIPAddressFromSubnetReferenceList(subnetsWithoutReferencingBBMD, ((System.Net.IPEndPoint)bbmd.ipEndPoint).Address);
                    }
                }

                // What is left is the missing devices and networks. Report them below

                if (bbmdsNotResponding.Count > 0)
                {
                    outfile.WriteLine("    This {0} is missing at least one {1} pointing to the following peer BBMDs:", titleHelp, titleHelp2);
                    foreach (BACnetMonitor dev in bbmdsNotResponding)
                    {
                        outfile.WriteLine(string.Format("       {0}", dev.BACnetNodeBeingMonitored.bacnetRoute.bacnetAddress.mac));
                        RemoveMonitorFromSubnetReferenceList(subnetsWithoutReferencingBBMD, dev);
                    }
                    outfile.WriteLine("");
                }
                if (subnetsWithoutReferencingBBMD.Count > 0)
                {
                    outfile.WriteLine("    This {0} is missing at least one {1} pointing to the following Subnets", titleHelp, titleHelp2);
                    foreach (Subnet subnet in subnetsWithoutReferencingBBMD)
                    {
                        outfile.WriteLine(string.Format("       {0,-15} {1,-15} {2}", subnet.network, subnet.netmask, subnet.comment));
                    }
                }
            }
            catch (Exception Ex)
            {
                Reports.MessagePanic("m2074", Ex);
            }
        }

        /// <summary>
        /// Removes only the first subnet containing the address; if none contains it, the list is
        /// unchanged. Exceptions from onSubnet are reported and swallowed.
        /// </summary>
        private static void RemoveIPAddressFromSubnetReferenceList(List<Subnet> subnetReferenceList, IPAddress ipaddr)
        {
            try
            {
                Subnet matchingSubnet = subnetReferenceList.Find(p => p.onSubnet(ipaddr));
                if (matchingSubnet != null)
                {
                    subnetReferenceList.Remove(matchingSubnet);
                }
            }
            catch (Exception Ex)
            {
                Reports.MessagePanic("m2532 - Well that failed", Ex);

            }
        }
        /// <summary>
        /// Strikes off the subnet holding a BBMD's IP. A non-IP MAC is reported, and nothing is
        /// removed.
        /// </summary>
        private static void RemoveMonitorFromSubnetReferenceList(List<Subnet> subnetReferenceList, BACnetMonitor dev)
        {
            try
            {
                BACnetMACaddressIPEP ipep = ((BACnetRoute)dev.BACnetNodeBeingMonitored.bacnetRoute).bacnetAddress.mac as BACnetMACaddressIPEP;
                if (ipep == null)
                {
                    Reports.MessagePanic("m1061 Did not expect BBMD to have incorrect mac:" + dev.BACnetNodeBeingMonitored.bacnetRoute);
                }
                else
                {
                    RemoveIPAddressFromSubnetReferenceList(subnetReferenceList, ((System.Net.IPEndPoint)ipep.ipEndPoint).Address);
                }
            }
            catch (Exception Ex)
            {
                Reports.MessagePanic("m1066 - Well that failed", Ex);

            }
        }
        // remote routers are routers where there are routers between this monitor and the router - but non transitive remote routers are not discovers
        private static IEnumerable<BACnetMonitor> RemoteRouters(List<BACnetMonitor> monitoredDeviceList, int hops)
        {
            // Matches routers whose route hopcount equals 256 minus hops, so hops 1 selects
            // hopcount 255 and hops 3 selects 253. Because this is an iterator, the range check on
            // hops runs only when enumeration starts, not when the method is called.
            if (hops == 0 || hops > 254) throw new ProgrammingException("m2148 - Hopcount of 0 is not a remote Router");
            foreach (BACnetMonitor dev in monitoredDeviceList)
            {
                if (dev.BACnetNodeBeingMonitored.isRouter)
                {
                    if (dev.BACnetNodeBeingMonitored.bacnetRoute.hopcount == 256 - hops)
                    {
                        yield return dev;
                    }

                }
            }
            yield break;
        }

        /// <summary>
        /// Writes a block for each router node: device details, optionally its own and aggregated
        /// network statistics, a one-line summary per accessible network, and then each network's
        /// devices. activeOnly drops routers with no accessible networks and, when stats are on,
        /// routers whose networks gave no responses. With stats on, slowOnly and unreliableOnly
        /// drop routers whose networks are all within the thresholds. showBusyOnly keeps only
        /// routers with router-busy events and also logs them. Routers are visited in list order.
        /// </summary>
        public static void ReportRoutersTxt(List<BACnetMonitor> monitoredDeviceList,
                        string filename,
                        bool activeOnly = false,
                        bool slowOnly = false,
                        bool unreliableOnly = false,
                        bool showStats = true,
                        bool showBusyOnly = false)
        {
            lock (monitoredDeviceList)
            {
                using (StreamWriter outfile = new StreamWriter(filename, false, System.Text.Encoding.UTF8))
                {
                    // The heading names a filter, in the order slow, unreliable, busy, only when
                    // activeOnly is set. Otherwise it says only whether stats are shown, even if
                    // other filters apply.
                    if (activeOnly)
                    {
                        if (slowOnly)
                        {
                            WriteHeading(outfile, Application.ProductName + " Report - Active Router Report, slow routers only", "=");
                            WriteThresholds(outfile);
                        }
                        else if (unreliableOnly)
                        {
                            WriteHeading(outfile, Application.ProductName + " Report - Active Router Report, unreliable routers only", "=");
                            WriteThresholds(outfile);
                        }
                        else if (showBusyOnly)
                        {
                            WriteHeading(outfile, Application.ProductName + " Report - Active Router Report, busy routers only", "=");
                            WriteThresholds(outfile);
                        }
                        else
                        {
                            WriteHeading(outfile, Application.ProductName + " Report - Active Router Report", "=");
                        }

                    }
                    else
                    {
                        if (showStats)
                        {
                            WriteHeading(outfile, Application.ProductName + " Report - Router Report, all stats", "=");
                        }
                        else
                        {
                            WriteHeading(outfile, Application.ProductName + " Report - Router Report", "=");
                        }
                    }
                    outfile.WriteLine();
                    if (activeOnly)
                    {
                        outfile.WriteLine("   Active routers are those with a Routing Table that have some Accessible Networks.");
                        outfile.WriteLine("");
                    }
                    foreach (BACnetMonitor dev in monitoredDeviceList)
                    {
                        lock (dev)
                        {
                            try
                            {
                                if (dev.BACnetNodeBeingMonitored.isRouter)        // directly connected router
                                {
                                    if (showBusyOnly)
                                    {
                                        // In busy mode, routers with no router-busy events are
                                        // skipped. The remaining routers are written to the error
                                        // log as well as to the report.
                                        if (dev.critStats.routerBusy == 0)
                                        {
                                            continue;
                                        }
                                        SiteAnalyzers.LogError("Router [{0}]", dev);
                                        SiteAnalyzers.LogError("Router [{0}] router-busy-to-network events: {1}", dev.BACnetNodeBeingMonitored.bacnetRoute.bacnetAddress, dev.critStats.routerBusy);
                                    }
                                    // AccessibleNetworks is evaluated while holding the lock on
                                    // SiteAnalyzers.ourBACnetManager.accessibleNetworks. The
                                    // continue inside the lock block releases that lock before
                                    // moving on to the next router.
                                    lock (SiteAnalyzers.ourBACnetManager.accessibleNetworks)
                                    {
                                        if (activeOnly && dev.AccessibleNetworks().Count == 0) continue;
                                    }
                                    // Aggregate across all of this router's networks, filled only
                                    // when showStats is set. Without stats listNetNum stays empty,
                                    // so the summary and detail sections below print only their
                                    // titles.
                                    CritStats cstat = new CritStats();

                                    List<Tuple<ushort, CritStats>> listNetNum = new List<Tuple<ushort, CritStats>>();
                                    if (showStats)
                                    {
                                        RoutingFeatures rf = dev.BACnetNodeBeingMonitored.routingFeatures;
                                        // A router without routing features is still reported,
                                        // with a marker line and no network statistics.
                                        if (rf == null)
                                        {
                                            outfile.WriteLine("m2150 - RoutingFeatures not set.");
                                        }
                                        else
                                        {
                                            {
                                                // Each accessible network, in ascending number
                                                // order, gets its own CritStats built from every
                                                // device on that network. The same figures are then
                                                // folded into the router aggregate.
                                                List<ushort> sortNetworks = dev.AccessibleNetworks();
                                                sortNetworks.Sort();
                                                bool netIsFullyReliable = true;
                                                foreach (ushort networkNumber in sortNetworks)
                                                {
                                                    CritStats netStat = new CritStats();
                                                    // &= keeps the flag true only while every network
                                                    // passes, so one slow or unreliable network makes
                                                    // the router qualify for the filtered modes.
                                                    netIsFullyReliable &= AccumulateNetworkStats(monitoredDeviceList, netStat, networkNumber, slowOnly, unreliableOnly);
                                                    listNetNum.Add(new Tuple<ushort, CritStats>(networkNumber, netStat));
                                                    cstat.AccumulateMeasurements(netStat);
                                                }
                                                if (slowOnly | unreliableOnly)
                                                {
                                                    if (netIsFullyReliable) continue;
                                                }
                                            }
                                        }
                                        // In active mode a router is dropped when none of its
                                        // networks' devices ever responded.
                                        if (activeOnly && cstat.responses == 0)
                                        {
                                            continue;
                                        }
                                    }
                                    // Every router that passes the filters gets its device block,
                                    // without the table details.
                                    WriteDeviceDetails(outfile, dev);
                                    if (showStats)
                                    {
                                        outfile.WriteLine("Critical statistics for the Router itself:");
                                        dev.critStats.WriteCritStats(outfile, true);
                                        outfile.WriteLine(string.Format("   Router-busy-to-Network : {0}", dev.critStats.routerBusy));
                                        outfile.WriteLine("Aggregated network critical statistics");
                                        cstat.WriteCritStats(outfile, true);
                                    }
                                    outfile.WriteLine("Accessible Networks via this Router - summary");
                                    foreach (Tuple<ushort, CritStats> TU in listNetNum)
                                    {

                                        if (showStats)
                                        {
                                            // Tries are shown through ShowConsequentialOnly, which
                                            // buckets the count only for networks with no
                                            // timeouts.
                                            outfile.WriteLine(string.Format("      NN:{0,-5}   Devs: {1,-5}  Tries: {2,-5}  Timeouts: {3,-5}  Fails: {4,5:0.00}%  Worst: {5,5:0.00}%",
                                         TU.Item1, TU.Item2.count, ShowConsequentialOnly(TU.Item2.tries, TU.Item2.timeouts), TU.Item2.timeouts, TU.Item2.failsPercentage, TU.Item2.worstFailPercentage));
                                        }
                                        else
                                        {
                                            outfile.WriteLine(string.Format("      NN:{0,-5}   Devs: {1,-5}", TU.Item1, TU.Item2.count));
                                        }
                                    }
                                    outfile.WriteLine("Accessible Networks via this Router - detail");
                                    foreach (Tuple<ushort, CritStats> TU in listNetNum)
                                    {
                                        // Each network's device list comes from a full scan of the
                                        // monitor list in ReportAllDevicesOnNetwork, so the cost
                                        // grows with the number of networks times the number of
                                        // devices.
                                        outfile.WriteLine("      NN:{0,-5}", TU.Item1);
                                        ReportAllDevicesOnNetwork(monitoredDeviceList, outfile, TU.Item1, showStats);
                                        if (showStats)
                                        {
                                            outfile.WriteLine("            Devs: {0,-5}  Tries: {1,-5}  Timeouts: {2,-5}  Fails: {3:f2}%  Worst: {4,5:0.00}%"
                                                , TU.Item2.count, ShowConsequentialOnly(TU.Item2.tries, TU.Item2.timeouts), TU.Item2.timeouts, TU.Item2.failsPercentage, TU.Item2.worstFailPercentage);
                                        }
                                    }
                                    outfile.WriteLine("");
                                    outfile.WriteLine("");
                                }
                            }
                            catch (Exception Ex)
                            {
                                // An exception inside one router is reported and written into the
                                // file, then the next router is processed. Lines already written
                                // for the failing router stay in the file.
                                Reports.MessagePanic("m2543", Ex);
                                outfile.WriteLine("{0}", Ex);
                            }
                        }
                    }
                } // report
            }
        }

        /// <summary>
        /// Lists every monitor whose route is on the given network number, scanning the whole
        /// monitor list on each call. Monitors without a route are printed as Unbound on every
        /// call, so they repeat under each network listed. With stats, each line shows address,
        /// model, tries and timeouts. Devices that timed out, exceeded the latency threshold or
        /// went offline also get an offline count, fail percentage and worst latency.
        /// </summary>
        private static void ReportAllDevicesOnNetwork(List<BACnetMonitor> monitoredDeviceList, StreamWriter outfile, ushort networkNumber, bool showStats = true)
        {
            outfile.WriteLine(string.Format("           Devices:"));
            foreach (BACnetMonitor aDev in monitoredDeviceList)
            {
                if (aDev.BACnetNodeBeingMonitored.bacnetRoute == null)
                {
                    outfile.WriteLine("Unbound: {0}", aDev);
                }
                else
                {
                    if (((BACnetRoute)aDev.BACnetNodeBeingMonitored.bacnetRoute).bacnetAddress.networkNumber == networkNumber)
                    {
                        if (showStats)
                        {
                            outfile.Write(string.Format("               {0,-20}   {1,16}   Tries: {2,-5}   Tmo: {3,-5}", ((BACnetRoute)aDev.BACnetNodeBeingMonitored.bacnetRoute).bacnetAddress, BestModelToStringTruncated16(aDev), ShowConsequentialOnly( aDev.critStats.tries, aDev.critStats.timeouts), aDev.critStats.timeouts));
                            // The extra columns appear only when something is wrong: any timeout,
                            // a worst response above the latency threshold, or a non-zero offline
                            // count. With a threshold of 500, a max of 500 alone does not qualify,
                            // but 501 does.
                            if (aDev.critStats.timeouts > 0 || aDev.critStats.maxMilliseconds > slowDeviceThreshold || aDev.critStats.offlineCount != 0)
                            {
                                string offline;
                                if (aDev.critStats.offlineCount != 0)
                                {
                                    offline = String.Format("Offline:{0,-4}", aDev.critStats.offlineCount);
                                }
                                else
                                {
                                    // Twelve spaces, the width of "Offline:" plus a 4-wide count,
                                    // keep the fail percentage and max aligned with rows that show
                                    // an offline count.
                                    offline = @"            ";
                                }

                                outfile.Write(string.Format("   {0,-12}  {1,-5:f1}%   Max: {2,-7:f1}ms", offline, aDev.critStats.failsPercentage, aDev.critStats.maxMilliseconds));
                            }
                        }
                        else
                        {
                            outfile.Write(string.Format("               {0,-20}   {1,16}", ((BACnetRoute)aDev.BACnetNodeBeingMonitored.bacnetRoute).bacnetAddress, BestModelToStringTruncated16(aDev)));
                        }

                        outfile.Write(System.Environment.NewLine);
                    }
                }
            }
        }
        /// <summary>
        /// Adds every device on networkNumber into stat through AccumulateMeasurements, and returns
        /// false when a requested check fails. The checks read the running totals after each
        /// device, so once the accumulated worst latency exceeds slowDeviceThreshold (slowOnly) or
        /// the worst fail percentage exceeds failPercentageThreshold (unreliableOnly), the result
        /// stays false. With neither flag set it always returns true. C# locks are re-entrant, so
        /// callers already holding the list lock do not block here.
        /// </summary>
        private static bool AccumulateNetworkStats(List<BACnetMonitor> monitoredDeviceList, CritStats stat, ushort networkNumber, bool slowOnly, bool unreliableOnly)
        {
            bool netIsFullyReliable = true;
            lock (monitoredDeviceList)
            {
                foreach (BACnetMonitor aDev in monitoredDeviceList)
                {
                    // An unrouted device gives null, which never equals a network number, so it is
                    // not counted.
                    if (aDev.BACnetNodeBeingMonitored.bacnetRoute?.bacnetAddress.networkNumber == networkNumber)
                    {
                        stat.AccumulateMeasurements(aDev.critStats);
                        if (slowOnly && stat.maxMilliseconds > slowDeviceThreshold) netIsFullyReliable = false;
                        if (unreliableOnly && stat.worstFailPercentage > failPercentageThreshold) netIsFullyReliable = false;
                    }
                }
            }
            return netIsFullyReliable;
        }
        /// <summary>
        /// Formats a tries count. With no timeouts the count goes through ShowConsequentialTries
        /// and may be bucketed; otherwise the exact number is printed. With dontShowInconsequential
        /// on, 57 tries and 0 timeouts print &lt;100, while 57 tries and 2 timeouts print 57.
        /// </summary>
        private static string ShowConsequentialOnly(double value, ulong timeouts)
        {
            if (timeouts == 0)
            {
                return ShowConsequentialTries(value);
            }
            return string.Format("{0}", value);
        }
        /// <summary>
        /// Prints "&lt;Lim" instead of a non-zero timeout count when hiding inconsequential values
        /// is enabled and the caller judged the timeouts inconsequential. Zero counts and
        /// consequential counts are printed exactly.
        /// </summary>
        private static string ShowConsequentialTimeouts(double value, bool isConsequential )
        {
            // so we are not seeing pings here - just devices actually **implicated**
            if (Properties.Settings.Default.dontShowInconsequential && !isConsequential && value > 0)
            {
                return "<Lim";
            }
            return string.Format("{0}", value);
        }
        /// <summary>
        /// With dontShowInconsequential set, exact counts are replaced by ranges: 0 and 1 stay
        /// exact, 2 to 9 become &lt;10, 10 to 99 become &lt;100, 100 to 999 become &lt;1000, and
        /// 1000 or more becomes &gt;1000. A NaN fails every comparison and falls through to "Many".
        /// With the setting off, the value is printed as is.
        /// </summary>
        private static string ShowConsequentialTries(double value)
        {
            // so we are not seeing pings here - just devices actually **implicated**
            if (Properties.Settings.Default.dontShowInconsequential)
            {
                if (value == 0)
                {
                    return "0";
                }
                else if (value == 1)
                {
                    return "1";
                }
                else  if (value < 10)
                {
                    return "<10";
                }
                else if (value < 100)
                {
                    return "<100";
                }
                else if (value < 1000)
                {
                    return "<1000";
                }
                else if (value >= 1000)
                {
                    return ">1000";
                }
                else
                {
                    return "Many";
                }
            }
            return string.Format("{0}", value);
        }
        /// <summary>
        /// Writes one network summary line: the network number, device count, and tries and
        /// timeouts through the consequential formatters, or a warning when the network has no
        /// devices. Timeouts count as consequential when the worst fail percentage exceeds the
        /// threshold. Average and worst percentages and the worst latency are appended only when
        /// either threshold is exceeded.
        /// </summary>
        private static void ReportNetworkLine(StreamWriter outfile, RouterCacheEntry rce, CritStats stat)
        {
            // For an empty network the warning fills the last column; otherwise that column is
            // empty.
            string statstuff = stat.count > 0 ? "" : @"No devices attached to this network!";
            outfile.Write(string.Format("   NN: {0,-5}   Dev: {1,-3}   Tries: {2,-5}   Tmos: {3,-5}   {4}", rce.networkNumber, stat.count, ShowConsequentialTries(stat.tries), ShowConsequentialTimeouts(stat.timeouts, stat.worstFailPercentage > failPercentageThreshold), statstuff));
            if (stat.worstFailPercentage > failPercentageThreshold || stat.maxMilliseconds > slowDeviceThreshold)
            {
                outfile.Write(string.Format("Avg: {0,-6:0.00}%   Worst: {1,-6:0.00}%   Max: {2,9:0.00}ms", stat.failsPercentage, stat.worstFailPercentage, stat.maxMilliseconds));
            }
            outfile.Write(System.Environment.NewLine);
        }
        /// <summary>
        /// Reports every known network from accessibleNetworks. It lists networks with duplicate
        /// routers, then a summary line per network, then the same lines filtered to high-failure
        /// and to slow networks. A detailed block per network follows, with its router, statistics
        /// and devices. slowOnly and unreliableOnly restrict only the detailed blocks; the summary
        /// sections are the same whatever the flags.
        /// </summary>
        public static void ReportBACnetNetworksTxt(List<BACnetMonitor> monitoredDeviceList, List<RouterCacheEntry> accessibleNetworks, string filename, bool slowOnly = false, bool unreliableOnly = false)
        {
            try
            {
                lock (monitoredDeviceList)
                {
                    // Constructed without an explicit encoding, so this report is written as UTF-8
                    // without a byte order mark, unlike the other reports here. Any existing file
                    // is overwritten.
                    using (StreamWriter outfile = new StreamWriter(filename))
                    {
                        if (slowOnly)
                        {
                            WriteHeading(outfile, Application.ProductName + " Report - BACnet Networks Report - Slow Networks", "=");
                            WriteThresholds(outfile);
                        }
                        else if (unreliableOnly)
                        {
                            WriteHeading(outfile, Application.ProductName + " Report - BACnet Networks Report - Unreliable Networks", "=");
                            WriteThresholds(outfile);
                        }
                        else
                        {
                            WriteHeading(outfile, Application.ProductName + " Report - BACnet Networks Report - All networks", "=");
                        }
                        outfile.WriteLine();
                        outfile.WriteLine("Known BACnet Networks");
                        outfile.WriteLine(@"");
                        List<RouterCacheEntry> secondList = new List<RouterCacheEntry>(accessibleNetworks);
                        try
                        {
                            // If entries cannot be compared, the failure is reported and the copy
                            // keeps its original order.
                            secondList.Sort();
                        }
                        catch (Exception Ex)
                        {
                            Reports.MessagePanic("m2151 - well that sucks", Ex);
                        }
                        List<string> lstr = new List<string>();
                        foreach (RouterCacheEntry sec in secondList)
                        {
                            // A non-empty dupHashSet produces a heading line plus one line per
                            // BACnetRouteDirect in it. The whole block is written only when at
                            // least one network has such entries.
                            if (sec.dupHashSet.Count > 0)
                            {
                                string dupReport = string.Format("    Network Number {0} has duplicate routers assigned to it", sec.networkNumber);
                                lstr.Add(dupReport);
                                foreach (BACnetRouteDirect devr in sec.dupHashSet)
                                {
                                    dupReport = string.Format("          Router {0}", devr);
                                    lstr.Add(dupReport);
                                }
                            }
                        }
                        if (lstr.Count > 0)
                        {
                            outfile.WriteLine("Summary of all networks. Count: " + secondList.Count);
                            outfile.WriteLine();
                            foreach (string s in lstr)
                                outfile.WriteLine(s);
                            outfile.WriteLine();
                            outfile.WriteLine();
                        }

                        outfile.WriteLine("Summary of all networks. Count: " + secondList.Count);
                        outfile.WriteLine();
                        List<Tuple<RouterCacheEntry, CritStats>> listNet = new List<Tuple<RouterCacheEntry, CritStats>>();
                        foreach (RouterCacheEntry rce in secondList)
                        {
                            try
                            {
                                CritStats cs = new CritStats();
                                // The return value is not needed, because both filter flags are
                                // false; only the filled CritStats is used.
                                AccumulateNetworkStats(monitoredDeviceList, cs, rce.networkNumber, false, false);
                                listNet.Add(new Tuple<RouterCacheEntry, CritStats>(rce, cs));
                            }
                            catch (Exception Ex)
                            {
                                Reports.MessagePanic("m2544", Ex);
                                outfile.WriteLine("{0}", Ex);
                            }
                        }
                        foreach (Tuple<RouterCacheEntry, CritStats> tu in listNet)
                        {
                            ReportNetworkLine(outfile, tu.Item1, tu.Item2);
                        }
                        outfile.WriteLine();
                        outfile.WriteLine();
                        outfile.WriteLine("Summary of all networks with high failure rate ( > {0}%)", failPercentageThreshold);
                        outfile.WriteLine();
                        // Sorted by average fail percentage, highest first, but each line is
                        // selected by worst fail percentage. A network with a low average and one
                        // bad device therefore still appears.
                        listNet.Sort((p, q) => q.Item2.failsPercentage.CompareTo(p.Item2.failsPercentage));
                        foreach (Tuple<RouterCacheEntry, CritStats> tu in listNet)
                        {
                            if (tu.Item2.worstFailPercentage > failPercentageThreshold)
                            {
                                ReportNetworkLine(outfile, tu.Item1, tu.Item2);
                            }
                        }
                        outfile.WriteLine();
                        outfile.WriteLine();
                        outfile.WriteLine("Summary of all networks with slow response times ( > {0}ms)", slowDeviceThreshold);
                        outfile.WriteLine();
                        // Re-sorted in place by worst latency, slowest first. The threshold test
                        // is strict, so a network at exactly the threshold is left out.
                        listNet.Sort((p, q) => q.Item2.maxMilliseconds.CompareTo(p.Item2.maxMilliseconds));   // Slowest first
                        foreach (Tuple<RouterCacheEntry, CritStats> tu in listNet)
                        {
                            if (tu.Item2.maxMilliseconds > slowDeviceThreshold)
                            {
                                ReportNetworkLine(outfile, tu.Item1, tu.Item2);
                            }
                        }
                        outfile.WriteLine();
                        outfile.WriteLine();
                        outfile.WriteLine("Detail for selected networks");
                        outfile.WriteLine();
                        foreach (RouterCacheEntry rce in secondList)
                        {
                            try
                            {
                                // Statistics are recomputed per network for the detail filter.
                                // These filters use <, so a network exactly at a threshold is
                                // shown here, whereas the summary sections above require strictly
                                // greater values.
                                CritStats cs = new CritStats();
                                AccumulateNetworkStats(monitoredDeviceList, cs, rce.networkNumber, false, false);
                                if (slowOnly && cs.maxMilliseconds < slowDeviceThreshold)
                                {
                                    continue;
                                }
                                if (unreliableOnly && cs.failsPercentage < failPercentageThreshold)
                                {
                                    continue;
                                }
                                // FindRouter looks up the router monitor for this network number.
                                // If none is found, only the network statistics and the device
                                // list are printed.
                                BACnetMonitor dev = BACnetMonitor.FindRouter(monitoredDeviceList, rce.networkNumber);
                                if (dev != null)
                                {
                                    outfile.WriteLine(@"Network Number {0}. Router is:", rce.networkNumber);
                                    WriteDeviceDetails(outfile, dev);
                                    outfile.WriteLine(@"Router Stats:");
                                    dev.critStats.WriteCritStats(outfile, false);
                                }
                                else
                                {
                                    outfile.WriteLine(@"Network Number {0}. Router not found.", rce.networkNumber);
                                }
                                outfile.WriteLine(@"Network Stats:");
                                cs.WriteCritStats(outfile, false);
                                outfile.Write(@"   Total nodes   : " + cs.count);
                                outfile.Write("\n");
                                //Write all the devices
                                ReportAllDevicesOnNetwork(monitoredDeviceList, outfile, rce.networkNumber);
                                outfile.WriteLine("");
                                outfile.WriteLine("");
                            }
                            catch (Exception Ex)
                            {
                                Reports.MessagePanic("m2388", Ex);
                                outfile.WriteLine("{0}", Ex);
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                // Outer catch: a failure opening the file, or one outside the per-network tries,
                // is reported, and the rest of the report is not written.
                Reports.MessagePanic("m2168", Ex);
            }
        }
    }
}
