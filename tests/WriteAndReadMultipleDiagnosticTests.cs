using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using BACnetLibrary;
using Diagnostics;
using DiagnosticSupport;
using GUILibrary;
using Xunit;
using static BACnetLibrary.BACnetEnums;

namespace BACnet_Site_Auditor.Tests
{
    /// <summary>
    /// DiagnosticTests' host on ports of its own: our channel on 127.0.0.1:47840 (broadcasts to port 47841), the stand-in device
    /// 440001 on port 47841, found by a directed Who-Is and put in the tree from its I-Am. Nobody is logged in.
    /// </summary>
    public sealed class WriteAndReadMultipleFixture : IDisposable
    {
        public const uint StandIn = 440001;
        public const int StandInPort = 47841;

        readonly StandInDevices devices = new StandInDevices();
        readonly BACnetManager manager;
        readonly CommChannelBACnet channel;
        readonly Dictionary<uint, BACnetInPacket> iAms = new Dictionary<uint, BACnetInPacket>();
        Form form;
        DeviceTreeView deviceTree;
        public readonly TreeNodeDevice standInNode;

        public WriteAndReadMultipleFixture()
        {
            devices.Start(StandIn, StandInPort, "Write and Read Multiple Stand-in");
            manager = new BACnetManager("WriteAndReadMultipleDiagnosticTests", 440099);
            manager.AppLayerHandler = pkt =>
            {
                APDUUnconfirmedServiceRequestIAm iam = pkt.bacnetMessage as APDUUnconfirmedServiceRequestIAm;
                if (iam != null)
                {
                    lock (iAms)
                    {
                        iAms[iam.deviceInstance] = pkt;
                    }
                }
                return false;
            };
            string connections = Path.Combine(Path.GetTempPath(), "WriteAndReadMultiple Connections " + Guid.NewGuid() + ".xls");
            File.WriteAllText(connections, "Diagnostics, 127.0.0.1, 47840, 127.255.255.255:" + StandInPort + ", 0\n");
            manager.StartListeners(connections);
            channel = manager.listOfBACnetChannels[0];
            bool shown = false;
            Thread ui = new Thread(() =>
            {
                form = new Form();
                TreeView treeView = new TreeView { Dock = DockStyle.Fill };
                Label label = new Label { Dock = DockStyle.Bottom };
                form.Controls.Add(treeView);
                form.Controls.Add(label);
                form.Shown += (s, e) => shown = true;
                deviceTree = new DeviceTreeView(treeView);
                Diagnostic.shadowTreeViewDevices = deviceTree;
                Diagnostic.labelLastTest = label;
                staticsForBACnetLibrary.labelRunningShadow = label;
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            SiteFixture.WaitFor(() => shown, 60);
            Diagnostic.durationLimit = 3600;
            BACnetRouteDirect route = new BACnetRouteDirect(channel, new BACnetMACaddressIPEP(IPAddress.Loopback, StandInPort));
            manager.SendWhoIs(route, 255);
            SiteFixture.WaitFor(() => IAm() != null, 10);
            OnUI(() => deviceTree.UpdateDeviceTreeView(IAm()));
            standInNode = OnUI(() => deviceTree.FindTreeNodeDevice((int)StandIn));
        }

        BACnetInPacket IAm()
        {
            lock (iAms)
            {
                BACnetInPacket pkt;
                iAms.TryGetValue(StandIn, out pkt);
                return pkt;
            }
        }

        public T OnUI<T>(Func<T> f)
        {
            return (T)form.Invoke(f);
        }

        public void OnUI(Action a)
        {
            form.Invoke(a);
        }

        /// <summary>
        /// The diagnostics, put in the device node's List of Tests with DiagSupport.AddUniqueDiagnostics and run with
        /// DiagnosticOld.RunDiagnosticsForTreenode
        /// </summary>
        public List<Diagnostic> Run(params Diagnostic[] diags)
        {
            OnUI(() =>
            {
                myTreeNode list = standInNode.EstablishMyTreeNodeLeaf(myTreeNode.TREENODE_LEAF_TYPE.DIAGNOSTIC_LIST, "", false, "redCross.png");
                list.Nodes.Clear();
                DiagSupport.AddUniqueDiagnostics(list, new List<Diagnostic>(diags));
            });
            ManualResetEvent done = new ManualResetEvent(false);
            OnUI(() => DiagnosticOld.RunDiagnosticsForTreenode(standInNode, () => done.Set(), RunFilterMode.All));
            Assert.True(done.WaitOne(TimeSpan.FromMinutes(4)));
            return diags.ToList();
        }

        public List<Diagnostic> Run(params Type[] types)
        {
            return Run(types.Select(t => DiagnosticFixture.Create(t, standInNode)).ToArray());
        }

        /// <summary>
        /// The reason lines the tree shows under the diagnostic's node
        /// </summary>
        public string Shown(Diagnostic d)
        {
            return string.Join(" | ", OnUI(() => d.displayTreeNode.Nodes.Cast<TreeNode>().Select(n => n.Text).ToList()));
        }

        public void Dispose()
        {
            manager.Close();
            devices.Dispose();
            try
            {
                form.Invoke(new Action(form.Close));
            }
            catch (Exception)
            {
            }
        }
    }

    [Collection("Loopback site")]
    public class WriteAndReadMultipleDiagnosticTests : IClassFixture<WriteAndReadMultipleFixture>
    {
        readonly WriteAndReadMultipleFixture fx;

        public WriteAndReadMultipleDiagnosticTests(WriteAndReadMultipleFixture fx)
        {
            this.fx = fx;
        }

        void AssertResult<T>(Diagnostic d, string reason = null)
        {
            Assert.True(d.diagNotificationLevel is T, d + ": " + d.diagNotificationLevel + " - " + fx.Shown(d));
            if (reason != null)
            {
                Assert.Contains(reason, fx.Shown(d));
            }
        }

        [Fact]
        public void ReadPropertyMultipleDiagnosticsCheckTheAck()
        {
            List<Diagnostic> diags = fx.Run(typeof(BC_9_20_1_11_A_ReadingaPropertyFromtheDeviceObjectusingtheUnknownInstance),
                typeof(BC_9_20_2_1_A_ReadingaSingleUnsupportedPropertyfromaSingleObject));
            Assert.All(diags, d => AssertResult<diagNotificationSuccess>(d));
        }

        [Fact]
        public void WriteDiagnosticsStopAtTheLoginCheck()
        {
            List<Diagnostic> diags = fx.Run(typeof(BC_9_22_2_7_A_WritingToNonWritableProperties), typeof(BC_9_23_2_3_A_WritingMultiplePropertieswithaWriteAccessError),
                typeof(BC_9_23_2_5_A_WritingArrayPropertieswithanArrayIndexthatisOutofRange));
            Assert.All(diags, d => AssertResult<diagNotificationIgnore>(d, "You need to be logged in"));
        }

        [Fact]
        public void WhoIsAndWhoHasDiagnosticsGetTheirIAmAndIHave()
        {
            // 9.32.1.6 and 9.32.2.1 pass when no I-Have comes: the device is outside the range, or has no such object
            List<Diagnostic> diags = fx.Run(typeof(DiagnosticBIT00024A_WhoIsDirected), typeof(DiagnosticBIT00306RemoteBroadcast),
                typeof(BC_9_32_1_5_A_WhoHasObjectNameWithIUTInsideoftheDeviceRange), typeof(BC_9_32_1_6_A_WhoHasObjectNameWithIUTOutsideoftheDeviceRange),
                typeof(BC_9_32_2_1_A_WhoHasObjectIDwithNoDeviceRange));
            Assert.All(diags, d => AssertResult<diagNotificationSuccess>(d));
        }

        [Fact]
        public void APDUEncodingDiagnosticsSendBadPacketsAndCheckTheReject()
        {
            // a bad tag is rejected; the stand-in rejects a missing parameter as INVALID_TAG, where 13.4.4 wants MISSING_REQUIRED_PARAMETER
            List<Diagnostic> diags = fx.Run(typeof(BC_9_13_4_3_A_InvalidTag), typeof(BC_13_4_4_A_MissingRequiredParameter));
            AssertResult<diagNotificationSuccess>(diags[0]);
            AssertResult<diagNotificationFail>(diags[1], "but received [INVALID_TAG]");
        }

        [Fact]
        public void AnUnknownPropertyIsAnErrorNotAValue()
        {
            Diagnostic d = fx.Run(typeof(BC_9_18_2_4_A_ReadinganUnknownProperty)).Single();
            AssertResult<diagNotificationSuccess>(d);
        }

        [Fact]
        public void AnRPMAsksForEveryPropertyAndAnUnknownOneInTheMiddleIsAnErrorWithoutAValue()
        {
            List<Diagnostic> diags = fx.Run(typeof(BC_9_20_1_2_A_ReadingMultiplepropertiesfromaSingleObject),
                typeof(BC_9_20_1_5_A_ReadingMultiplePropertieswithaSingleEmbeddedAccessError),
                typeof(BC_9_20_2_2_A_ReadingMultiplePropertieswithAccessErrorsforEveryProperty));
            Assert.All(diags, d => AssertResult<diagNotificationSuccess>(d));
        }

        [Fact]
        public void DiagSetupBuildsTheStandardListForTheStandIn()
        {
            List<Diagnostic> list = fx.OnUI(() => DiagSetup.BuildDiagnosticListStandard(fx.standInNode.bacnetNode.bacnetRoute.commChannel, fx.standInNode));
            Type[] found = { typeof(DiagnosticBIT00306RemoteBroadcast), typeof(DiagnosticBIT00008ReadPropertyProtocolServices), typeof(DiagnosticBIT00012deviceIDrange),
                typeof(DiagnosticBIT00304ThreeRapidWhoIs), typeof(DiagnosticBIT00010ForceRouteDiscovery), typeof(DiagnosticBIT00024A_WhoIsDirected),
                typeof(DiagnosticBIT00024B_WhoIsNoSADR), typeof(DiagnosticBIT00025LocalBroadcast), typeof(BC_13_4_4_A_MissingRequiredParameter),
                typeof(BC_9_18_2_4_A_ReadinganUnknownProperty), typeof(BC_9_32_1_5_A_WhoHasObjectNameWithIUTInsideoftheDeviceRange),
                typeof(BC_9_32_1_6_A_WhoHasObjectNameWithIUTOutsideoftheDeviceRange), typeof(BC_9_32_1_8_A_WhoHasObjectIDwithIUTDeviceInstanceEqualtotheLowLimitoftheDeviceRange),
                typeof(BC_9_32_1_9_A_WhoHasObjectNameWithIUTDeviceInstanceEqualtotheHighLimitoftheDeviceRange), typeof(BC_9_32_2_1_A_WhoHasObjectIDwithNoDeviceRange),
                typeof(BC_9_32_2_2_A_WhoHasObjectIDwithNoDeviceRangeRemoteBroadcast) };
            Assert.Equal(51, list.Count);
            Assert.All(found, t => Assert.Contains(list, d => d.GetType() == t));
            Assert.Equal(list.Count, list.Select(d => d.GetType()).Distinct().Count());
        }
    }
}
