using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BACnet_Site_Auditor;
using BACnetLibrary;
using BaseLibrary;
using CommonSiteAnalyzers;
using GUILibrary;
using Reporters;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;
using static BACnetLibrary.BACnetEnums;

namespace BACnet_Site_Auditor.Tests
{
    /// <summary>
    /// The Site Auditor as Program.Main starts it (its window on a UI thread), on loopback with stand-in devices:
    /// A (389001, port 47808) answers the broadcast Who-Is, B (389002, port 47810) is reached through an imported site file,
    /// C (389003, port 47811) announces itself unasked.
    /// </summary>
    public sealed class SiteFixture : IDisposable
    {
        public readonly StandInDevices devices = new StandInDevices();
        /// <summary>
        /// A new GUID in the folder name keeps files from different runs apart.
        /// </summary>
        public readonly string folder = Path.Combine(Path.GetTempPath(), "SiteAuditorTests " + Guid.NewGuid());
        /// <summary>
        /// Assigned on the UI thread; it is read only after the constructor has waited for the
        /// window to be shown.
        /// </summary>
        public FormSiteAuditor form;
        public readonly string connections;

        public SiteFixture()
        {
            Reports.developerMode = true;
            Directory.CreateDirectory(folder);
            devices.Start(389001, 47808, "Stand-in A");
            devices.Start(389002, 47810, "Stand-in B");
            // These static settings are set before startup and before the window is created, so
            // the program reads the short values from the start and the waits below stay short.
            SiteAnalyzers.pollInterval = 200;
            SiteAnalyzers.discoveryInterval = 20;
            SiteAnalyzers.measurementTimeout = "500";
            SiteAnalyzers.probeBBMDs = false;
            SiteAnalyzers.subnetsFilename = "newInstall";
            SiteAnalyzers.deviceFilename = "newInstall";
            // as Program.Main; the Connections file is made anew with its default channel: 127.0.0.1:47809, broadcasts to 127.255.255.255:47808
            connections = Path.Combine(Reports.settingsFileDirectory, "Connections.xls");
            File.Delete(connections);
            CommonSiteAnalyzerUtilities.Startup(connections);
            bool shown = false;
            // WinForms needs an STA thread that runs a message loop. Making it a background thread
            // means the open window does not keep the test process alive.
            Thread ui = new Thread(() =>
            {
                form = new FormSiteAuditor();
                form.Shown += (s, e) => shown = true;
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            // WaitFor fails the fixture, and with it every test, if the window is not shown within
            // 60 s.
            WaitFor(() => shown, 60);
        }

        public static BACnetMonitor Monitor(uint instance)
        {
            // The list is shared with the program's own threads, so it is read under the lock they
            // also take.
            lock (SiteAnalyzers.monitoredDeviceList)
            {
                // The null-conditional steps skip monitors that have no device object or object ID
                // yet. The result is null when no device with the instance exists.
                return SiteAnalyzers.monitoredDeviceList.FirstOrDefault(m => m.bacnetDeviceObject?.propObjectID?.objectInstance == instance);
            }
        }

        public static void WaitFor(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            // Polls every 100 ms until the condition holds or the time runs out.
            while (!condition() && DateTime.UtcNow < end)
            {
                Thread.Sleep(100);
            }
            // The condition is checked once more at the end, so one that becomes true just at the
            // deadline still passes.
            Assert.True(condition());
        }

        public T OnUI<T>(Func<T> f)
        {
            // Invoke blocks until the delegate has run on the UI thread, and an exception thrown
            // there reaches the test.
            return (T)form.Invoke(f);
        }

        public T Field<T>(string name)
        {
            // Reads a non-public instance field of the window. A misspelled name leaves GetField
            // null, and the call then throws NullReferenceException.
            return (T)typeof(FormSiteAuditor).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        /// <summary>
        /// Clicks a button or menu item of the window; a modal dialog it opens is handed back still open
        /// </summary>
        public T Click<T>(string name) where T : Form
        {
            // BeginInvoke does not wait. If the click opens a modal dialog, its ShowDialog keeps
            // the UI thread busy, and Invoke would not return until the dialog closed.
            form.BeginInvoke(new Action(() =>
            {
                object item = Field<object>(name);
                if (item is ToolStripItem)
                {
                    ((ToolStripItem)item).PerformClick();
                }
                else
                {
                    // as a mouse click does, also on a tab page that is not shown (PerformClick needs a visible button)
                    typeof(Button).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(item, new object[] { EventArgs.Empty });
                }
            }));
            T dialog = null;
            // With T as plain Form no dialog is expected, so nothing is waited for and null is
            // returned.
            if (typeof(T) != typeof(Form))
            {
                // Returns the first visible open form of type T and fails the test if none appears
                // within 10 s.
                WaitFor(() => (dialog = OnUI(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible))) != null, 10);
            }
            // A synchronous round trip to the UI thread, queued after the click, so on return the
            // click handler has run, or has opened a dialog whose loop processed this call.
            OnUI(() => 0);
            return dialog;
        }

        public void Click(string name)
        {
            Click<Form>(name);
        }

        public ListViewItem Row(string listView, uint instance)
        {
            return OnUI(() =>
            {
                ListView lv = Field<ListView>(listView);
                // In virtual mode, Items[i] gets each row from the list's virtual item provider,
                // so only VirtualListSize rows are scanned.
                for (int i = 0; i < lv.VirtualListSize; i++)
                {
                    // The match is on any cell text containing the instance digits, so a longer
                    // number that contains them would also match.
                    if (lv.Items[i].SubItems.Cast<ListViewItem.ListViewSubItem>().Any(s => s.Text.Contains(instance.ToString())))
                    {
                        return lv.Items[i];
                    }
                }
                return null;
            });
        }

        public void Dispose()
        {
            devices.Dispose();
        }
    }

    /// <summary>
    /// Runs a class's tests in the order they are written: they follow one session at the window
    /// </summary>
    public class WrittenOrder : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
        {
            // Sorting by metadata token gives the order in which the methods are written, which
            // the session relies on: for example, B must be imported before Learn reads its
            // properties.
            return testCases.OrderBy(t => t.TestMethod.Method.ToRuntimeMethod().MetadataToken);
        }
    }

