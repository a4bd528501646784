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
using Reporters;
using Xunit;
using static BACnetLibrary.BACnetEnums;

namespace BACnet_Site_Auditor.Tests
{
    /// <summary>
    /// A diagnostics host: a window with the device tree on a UI thread, our channel on
    /// loopback from a Connections file, and a stand-in device found by a directed Who-Is and put in the tree from its I-Am.
    /// Each test class has its own ports and instances. Nobody is logged in (the stand-in login always refuses).
    /// </summary>
    public class DiagnosticHost : IDisposable
    {
        public readonly StandInDevices devices = new StandInDevices();
        public readonly BACnetManager manager;
        public readonly CommChannelBACnet channel;
        /// <summary>
        /// I-Ams keyed by device instance; a later I-Am from the same instance replaces the earlier
        /// one. The handler fills this and the waiting test thread reads it, both under this lock.
        /// </summary>
        readonly Dictionary<uint, BACnetInPacket> iAms = new Dictionary<uint, BACnetInPacket>();
        public Form form;
        public TreeView treeView;
        public DeviceTreeView deviceTree;
        public readonly TreeNodeDevice standInNode;

        public DiagnosticHost(string name, int ourPort, uint standIn, int standInPort, uint ourInstance)
        {
            devices.Start(standIn, standInPort, name + " Stand-in");
            manager = new BACnetManager(name, ourInstance);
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
            string connections = Path.Combine(Path.GetTempPath(), name + " Connections " + Guid.NewGuid() + ".xls");
            File.WriteAllText(connections, name + ", 127.0.0.1, " + ourPort + ", 127.255.255.255:" + standInPort + ", 0\n");
            manager.StartListeners(connections);
            channel = manager.listOfBACnetChannels[0];
            // Set on the UI thread and polled from this one. Form.Invoke needs the window's
            // handle, so nothing may be invoked until the form has been shown.
            bool shown = false;
            Thread ui = new Thread(() =>
            {
                form = new Form();
                treeView = new TreeView { Dock = DockStyle.Fill };
                Label label = new Label { Dock = DockStyle.Bottom };
                form.Controls.Add(treeView);
                form.Controls.Add(label);
                form.Shown += (s, e) => shown = true;
                deviceTree = new DeviceTreeView(treeView);
                // These are process-wide statics that diagnostics report through. With two hosts
                // alive, they point at whichever UI thread set them last.
                Diagnostic.shadowTreeViewDevices = deviceTree;
                Diagnostic.labelLastTest = label;
                staticsForBACnetLibrary.labelRunningShadow = label;
                Application.Run(form);
            });
            // Windows Forms controls need an STA thread. A background thread does not keep the
            // test process alive after the tests end.
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            SiteFixture.WaitFor(() => shown, 60);
            Diagnostic.durationLimit = 3600;
            standInNode = Discover(standIn, standInPort);
        }

        /// <summary>
        /// Who-Is to the device on loopback; its I-Am goes into the device tree. The device's node.
        /// </summary>
        public TreeNodeDevice Discover(uint instance, int port)
        {
            BACnetRouteDirect route = new BACnetRouteDirect(channel, new BACnetMACaddressIPEP(IPAddress.Loopback, port));
            manager.SendWhoIs(route, 255);
            SiteFixture.WaitFor(() => IAm(instance) != null, 10);
            // A TreeView may only be touched from the thread that created it, so every tree update
            // goes through Invoke.
            OnUI(() => deviceTree.UpdateDeviceTreeView(IAm(instance)));
            return OnUI(() => deviceTree.FindTreeNodeDevice((int)instance));
        }

        BACnetInPacket IAm(uint instance)
        {
            lock (iAms)
            {
                BACnetInPacket pkt;
                iAms.TryGetValue(instance, out pkt);
                return pkt;
            }
        }

        public T OnUI<T>(Func<T> f)
        {
            // Invoke blocks until f has run on the UI thread and hands back its result.
            return (T)form.Invoke(f);
        }

        public void OnUI(Action a)
        {
            form.Invoke(a);
        }

