/*
 * Main starts a BACnet channel whose packet handler stores the matching I-Am in a captured
 * variable, builds the window, and hands the work to a background thread started once the window
 * is shown. That thread runs Host and closes the form when it finishes, which ends
 * Application.Run. Host reads the stored I-Am through a delegate, so it sees a packet that arrives
 * while it waits. Every tree and diagnostic-list access goes through form.Invoke onto the UI
 * thread. The worker blocks on an event until the run's completion callback sets it, then prints
 * the results from the diagnostics and DiagnosticManager.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BACnetLibrary;
using Diagnostics;
using DiagnosticSupport;
using GUILibrary;

namespace DiagnosticsHost
{
    /// <summary>
    /// Does a host's part for the diagnostics library, and no more: a window with a TreeView and a DeviceTreeView, a BACnet
    /// channel on loopback, the device found by Who-Is, its List of Tests from ActiveDiagSetup.AddDiagList, run with
    /// DiagnosticOld.RunDiagnosticsForTreenode; each diagnostic's name and result are printed, then the totals.
    /// Arguments: [our port (47819)] [device port (47808)] [device instance (389001)] [duration limit, seconds (60)]
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Arguments are positional, so giving a device port means also giving our port;
            // int.Parse and uint.Parse throw on text that is not a number.
            int ourPort = args.Length > 0 ? int.Parse(args[0]) : 47819;
            int devicePort = args.Length > 1 ? int.Parse(args[1]) : 47808;
            uint deviceInstance = args.Length > 2 ? uint.Parse(args[2]) : 389001;
            // a host's Menu->Settings duration limit: diagnostics expected to take longer are skipped
            Diagnostic.durationLimit = args.Length > 3 ? int.Parse(args[3]) : 60;

            BACnetManager manager = new BACnetManager("Diagnostics host", 389999);
            BACnetInPacket iAm = null;
            // Called for each received packet; only an I-Am from the wanted instance is stored,
            // and a later one replaces it.
            manager.AppLayerHandler = pkt =>
            {
                APDUUnconfirmedServiceRequestIAm i = pkt.bacnetMessage as APDUUnconfirmedServiceRequestIAm;
                if (i != null && i.deviceInstance == deviceInstance) iAm = pkt;
                return false;
            };
            string connections = Path.Combine(Path.GetTempPath(), "Diagnostics host Connections.xls");
            File.WriteAllText(connections, "Loopback, 127.0.0.1, " + ourPort + ", 127.255.255.255:" + devicePort + ", 0\n");
            manager.StartListeners(connections);

            Form form = new Form { Text = "Diagnostics host" };
            TreeView treeView = new TreeView { Dock = DockStyle.Fill };
            Label label = new Label { Dock = DockStyle.Bottom };
            form.Controls.Add(treeView);
            form.Controls.Add(label);
            DeviceTreeView deviceTree = new DeviceTreeView(treeView);
            // These statics must be set before any diagnostic runs, since the diagnostics library
            // reads them.
            Diagnostic.shadowTreeViewDevices = deviceTree;
            Diagnostic.labelLastTest = label;
            staticsForBACnetLibrary.labelRunningShadow = label;

            // Stays 1 when Host throws, so the process then exits with failure.
            int result = 1;
            // Started from Shown because form.Invoke needs the window's handle; IsBackground lets
            // the process end even if the thread still runs.
            form.Shown += (s, e) => new Thread(() =>
            {
                try
                {
                    result = Host(form, manager, deviceTree, deviceInstance, () => iAm);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
                form.Invoke(new Action(form.Close));
            }) { IsBackground = true }.Start();
            Application.Run(form);
            manager.Close();
            return result;
        }

        static int Host(Form form, BACnetManager manager, DeviceTreeView deviceTree, uint deviceInstance, Func<BACnetInPacket> iAm)
        {
            manager.SendWhoIsLocalBroadcast();
            // Polls up to 100 times at 100 ms, so about 10 seconds.
            for (int i = 0; i < 100 && iAm() == null; i++) Thread.Sleep(100);
            if (iAm() == null)
            {
                Console.WriteLine("No I-Am from device " + deviceInstance);
                return 1;
            }
            TreeNodeDevice node = (TreeNodeDevice)form.Invoke(new Func<TreeNodeDevice>(() =>
            {
                deviceTree.UpdateDeviceTreeView(iAm());
                return deviceTree.FindTreeNodeDevice((int)deviceInstance);
            }));
            myTreeNode list = (myTreeNode)form.Invoke(new Func<myTreeNode>(() => ActiveDiagSetup.AddDiagList(node)));
            Diagnostic[] diagnostics = (Diagnostic[])form.Invoke(new Func<Diagnostic[]>(() =>
                list.Nodes.OfType<TreeNodeDiagnostic>().Select(t => t.diagnostic).ToArray()));
            Console.WriteLine("Device " + deviceInstance + ": " + diagnostics.Length + " diagnostics");

            ManualResetEvent done = new ManualResetEvent(false);
            // Only the worker blocks on done; the UI thread keeps pumping messages while the run
            // goes on.
            form.Invoke(new Action(() => DiagnosticOld.RunDiagnosticsForTreenode(node, () => done.Set(), RunFilterMode.All)));
            done.WaitOne();

            foreach (Diagnostic d in diagnostics)
            {
                // The first child node's text serves as the reason; it is null when there is no
                // display node or it has no children.
                string reason = (string)form.Invoke(new Func<string>(() =>
                    d.displayTreeNode?.Nodes.Cast<TreeNode>().Select(n => n.Text).FirstOrDefault()));
                Console.WriteLine("{0}: {1}{2}", d, Result(d), reason == null ? "" : " - " + reason);
            }
            Console.WriteLine("Run {0}, passed {1}", DiagnosticManager.testsRun, DiagnosticManager.testsPassed);
            return 0;
        }

        /// <summary>
        /// The diagnostic's notification level, e.g. Success, Fail, Ignore, Skipping, NotTested
        /// </summary>
        static string Result(Diagnostic d)
        {
            // A level of type diagNotificationFail gives "Fail"; a null level gives "NotTested".
            return d.diagNotificationLevel?.GetType().Name.Replace("diagNotification", "") ?? "NotTested";
        }
    }
}