    [Collection("Loopback site")]
    [TestCaseOrderer("BACnet_Site_Auditor.Tests.WrittenOrder", "BACnet_Site_Auditor.Tests")]
    public class SiteAuditorTests : IClassFixture<SiteFixture>
    {
        readonly SiteFixture site;

        public SiteAuditorTests(SiteFixture site)
        {
            this.site = site;
        }

        [Fact]
        public void WindowOpensWithNoErrorDialog()
        {
            Assert.StartsWith("BACnet Site Auditor", site.OnUI(() => site.form.Text));
            Assert.Equal(new[] { "FormSiteAuditor" }, site.OnUI(() => Application.OpenForms.Cast<Form>().Where(f => f.Visible).Select(f => f.Name).ToArray()));
            Assert.True(site.OnUI(() => site.Field<ListView>("listViewDevices").Columns.Count) > 3);
        }

        [Fact]
        public void DiscoverFindsTheStandInByBroadcastWhoIs()
        {
            site.Click("buttonDiscover");
            SiteFixture.WaitFor(() => SiteFixture.Monitor(389001) != null && site.Row("listViewDevices", 389001) != null, 30);
            Assert.Equal("127.0.0.1:47808", SiteFixture.Monitor(389001).bacnetRoute.ToString());
            // B does not answer the broadcast, so after discovery alone it is still unknown. The
            // import test adds it next.
            Assert.Null(SiteFixture.Monitor(389002));
        }

