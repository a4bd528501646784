using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BACnetLibrary;
using CommonSiteAnalyzers;
using Reporters;
using Xunit;

namespace BACnet_Site_Auditor.Tests
{
    /// <summary>
    /// The site analyzer's jobs against stand-in devices on loopback: A (389001, port 47808) answers the broadcast Who-Is,
    /// B (389002, port 47810) is reached through an imported site file, C (389003) announces itself unasked.
    /// </summary>
    public sealed class SiteFixture : IDisposable
    {
        public readonly StandInDevices devices = new StandInDevices();
        public readonly string folder = Path.Combine(Path.GetTempPath(), "SiteAuditorTests " + Guid.NewGuid());
        bool imported, learning;

        public SiteFixture()
        {
            Reports.developerMode = true;
            Directory.CreateDirectory(folder);
            devices.Start(389001, 47808, "Stand-in A");
            devices.Start(389002, 47810, "Stand-in B");
            SiteAnalyzers.pollInterval = 200;
            SiteAnalyzers.discoveryInterval = 20;
            SiteAnalyzers.measurementTimeout = "500";
            SiteAnalyzers.probeBBMDs = false;
            // the Connections file is created with its default channel: 127.0.0.1:47809, broadcasts to 127.255.255.255:47808
            CommonSiteAnalyzerUtilities.Startup(Path.Combine(folder, "Connections.xls"));
        }

        public static BACnetMonitor Monitor(uint instance)
        {
            lock (SiteAnalyzers.monitoredDeviceList)
            {
                return SiteAnalyzers.monitoredDeviceList.FirstOrDefault(m => m.bacnetDeviceObject?.propObjectID?.objectInstance == instance);
            }
        }

        public static void WaitFor(Func<bool> condition, int seconds)
        {
            Stopwatch(condition, seconds);
            Assert.True(condition());
        }

        static void Stopwatch(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < end)
            {
                Thread.Sleep(100);
            }
        }

        public void Discover()
        {
            bool done = false;
            SiteAnalyzers.startToDiscover = true;
            SiteAnalyzers.ourBACnetManager.DiscoverDevices(() => done = true, SiteAnalyzers.Callback_IDmessageReceived, false, 500);
            WaitFor(() => done && Monitor(389001) != null, 30);
        }

        public string Import()
        {
            string report = null;
            if (!imported)
            {
                imported = true;
                string subnets = Path.Combine(folder, "subnets.csv");
                File.WriteAllText(subnets, "NetworkAddress,Mask,Comment,Active\n127.0.0.0,255.0.0.0,loopback,T\n");
                SiteAnalyzers.subnetsFilename = subnets;
                Config.ImportSubnetFile();
                string site = Path.Combine(folder, "site.csv");
                File.WriteAllText(site, "Network,IP Address,Port,MAC,Name,Device ID\n" +
                    "0,127.0.0.1,47810,,Stand-in B,0:389002\n" +
                    "0,not.an.ip,47808,,,\n");
                DateTime start = DateTime.UtcNow.AddSeconds(-1);
                Config.ImportDeviceFile(site);
                report = Directory.GetFiles(Reports.applicationFileDirectory, "*Import Report*", SearchOption.AllDirectories)
                    .Where(f => File.GetLastWriteTimeUtc(f) >= start).Select(File.ReadAllText).Single();
            }
            return report;
        }

        public void Learn()
        {
            if (!learning)
            {
                learning = true;
                Discover();
                Import();
                SiteAnalyzers.startToLearn = true;
                Thread measure = new Thread(SiteAnalyzers.ThreadMeasureLatency);
                measure.IsBackground = true;
                measure.Start();
            }
            WaitFor(() => Monitor(389001)?.critStats.responses > 0 && Monitor(389002)?.critStats.responses > 0, 300);
        }

        public void Dispose()
        {
            devices.Dispose();
        }
    }

    public class SiteAuditorTests : IClassFixture<SiteFixture>
    {
        readonly SiteFixture site;

        public SiteAuditorTests(SiteFixture site)
        {
            this.site = site;
        }

        [Fact]
        public void DiscoveryFindsTheStandInByBroadcastWhoIs()
        {
            site.Discover();
            Assert.Equal("127.0.0.1:47808", SiteFixture.Monitor(389001).bacnetRoute.ToString());
        }

        [Fact]
        public void ImportReadsTheSiteFilesAndReportsTheBadRow()
        {
            string report = site.Import();
            if (report != null)
            {
                Assert.Contains("Record 3: Failed to parse IP Address [not.an.ip]", report);
                Assert.DoesNotContain("Record 2:", report);
            }
            Assert.NotNull(SiteFixture.Monitor(389002));
            Assert.Equal(1, SiteAnalyzers.monitoredDeviceList.Count(m => m.bacnetRoute?.ToString() == "127.0.0.1:47810"));
            Assert.True(SiteAnalyzers.subnetControl.InSubnet(System.Net.IPAddress.Parse("127.0.0.1")));
        }

        [Fact]
        public void LearnAndMeasureReadTheDevicesAndTakeOfflineOnesOut()
        {
            site.Learn();
            BACnetMonitor b = SiteFixture.Monitor(389002);
            Assert.Equal("Stand-in B", b.bacnetDeviceObject.propObjectName.ToString());
            Assert.Equal("bacnet-device stub", b.bacnetDeviceObject.modelName);
            Assert.True(b.critStats.maxMilliseconds > 0);

            site.devices.Stop(389002);
            SiteFixture.WaitFor(() => SiteAnalyzers.deviceOfflineQueue.Contains(b), 60);
            Assert.True(b.critStats.timeouts >= 3);
            Assert.True(SiteFixture.Monitor(389001).critStats.responses > 0);
        }

        [Fact]
        public void OpportunisticListenerRecordsAnUnsolicitedIAm()
        {
            SiteAnalyzers.startOpportunistic = true;
            if (SiteAnalyzers.opportunisticDiscoveryThread == null)
            {
                SiteAnalyzers.StartOpportunistic();
            }
            Thread.Sleep(500);
            site.devices.Start(389003, 47811, "Stand-in C", "127.0.0.1:47809");
            SiteFixture.WaitFor(() => SiteFixture.Monitor(389003) != null, 30);
        }

        [Fact]
        public void ReportsHoldTheMeasuredDevices()
        {
            site.Learn();
            DateTime start = DateTime.UtcNow.AddSeconds(-1);
            SiteAnalyzers.DoAllReports(new ProgressBar(), "No Comment");
            string[] written = Directory.GetFiles(Reports.applicationFileDirectory, "*BSA*", SearchOption.AllDirectories)
                .Where(f => File.GetLastWriteTimeUtc(f) >= start).ToArray();
            Assert.True(written.Length > 30);
            string devices = File.ReadAllText(written.Single(f => f.EndsWith("BSA Device Report - with statistics.csv")));
            Assert.Contains("Stand-in A", devices);
            Assert.Contains("Stand-in B", devices);
        }
    }
}