        /// <summary>
        /// The diagnostics of these types, put in the device node's List of Tests with DiagSupport.AddUniqueDiagnostics and
        /// run with DiagnosticOld.RunDiagnosticsForTreenode; stopAfterMs set: a stop is requested that long after the start
        /// </summary>
        public List<Diagnostic> Run(TreeNodeDevice node, Type[] types, int? stopAfterMs = null)
        {
            // The diagnostics are built on the calling thread, and only their placement in the
            // tree happens on the UI thread. The returned list keeps the order of types, which the
            // tests index by.
            List<Diagnostic> diags = types.Select(t => Create(t, node)).ToList();
            OnUI(() =>
            {
                myTreeNode list = node.EstablishMyTreeNodeLeaf(myTreeNode.TREENODE_LEAF_TYPE.DIAGNOSTIC_LIST, "", false, "redCross.png");
                // Cleared so diagnostics left from an earlier run on the same node are not run
                // again.
                list.Nodes.Clear();
                // This gets its own list, so diags is never the list it receives.
                DiagSupport.AddUniqueDiagnostics(list, new List<Diagnostic>(diags));
            });
            ManualResetEvent done = new ManualResetEvent(false);
            // The run is started on the UI thread. Its completion callback is the only thing that
            // sets done.
            OnUI(() => DiagnosticOld.RunDiagnosticsForTreenode(node, () => done.Set(), RunFilterMode.All));
            if (stopAfterMs != null)
            {
                Thread.Sleep(stopAfterMs.Value);
                // stopDiagnostics is static and shared by every run. The finally clears it even
                // when the wait assert throws, so the next run is not stopped at once.
                DiagnosticManager.stopDiagnostics = true;
            }
            try
            {
                Assert.True(done.WaitOne(TimeSpan.FromMinutes(4)));
            }
            finally
            {
                DiagnosticManager.stopDiagnostics = false;
            }
            return diags;
        }

        public List<Diagnostic> Run(params Type[] types)
        {
            return Run(standInNode, types);
        }

        /// <summary>
        /// A diagnostic for the device node, through whichever constructor it has: (myTreeNode), (CommChannelBACnet, myTreeNode),
        /// (AppManager, CommChannelBACnet, myTreeNode), or (TreeNodeBACnetNode) for some router diagnostics
        /// </summary>
        public static Diagnostic Create(Type type, TreeNodeDevice node)
        {
            // Picks the first constructor whose last parameter is myTreeNode. The other parameters
            // are then filled by type.
            var ctor = type.GetConstructors().FirstOrDefault(c => c.GetParameters().Last().ParameterType == typeof(myTreeNode));
            if (ctor == null)
            {
                // This constructor gets the device node as its TreeNodeBACnetNode.
                return (Diagnostic)type.GetConstructor(new[] { typeof(TreeNodeBACnetNode) }).Invoke(new object[] { node });
            }
            // Any parameter that is neither myTreeNode nor CommChannelBACnet gets a new
            // AppManager.
            object[] args = ctor.GetParameters().Select(p => p.ParameterType == typeof(myTreeNode) ? node
                : p.ParameterType == typeof(CommChannelBACnet) ? (object)node.bacnetNode.bacnetRoute.commChannel : new AppManager()).ToArray();
            return (Diagnostic)ctor.Invoke(args);
        }