        [Fact]
        public void ImportReadsTheSiteFilesAndReportsTheBadRow()
        {
            string subnets = Path.Combine(site.folder, "subnets.csv");
            // The loopback network is made an active subnet, which the last assertion of this test
            // checks.
            File.WriteAllText(subnets, "NetworkAddress,Mask,Comment,Active\n127.0.0.0,255.0.0.0,loopback,T\n");
            SiteAnalyzers.subnetsFilename = subnets;
            Config.ImportSubnetFile();
            SiteAnalyzers.deviceFilename = Path.Combine(site.folder, "site.csv");
            File.WriteAllText(SiteAnalyzers.deviceFilename, "Network,IP Address,Port,MAC,Name,Device ID\n" +
                "0,127.0.0.1,47810,,Stand-in B,0:389002\n" +
                "0,not.an.ip,47808,,,\n");
            // One second of margin allows for file time resolution. Only reports written from then
            // on are read, and Single requires exactly one.
            DateTime start = DateTime.UtcNow.AddSeconds(-1);
            site.Click("buttonLoadDeviceFile");
            string report = Directory.GetFiles(Reports.applicationFileDirectory, "*Import Report*", SearchOption.AllDirectories)
                .Where(f => File.GetLastWriteTimeUtc(f) >= start).Select(File.ReadAllText).Single();
            Assert.Equal("Record 3: Failed to parse IP Address [not.an.ip]", report.Trim());
            Assert.NotNull(SiteFixture.Monitor(389002));
            // Exactly one monitor on port 47810 shows the import added B once and made no
            // duplicate.
            Assert.Equal(1, SiteAnalyzers.monitoredDeviceList.Count(m => m.bacnetRoute?.ToString() == "127.0.0.1:47810"));
            Assert.True(SiteAnalyzers.subnetControl.InSubnet(IPAddress.Parse("127.0.0.1")));
        }

        [Fact]
        public void LearnReadsTheDevicesProperties()
        {
            site.Click("buttonMeasure");
            // Waits up to 300 s until the model name of both A and B has been read.
            SiteFixture.WaitFor(() => SiteFixture.Monitor(389001)?.bacnetDeviceObject.modelName != null && SiteFixture.Monitor(389002)?.bacnetDeviceObject.modelName != null, 300);
            Assert.Equal("Stand-in B", SiteFixture.Monitor(389002).bacnetDeviceObject.propObjectName.ToString());
            // The row of A is updated on the window some time after the property is read, so this
            // is waited for separately.
            SiteFixture.WaitFor(() => site.Row("listViewDevices", 389001).SubItems.Cast<ListViewItem.ListViewSubItem>().Any(s => s.Text == "bacnet-device stub"), 10);
            string row = string.Join("|", site.Row("listViewDevices", 389002).SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
            Assert.Contains("Stand-in B", row);
        }

        [Fact]
        public void MeasureFillsThePollStatisticsAndTheHistogram()
        {
            site.Click("buttonMeasure2");
            // More than three answered polls from each device are required before the statistics
            // are checked.
            SiteFixture.WaitFor(() => SiteFixture.Monitor(389001).critStats.responses > 3 && SiteFixture.Monitor(389002).critStats.responses > 3, 120);
            Assert.True(SiteFixture.Monitor(389001).critStats.maxMilliseconds > 0);
            // A answers every poll on loopback, so no timeouts are expected.
            Assert.Equal(0ul, SiteFixture.Monitor(389001).critStats.timeouts);
            // A chart series other than the one named "Default" with points shows that the
            // histogram was drawn from the measurements.
            SiteFixture.WaitFor(() => site.OnUI(() => site.Field<System.Windows.Forms.DataVisualization.Charting.Chart>("chartHisto").Series.Any(s => s.Name != "Default" && s.Points.Count > 0)), 30);
        }

        [Fact]
        public void OpportunisticRecordsUnsolicitedAndSimulatedIAms()
        {
            site.Click("buttonLurk");
            // Click has already made a round trip to the UI thread, so the flag is set by the time
            // it is checked.
            Assert.True(SiteAnalyzers.startOpportunistic);
            // C is given the address of the window's default channel, so its unasked announcement
            // goes straight to the auditor.
            site.devices.Start(389003, 47811, "Stand-in C", "127.0.0.1:47809");
            SiteFixture.WaitFor(() => SiteFixture.Monitor(389003) != null, 30);
            site.Click("buttonSimulateIAm");
            SiteFixture.WaitFor(() => SiteFixture.Monitor(111111) != null, 30);
            // The simulated announcement makes a device 111111 that is recorded on network 1111.
            Assert.Equal((ushort)1111, SiteFixture.Monitor(111111).bacnetRoute.bacnetAddress.networkNumber);
        }

        [Fact]
        public void PauseStopsAndRestartsTheMeasurements()
        {
            // The same button toggles the pause, so two clicks leave polling running again.
            site.Click("buttonPause");
            Assert.True(SiteAnalyzers.paused);
            site.Click("buttonPause");
            Assert.False(SiteAnalyzers.paused);
        }

        [Fact]
        public void ReportsHoldTheMeasuredDevices()
        {
            DateTime start = DateTime.UtcNow.AddSeconds(-1);
            site.Click("buttonReport");
            string[] written = Directory.GetFiles(Reports.applicationFileDirectory, "*BSA*", SearchOption.AllDirectories)
                .Where(f => File.GetLastWriteTimeUtc(f) >= start).ToArray();
            // One click writes more than 30 report files, and the device report with statistics is
            // among them.
            Assert.True(written.Length > 30);
            string devices = File.ReadAllText(written.Single(f => f.EndsWith("BSA Device Report - with statistics.csv")));
            Assert.Contains("Stand-in A", devices);
            Assert.Contains("Stand-in B", devices);
        }

        [Fact]
        public void SettingsChangeIsAppliedAndKept()
        {
            // Returns the preferences dialog while it is still open, so its controls are changed
            // on the UI thread before OK is pressed.
            FormSiteMonitorPreferences preferences = site.Click<FormSiteMonitorPreferences>("settingsToolStripMenuItem");
            site.OnUI(() =>
            {
                preferences.Controls.Find("textBoxPollInterval", true)[0].Text = "250";
                ((Button)preferences.Controls.Find("buttonOK", true)[0]).PerformClick();
                return 0;
            });
            // The new poll interval of 250 also becomes the socket throttle. The test waits for
            // it, since it may be applied after the dialog closes.
            SiteFixture.WaitFor(() => OurSocket.throttle == 250u, 10);
            Assert.Equal(250, SiteAnalyzers.pollInterval);
        }

        [Fact]
        public void CreateBTLListWritesTheModelJson()
        {
            // The old file is deleted first, so the check below can only pass on a file written by
            // this click.
            string file = Path.Combine(Reports.applicationFileDirectory, "Reports\\BACnet Model Information.json");
            File.Delete(file);
            site.Click("buttonCreateBTL");
            // The expected model entry comes from the JSON the button writes.
            Assert.Contains("\"modelName\": \"MS-NAE3510-2\"", File.ReadAllText(file));
        }

        [Fact]
        public void PcapImportAddsTheCapturedDevices()
        {
            string pcap = Path.Combine(site.folder, "two I-Am.pcap");
            // Writes a capture file with a global header and two records. Each record is the
            // header array ip followed by an I-Am for device 1001 or 1002, and both length fields
            // of a record are ip.Length + iam.Length.
            using (BinaryWriter w = new BinaryWriter(File.Create(pcap)))
            {
                w.Write(0xa1b2c3d4u); w.Write((ushort)2); w.Write((ushort)4); w.Write(0); w.Write(0); w.Write(65535); w.Write(101);
                foreach (uint instance in new uint[] { 1001, 1002 })
                {
                    byte[] iam = new BACnetOutPacket(new APDUUnconfirmedServiceRequestIAm(new BACnetPropertyObjectIdentifier(OBJECT_TYPE.OBJECT_DEVICE, instance), 1476,
                        new BACnetPropertySegmentation(BACnetPropertySegmentation.SEGMENTATION.NO_SEGMENTATION), (VendorID)999), null, true).ToBytes();
                    byte[] ip = { 0x45, 0, 0, (byte)(28 + iam.Length), 0, 0, 0, 0, 64, 17, 0, 0, 127, 0, 0, (byte)(instance - 996), 127, 255, 255, 255,
                        0xba, 0xc0, 0xba, 0xc0, 0, (byte)(8 + iam.Length), 0, 0 };
                    w.Write(0); w.Write(0); w.Write(ip.Length + iam.Length); w.Write(ip.Length + iam.Length);
                    w.Write(ip); w.Write(iam);
                }
            }
            CapturePlayback playback = site.Click<CapturePlayback>("buttonImportNpcap");
            // Playback returns 2 for this file of two captured I-Ams.
            Assert.Equal(2, playback.Playback(pcap));
            Assert.Equal("127.0.0.5:47808", SiteFixture.Monitor(1001).bacnetRoute.ToString());
            Assert.Equal("127.0.0.6:47808", SiteFixture.Monitor(1002).bacnetRoute.ToString());
            // The playback window was opened by the click and is closed on the UI thread so it
            // does not stay open for later tests.
            site.OnUI(() => { playback.Close(); return 0; });
        }

        [Fact]
        public void ToolsFinishOnASiteWithoutRoutersOrBBMDs()
        {
            site.Click("button1");
            // The scan reports its end by setting its label to "Done".
            SiteFixture.WaitFor(() => site.OnUI(() => site.Field<Label>("labelMSTPscanBusy").Text) == "Done", 30);
            site.Click("buttonHopcountProbe");
            // The label is reset before the BBMD check, so a "Complete" left over from the hop
            // count probe cannot end the wait early.
            site.OnUI(() => site.Field<Label>("labelBusy").Text = "Busy");
            site.Click("buttonExamineBBMDs");
            SiteFixture.WaitFor(() => site.OnUI(() => site.Field<Label>("labelBusy").Text) == "Complete", 60);
            // Recording a latency first gives the Who-Is statistic something to clear, so the zero
            // count below shows the clear took effect.
            BroadcastStat.GetStat(SiteFixture.Monitor(389001), GBT.Who_Is).UpdateLatency();
            site.Click("buttonClearBroadcastStats");
            Assert.Equal(0u, BroadcastStat.GetStat(SiteFixture.Monitor(389001), GBT.Who_Is).weightedMovingAverage.count);
            site.Click("buttonTraceRoute");
            // A trace route of one hop to localhost returns only the loopback address.
            Assert.Equal(new[] { IPAddress.Loopback }, NetUtils.GetTraceRoute("localhost", 1));
        }

        [Fact]
        public void DeviceThatStopsAnsweringGoesOffline()
        {
            // The monitor is read before B is stopped, so the offline queue can be checked for
            // this same object.
            BACnetMonitor b = SiteFixture.Monitor(389002);
            site.devices.Stop(389002);
            SiteFixture.WaitFor(() => SiteAnalyzers.deviceOfflineQueue.Contains(b), 60);
            // At least three timeouts are counted before B is queued as offline, and A keeps
            // answering without sequence timeouts.
            Assert.True(b.critStats.timeouts >= 3);
            Assert.Equal(0ul, SiteFixture.Monitor(389001).critStats.seqTimeouts);
        }

        [Fact]
        public void ConnectionsChangeIsSavedAndUsed()
        {
            FormConnectionsV2 connections = site.Click<FormConnectionsV2>("toolStripButtonShowConnections");
            site.OnUI(() =>
            {
                DataGridView grid = (DataGridView)connections.Controls.Find("dataGridViewConnections", true)[0];
                // The first row is the default channel, and its port is moved from 47809 to 47812.
                grid.Rows[0].Cells["Port"].Value = "47812";
                ((Button)connections.Controls.Find("buttonOK", true)[0]).PerformClick();
                return 0;
            });
            // Waits until the program has one channel again and the Connections file has been
            // saved with the new port.
            SiteFixture.WaitFor(() => SiteAnalyzers.ourBACnetManager.listOfBACnetChannels.Count == 1 && File.ReadAllText(site.connections).Contains("47812"), 10);
            Assert.Equal(47812, ((IPEndPoint)SiteAnalyzers.ourBACnetManager.listOfBACnetChannels[0].socket.LocalEndPoint).Port);
            // A read from A through the rebound channel must still return a complex ack.
            Assert.IsAssignableFrom<RespTypeComplexAck>(SiteFixture.Monitor(389001).ReadProperty(PROPERTY_ID.PROP_OBJECT_NAME, -1, false, false, 2000, 1));
        }

        [Fact]
        public void ResetStatsAndClearListEmptyTheLists()
        {
            // paused, nothing new is polled or learned and the opportunistic listener (it looks at the pause between waits of up
            // to 5 s) takes in no answer, so no device is put back while the lists are cleared
            site.Click("buttonPause");
            // Waits 6 s, longer than the listener's wait of up to 5 s, so it has seen the pause
            // before the lists are cleared.
            Thread.Sleep(6000);
            site.Click("buttonClear");
            // Clear resets each device's counters but keeps the devices. Remove then empties the
            // list, and the window's list size drops to 0 as well.
            Assert.All(SiteAnalyzers.monitoredDeviceList, m => Assert.Equal(0ul, m.critStats.tries));
            site.Click("buttonRemove");
            Assert.Empty(SiteAnalyzers.monitoredDeviceList);
            SiteFixture.WaitFor(() => site.OnUI(() => site.Field<ListView>("listViewDevices").VirtualListSize) == 0, 5);
        }

        [Fact]
        public void ClosingKeepsTheColumns()
        {
            ListView devices = site.Field<ListView>("listViewDevices");
            // Closing the window ends Application.Run on the UI thread. The column width is set
            // first so the saved settings hold 123.
            site.OnUI(() => { devices.Columns[0].Width = 123; site.form.Close(); return 0; });
            // A new list with the same Name and the same number of columns as the closed one is
            // given the saved settings by LoadSettings.
            ListViewNonFlicker reopened = new ListViewNonFlicker { Name = devices.Name };
            for (int i = 0; i < devices.Columns.Count; i++)
            {
                reopened.Columns.Add("column " + i);
            }
            reopened.LoadSettings();
            Assert.Equal(123, reopened.Columns[0].Width);
        }
    }