        /// <summary>
        /// The comment lines the diagnostic's tree node shows
        /// </summary>
        public List<string> Shown(Diagnostic d)
        {
            // A diagnostic that never got a tree node yields one "(no tree node)" line instead of
            // null, so report lines always have text.
            return OnUI(() => d.displayTreeNode?.Nodes.Cast<TreeNode>().Select(n => n.Text).ToList() ?? new List<string> { "(no tree node)" });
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

    /// <summary>
    /// The host of DiagnosticTests: our channel on 127.0.0.1:47830, the stand-in 430001 on port 47831, and 430002 (port 47832),
    /// found and then stopped, for a device that does not answer
    /// </summary>
    public sealed class DiagnosticFixture : DiagnosticHost
    {
        public const uint StandIn = 430001;
        public const uint Silent = 430002;
        public const int SilentPort = 47832;

        public DiagnosticFixture() : base("DiagnosticTests", 47830, StandIn, 47831, 430099)
        {
        }

        TreeNodeDevice silentNode;

        /// <summary>
        /// The node of stand-in 430002, which was found and then stopped: it answers nothing
        /// </summary>
        public TreeNodeDevice SilentNode()
        {
            // The lock makes two tests asking at once start and discover the silent device only
            // once.
            lock (devices)
            {
                if (silentNode == null)
                {
                    devices.Start(Silent, SilentPort, "Silent Stand-in");
                    silentNode = Discover(Silent, SilentPort);
                    // Stopped only after discovery, so its node stays in the tree while nothing
                    // answers from it.
                    devices.Stop(Silent);
                }
                return silentNode;
            }
        }
    }

    [Collection("Loopback site")]
    public class DiagnosticTests : IClassFixture<DiagnosticFixture>
    {
        readonly DiagnosticFixture fx;

        public DiagnosticTests(DiagnosticFixture fx)
        {
            this.fx = fx;
        }

        /// <summary>
        /// The result as the tree shows it: the node's image and the comment lines under it
        /// </summary>
        void AssertShown(Diagnostic d, string image, string reason)
        {
            Assert.Equal(image, fx.OnUI(() => d.displayTreeNode.ImageKey));
            if (reason != null)
            {
                Assert.Contains(fx.OnUI(() => d.displayTreeNode.Nodes.Cast<TreeNode>().Select(n => n.Text).ToList()), t => t.Contains(reason));
            }
        }

        static string SummaryCSV()
        {
            // The summary file is named by the UTC date. FileShare.ReadWrite lets the read succeed
            // while the file is still open for writing elsewhere.
            string file = Path.Combine(Reports.applicationFileDirectory, "Reports - Summary", string.Format("Result Summary - {0:yyyy.MM.dd}.csv", DateTime.UtcNow));
            using (StreamReader sr = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return sr.ReadToEnd();
            }
        }

        [Fact]
        public void TheTreeHoldsTheStandInFromItsIAmWithItsObjectsAndProperties()
        {
            TreeNodeDevice node = fx.standInNode;
            Assert.IsType<TreeNodeChannel>(fx.OnUI(() => node.Parent));
            Assert.Equal(DiagnosticFixture.StandIn, node.device.bacnetDeviceObject.propObjectID.objectInstance);
            BACnetDevice dev = node.device;
            RespType list = dev.ReadPropertyResp(PROPERTY_ID.PROP_OBJECT_LIST, -1, false, false, 3000, 1, null);
            // Each reply is fed to the tree so the object and property nodes appear.
            fx.OnUI(() => fx.deviceTree.UpdateDeviceTreeView(list.bacnetInPacket));
            List<BACnetDatatypeObjectIdentifier> oids = list.GetBACnetProperty().values.OfType<BACnetDatatypeObjectIdentifier>().ToList();
            foreach (BACnetDatatypeObjectIdentifier oid in oids)
            {
                RespType name = dev.PollPropertyResp(oid, PROPERTY_ID.PROP_OBJECT_NAME, null, false, false, 3000, 1);
                fx.OnUI(() => fx.deviceTree.UpdateDeviceTreeView(name.bacnetInPacket));
            }
            List<TreeNodeObject> objects = fx.OnUI(() => node.Nodes.OfType<TreeNodeObject>().ToList());
            Assert.Equal(9, oids.Count);
            Assert.Equal(oids.Count, objects.Count);
            Assert.All(objects, o => Assert.True(fx.OnUI(() => o.Nodes.OfType<TreeNodeProperty>().Count()) >= 1));
            Assert.Contains(objects, o => fx.OnUI(() => o.Text).Contains("Zone Temp"));
        }

        [Fact]
        public void ARunEndsEachDiagnosticInItsResultOnTheTreeAndInTheSummary()
        {
            List<Diagnostic> diags = fx.Run(typeof(BITS_00041_DeviceObjectExists), typeof(BITS_00044_Out_Of_Band_WhoIs), typeof(PDiag0003WriteDeviceInstance),
                typeof(PDiag_0343_0002));
            // Index i is the diagnostic of the i-th type passed to Run.
            Assert.IsType<diagNotificationSuccess>(diags[0].diagNotificationLevel);
            AssertShown(diags[0], "checkmark.png", null);
            Assert.IsType<diagNotificationIgnore>(diags[1].diagNotificationLevel);
            AssertShown(diags[1], "questionRed.ico", "for registered Foreign Devices only");
            // a write diagnostic stops at its own login check: nobody is logged in
            Assert.IsType<diagNotificationIgnore>(diags[2].diagNotificationLevel);
            AssertShown(diags[2], "questionRed.ico", "You need to be logged in");
            // its own code says it is not written yet
            AssertShown(diags[3], "questionRed.ico", "Still have to implement this diagnostic");
            // ignored ones do not count as run
            Assert.Equal(2, DiagnosticManager.testsRun);
            Assert.Equal(1, DiagnosticManager.testsPassed);
            string csv = SummaryCSV();
            // Each CSV row starts with the diagnostic's ToString in quotes.
            Assert.Contains("\"" + diags[0] + "\",Pass", csv);
            Assert.Contains("\"" + diags[1] + "\",Ignored", csv);
            Assert.Contains("\"" + diags[3] + "\",Todo", csv);
        }

        [Fact]
        public void AStopRequestEndsTheRun()
        {
            // the first waits for a device that does not answer; the stop ends that wait and the run
            Type[] types = { typeof(BC_9_18_2_3_A_ReadingUnknownObject), typeof(BITS_00041_DeviceObjectExists), typeof(BITS_00042_MaxAPDU_Check) };
            DateTime start = DateTime.UtcNow;
            List<Diagnostic> diags = fx.Run(fx.SilentNode(), types, 1000);
            // About 1000 ms to the stop plus the run's wind-down, far under Run's 4 minute wait.
            Assert.True(DateTime.UtcNow - start < TimeSpan.FromSeconds(4));
            Assert.Equal(1, DiagnosticManager.testsRun);
            Assert.True(diags[0].diagnosticMarked);
            // Only the first diagnostic started. The two after the stop were never marked.
            Assert.False(diags[1].diagnosticMarked || diags[2].diagnosticMarked);
        }

        [Fact]
        public void DeviceInfoDiagnosticsCheckTheDeviceObject()
        {
            List<Diagnostic> diags = fx.Run(typeof(BITS_00042_MaxAPDU_Check), typeof(BITS_00050_ProtocolRevisionRead), typeof(BITS_00005_ProtocolVersion),
                typeof(BITS_00021_ReadSystemStatus), typeof(DiagnosticBIT00027objectTypesCheck2));
            Assert.All(diags, d => Assert.IsType<diagNotificationSuccess>(d.diagNotificationLevel));
            Assert.Equal(14u, fx.standInNode.device.protocolRevision.value.ToUInt());
        }

        [Fact]
        public void ReadPropertyDiagnosticsCheckTheReplies()
        {
            List<Diagnostic> diags = fx.Run(typeof(BC_9_18_1_2_A_ReadPropIndex1), typeof(BC_9_18_1_3_A_ReadingaPropertyFromtheDeviceObjectusingtheUnknownInstance),
                typeof(BC_9_18_2_1_A_ReadPropNonArrayIndex), typeof(BC_13_4_3_A_Bad_Tag));
            Assert.All(diags, d => Assert.IsType<diagNotificationSuccess>(d.diagNotificationLevel));
        }

        [Fact]
        public void BIBBAndProfileDiagnosticsCheckWhatTheDeviceClaims()
        {
            List<Diagnostic> diags = fx.Run(typeof(BITS_00046_Check_for_Minimum_Services), typeof(BITS_00043_CheckMSORelinquishDefaultValidType));
            Assert.IsType<diagNotificationSuccess>(diags[0].diagNotificationLevel);
            // the stand-in's Protocol_Object_Types_Supported has no Multi-state Output
            Assert.IsType<diagNotificationIgnore>(diags[1].diagNotificationLevel);
            AssertShown(diags[1], "questionRed.ico", "Multi State Outputs not supported");
        }

        [Fact]
        public void AnErrorReplyIsWhatTheUnknownObjectTestWants()
        {
            Diagnostic d = fx.Run(typeof(BC_9_18_2_3_A_ReadingUnknownObject)).Single();
            Assert.IsType<diagNotificationSuccess>(d.diagNotificationLevel);
        }

        [Fact]
        public void ADeviceThatDoesNotAnswerFails()
        {
            Diagnostic d = fx.Run(fx.SilentNode(), new[] { typeof(BC_9_18_2_3_A_ReadingUnknownObject) }).Single();
            Assert.IsType<diagNotificationFail>(d.diagNotificationLevel);
            // No reply at all fails it: it wanted an Error PDU, and the node shows disabled.ico.
            AssertShown(d, "disabled.ico", "expecting an Error PDU but received");
        }
    }
}