    /// <summary>
    /// Tests in this collection never run in parallel with any other collection, because they
    /// change the static monitored device list.
    /// </summary>
    [CollectionDefinition("Site lists", DisableParallelization = true)]
    public class SiteListsCollection
    {
    }

    [Collection("Site lists")]
    public class MSTPSearchTests
    {
        [Fact]
        public void TheOrphanSearchLeavesTheKnownDevicesAddressAlone()
        {
            // a device at MAC 126 on MS/TP network 5, behind a router; with no channel each probe times out at once
            BACnetRouteDirect route = new BACnetRouteDirect(null, new BACnetMACAddressMSTP(1), 5, new BACnetMACAddressMSTP(126));
            BACnetMonitor known = new BACnetMonitor(MonitorOrigin.import, new BACnetRouteDynamic(null, 5, new BACnetMACAddressMSTP(126)));
            known.BACnetNodeBeingMonitored = new BACnetNode(route);
            BACnetManager manager = new BACnetManager("MS/TP search", 389999);
            // Network 5 is made reachable through that router, so the search probes its addresses.
            manager.accessibleNetworks.Add(new RouterCacheEntry(route, 5));
            // The known device is added to the shared list under the same lock the program uses,
            // and removed in finally so later tests do not see it.
            lock (SiteAnalyzers.monitoredDeviceList) SiteAnalyzers.monitoredDeviceList.Add(known);
            try
            {
                ManualResetEvent done = new ManualResetEvent(false);
                // The search runs on its own, and the callback signals when it has finished. The
                // test fails if that takes more than 30 s.
                CommonSiteAnalyzerUtilities.StartMSTPsearch(manager, () => done.Set());
                Assert.True(done.WaitOne(30000));
                // After the search, the known device still has MAC 126.
                Assert.Equal(126, ((BACnetMACAddressMSTP)known.bacnetRoute.bacnetAddress.mac).value);
            }
            finally
            {
                lock (SiteAnalyzers.monitoredDeviceList) SiteAnalyzers.monitoredDeviceList.Remove(known);
            }
        }
    }

    public class PollStatisticsTests
    {
        [Fact]
        public void FailuresCountEveryTryTheAverageOnlyTheAnsweredOnes()
        {
            CritStats stats = new CritStats();
            // The update methods are not public, so they are called through reflection.
            MethodInfo failure = typeof(CritStats).GetMethod("UpdateFailureMeasurements", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo answer = typeof(CritStats).GetMethod("UpdateMeasurements", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo accumulate = typeof(CritStats).GetMethod("AccumulateMeasurements", BindingFlags.Instance | BindingFlags.NonPublic);
            failure.Invoke(stats, null);
            failure.Invoke(stats, null);
            // a device that has never answered fails every try
            Assert.Equal(100, stats.failsPercentage);
            answer.Invoke(stats, new object[] { 30.0 });
            answer.Invoke(stats, new object[] { 10.0 });
            // Two answers of 30 and 10 ms make 2 failures out of 4 tries, which is 50%. The
            // average counts only the answers: (30 + 10) / 2 = 20.
            Assert.Equal(50, stats.failsPercentage);
            Assert.Equal(20, stats.averageResponse);

            // a device without answers leaves the accumulated minimum alone
            CritStats total = new CritStats();
            accumulate.Invoke(total, new object[] { stats });
            accumulate.Invoke(total, new object[] { new CritStats() });
            // The empty CritStats has no answers, so the accumulated minimum stays 10 instead of
            // being lowered by its unset value.
            Assert.Equal(10, total.minMilliseconds);
        }
    }
}
