/*
 * Provides a diagnostic base with helpers for finding an object by name and checking service
 * support. It also holds static plumbing that builds and trims the list of diagnostics under a
 * device's tree node and launches them. PrepareDiagnosticList gathers diagnostics from the
 * device's diagnostics child node, and RunDiagnostics hands them to DiagnosticManager on a
 * background thread. Filter lists of diagnostic names are read from XML files by
 * LoadFiltersFromFile. The filter methods first collect tree nodes to drop and then remove them,
 * marshaling removal onto the tree view's UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;

using BACnetLibrary;
using BaseLibrary;
using GUILibrary;
using Diagnostics;
using System.Windows.Forms;

namespace DiagnosticSupport
{
    public class DiagnosticOld : Diagnostic
    {



        /// <summary>
        /// The setter writes and saves the application settings on every assignment.
        /// </summary>
        public static bool showOnlyRouterTests
        {
            get => Properties.Settings.Default.showOnlyRouterTests;
            set { Properties.Settings.Default.showOnlyRouterTests = value; Properties.Settings.Default.Save(); }
        }
        /// <summary>
        /// Saves only when the value actually changes, unlike showOnlyRouterTests.
        /// </summary>
        public static bool stresstests
        {
            get => Properties.Settings.Default.stresstests;
            set
            {
                if (Properties.Settings.Default.stresstests != value)
                {
                    Properties.Settings.Default.stresstests = value;
                    Properties.Settings.Default.Save();
                }
            }
        }

        public DiagnosticOld(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
        }

        /// <summary>
        /// Wraps the name in a character string using the device's encoding. A null lookup,
        /// including one the protected overload has already marked skipped or failed, becomes
        /// ExceptionDiagSkip so the test stops here.
        /// </summary>
        public BACnetObject DiscoverObject(string bacnetObjectName)
        {
            BACnetObject ret = DiscoverObject(new BACnetDatatypeCharacterString(device.bacnetEncoding, bacnetObjectName));
            if (ret == null)
            {
                 throw new ExceptionDiagSkip($"Object [{bacnetObjectName}] not found in the target device, test cannot continue");
            }
            return ret;
        }

        /// <summary>
        /// Sends Who-Has for the name and waits for an I-Have. A timeout marks the diagnostic
        /// skipped, any other response marks it failed, and both cases return null. On success the
        /// object is built from the object ID carried in the I-Have.
        /// </summary>
        protected BACnetObject DiscoverObject(BACnetDatatypeCharacterString bacnetObjectName)
        {
            Log($"Confirm that a BACnet Object name [{bacnetObjectName}] exists.", true);
            device.SendWhoHas(bacnetObjectName);
            // Waits with an extra time of 5000 for an unconfirmed I-Have, requiring the adverb to
            // match but not the source or destination.
            ReqType r = WaitForRequest(
                extraTime: 5000,

                requireSpecifiedAdverb: true,

                requireSpecifiedDestination: false,
                requireSpecifiedSource: false,

                messageTypeAPP: null,
                confirmedMessageType: null,
                unconfirmedMessageType: APDUUnconfirmedService.UNCONFIRMED_SERVICE.I_HAVE,

                messageTypeNet: null);
            if (r is ReqTypeTimeout)
            {
                MarkDiagnosticSkippingTest("tpde00796 - Timeout searching for: " + bacnetObjectName);
                return null;
            }
            if (!(r is ReqTypeIHave))
            {
                MarkDiagnosticFailed($"tpde00797 - Unexpected response [{r}] from Device after issuing [Who-Has:{bacnetObjectName}]");
                return null;
            }
            return BACnetObject.Factory(device, (r as ReqTypeIHave).bacnetObject.objectID);
        }

        /// <summary>
        /// Check service bit map to determine if WPM is supported
        /// </summary>
        /// <returns></returns>
        public bool CheckWritePropertyMultipleSupported()
        {
            //Check if write property multiple is supported
            if (!ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.WRITE_PROP_MULTIPLE, false))
            {
                // if not supported skip the test
                MarkDiagnosticIgnore("tpde00089 - Write Property Multiple not supported, ignoring test");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Static, so one list is shared by every diagnostic instance.
        /// </summary>
        public static List<BTtransponder> transponserList = new List<BTtransponder>();

        /// <summary>
        /// Returns at once: the list runs on a background thread that does not keep the process
        /// alive, and onCompletion is later called on that thread.
        /// </summary>
        public static void RunDiagnostics(List<Diagnostic> diagList, delegateOnCompletion onCompletion, RunFilterMode runFilterMode)
        {
            Thread dt = new Thread(DiagnosticManager.RunDiagnostics) { Name = "m0908 - Diagmanager 3", IsBackground = true };
            dt.Start(new DiagnosticControl(diagList, onCompletion));
        }

        /// <summary>
        /// Builds the list from the tree node using the given filter mode, then starts it running
        /// in the background.
        /// </summary>
        public static void RunDiagnosticsForTreenode(TreeNodeBACnetNode mtnd, delegateOnCompletion onCompletion, RunFilterMode runFilterMode)
        {
            List<Diagnostic> dl = PrepareDiagnosticList(mtnd, runFilterMode);
            RunDiagnostics(dl, onCompletion, runFilterMode);
        }

        public static List<Diagnostic> PrepareDiagnosticList(TreeNodeBACnetNode mtnd, RunFilterMode mode)
        {
            // Expanding touches the control, so it is done only when already on the UI thread;
            // from a worker thread the node is left as it is.
            if (!mtnd.TreeView.InvokeRequired)
            {
                mtnd.Expand();
            }

            myTreeNode tnd = null;
            foreach (myTreeNode tn in mtnd.Nodes)
            {
                // The diagnostics child is found by matching its text against the ANA_DIAGNOSTICS
                // description; the filter methods below match on leaf type instead.
                if (tn.Text.Contains(BACnetEnums.EnumToDescription(myTreeNode.TREENODE_LEAF_TYPE.ANA_DIAGNOSTICS)))
                {
                    tnd = tn;
                    break;
                }
            }
            if (tnd == null)
            {
                // A device node without a diagnostics child cannot supply a list.
                throw new Exception("m0909");
            }
            else
            {

                List<Diagnostic> l = new List<Diagnostic>();
                foreach (myTreeNode tn in tnd.Nodes)
                {
                    if (tn is TreeNodeDiagnostic)
                    {
                        // In Remaining mode, diagnostics already marked are left out; any other
                        // mode takes every TreeNodeDiagnostic child. Children of other types are
                        // skipped.
                        if (mode != RunFilterMode.Remaining || !(tn as TreeNodeDiagnostic).diagnostic.diagnosticMarked)
                        {
                            l.Add((tn as TreeNodeDiagnostic).diagnostic);
                        }
                    }
                }
                return l;
            }

        }
        /// <summary>
        /// Signature used to marshal TNremove through Control.Invoke.
        /// </summary>
        delegate void TNremoveDelegate(TreeNode tnroot, TreeNode tnleaf);
        private static void TNremove(TreeNode tnroot, TreeNode tnleaf)
        {
            tnroot.Nodes.Remove(tnleaf);
        }
        /// <summary>
        /// Trims the device's diagnostics node by comparing each diagnostic's ToString with the
        /// node's include and exclude lists, then saves the device parameters.
        /// </summary>
        public static void ApplyIncludeExcludeFiltersToListOfTests(TreeNodeBACnetNode treeNodeDevice)
        {
            try
            {
                List<TreeNode> removeList = new List<TreeNode>();

                myTreeNode tn = null;
                foreach (myTreeNode tnx in treeNodeDevice.Nodes)
                {
                    if (tnx.leafType == myTreeNode.TREENODE_LEAF_TYPE.ANA_DIAGNOSTICS)
                    {
                        tn = tnx;
                        break;
                    }
                }

                if (tn != null)
                {
                    // Each child is expected to be a TreeNodeDiagnostic; otherwise tnd is null,
                    // reading its diagnostic throws, and the error surfaces as m2139.
                    foreach (TreeNode tn2 in tn.Nodes)
                    {
                        TreeNodeDiagnostic tnd = tn2 as TreeNodeDiagnostic;
                        // An exclude match removes the node regardless of the include list. The
                        // include list applies only when it has entries, and then it removes every
                        // node it does not name. Example: include {A, B} with exclude {B} keeps
                        // only A.
                        if (
                                treeNodeDevice.excludeFilterList != null
                            && treeNodeDevice.excludeFilterList.Contains(tnd.diagnostic.ToString())
                            )
                        {
                            removeList.Add(tn2);
                        }
                        else if (
                                treeNodeDevice.includeFilterList != null
                            && treeNodeDevice.includeFilterList.Count > 0
                            )
                        {
                            if (!treeNodeDevice.includeFilterList.Contains(tnd.diagnostic.ToString()))
                            {
                                removeList.Add(tn2);
                            }

                        }
                    }
                    // Removal waits until enumeration ends, because Nodes cannot change while it
                    // is being iterated.
                    foreach (TreeNode tn2 in removeList)
                    {
                        try
                        {
                            // While a regression is running nothing is removed, though parameters
                            // are still saved. Otherwise Invoke always goes through the UI control
                            // and blocks until the UI thread has run TNremove.
                            if (!BaseLibrary.UserManagement.regressionRunning)
                            {
                                Diagnostic.shadowTreeViewDevices.TreeViewOnUI2.Invoke(new TNremoveDelegate(TNremove), new object[] { tn, tn2 });
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed removal is reported, and the remaining removals are still
                            // tried.
                            Reporters.Reports.MessagePanic("m2137", ex);
                        }
                    }
                }
                else
                {
                    throw new ProgrammingException("m2138");
                }
            }
            catch (Exception e)
            {
                // Any error, including the missing-node case above, is rethrown wrapped as m2139,
                // and the save below is then skipped.
                throw new ProgrammingException("m2139", e);
            }
            treeNodeDevice.bacnetNode.bacnetNodeParameters.Save(treeNodeDevice.bacnetNode);
        }

        /// <summary>
        /// Keeps only the diagnostics named in the given filter file. Unlike the method above,
        /// errors are reported rather than thrown, and parameters are not saved.
        /// </summary>
        public static void ApplyFilterToDeviceTests(TreeNodeBACnetNode treeNodeDevice, string filterName)
        {
            try
            {
                List<TreeNode> removeList = new List<TreeNode>();

                myTreeNode tn = null;
                foreach (myTreeNode tnx in treeNodeDevice.Nodes)
                {
                    if (tnx.leafType == myTreeNode.TREENODE_LEAF_TYPE.ANA_DIAGNOSTICS)
                    {
                        tn = tnx;
                        break;
                    }
                }

                if (tn != null)
                {
                    List<string> incfilterlist = LoadFiltersFromFile(filterName);
                    // A missing or unreadable file leaves the tree unchanged.
                    if (incfilterlist == null)
                        {
                            return;
                        }

                        // The foreach casts each child to TreeNodeDiagnostic, so any other node
                        // type throws InvalidCastException, which the outer catch reports.
                        foreach (TreeNodeDiagnostic tnd in tn.Nodes)
                    {
                        // An empty filter list removes nothing.
                        if (
                              incfilterlist.Count > 0
                            )
                        {
                            if (!incfilterlist.Contains(tnd.diagnostic.ToString()))
                            {
                                removeList.Add(tnd);
                            }

                        }
                    }
                    foreach (TreeNode tn2 in removeList)
                    {
                        try
                        {
                            // Removes directly when already on the UI thread, and goes through
                            // Invoke only from other threads.
                            if (Diagnostic.shadowTreeViewDevices.TreeViewOnUI2.InvokeRequired)
                            {
                                Diagnostic.shadowTreeViewDevices.TreeViewOnUI2.Invoke(new TNremoveDelegate(TNremove), new object[] { tn, tn2 });
                            }
                            else
                            {
                                TNremove(tn, tn2);
                            }
                        }
                        catch (Exception ex)
                        {
                            Reporters.Reports.MessagePanic("m1384", ex);
                        }
                    }
                }
                else
                {
                    throw new ProgrammingException("m1475");
                }
            }
            catch (Exception e)
            {
                Reporters.Reports.MessagePanic("m2057", e);
            }
            return;
        }

        /// <summary>
        /// Returns the filterList of a FilterToSerialize read from the XML file. It returns null if
        /// the name is empty, the file does not exist, or deserialization fails.
        /// </summary>
        public static List<string> LoadFiltersFromFile(string filename)
        {
            if (string.IsNullOrEmpty(filename) || !File.Exists(filename))
                return null;

            Stream fs = null;
            try
            {
                List<string> loadedFilterList = new List<string>();
                fs = File.Open(filename, FileMode.Open);
                FilterToSerialize filterToSerialize = new FilterToSerialize();

                XmlSerializer xmlDeserializer = XmlSerializer.FromTypes(new[] { typeof(FilterToSerialize) })[0];

                filterToSerialize = (FilterToSerialize)xmlDeserializer.Deserialize(fs);
                return filterToSerialize.filterList;
            }
            catch (Exception)
            {
                // Shows a modal box on the calling thread, then falls through to return null.
                MessageBox.Show(
                            $"Filter [{filename}] could not be loaded",
                            "File not found",
                            MessageBoxButtons.OK);
            }
            finally
            {
                // Runs on both the return path and the error path, closing the stream only if it
                // was opened.
                fs?.Close();
            }

            return null;
        }

        /// <summary>
        /// Loads the include or exclude file named in the node's parameters. On success it stores
        /// that list on the node and clears the other, so only one kind of filter is active at a
        /// time. On failure both lists on the node are left as they were.
        /// </summary>
        public static List<string> LoadDiagnosticFilter(TreeNodeBACnetNode tn, bool include)
        {
            string filter = null;
            if (include) filter = tn.bacnetNode.bacnetNodeParameters.includeFilterFilename;
            if (!include) filter = tn.bacnetNode.bacnetNodeParameters.excludeFilterFilename;
            List<string> flist = LoadFiltersFromFile(filter);
            if (flist == null)
            {
                return null;
            }
            else
            {
                if (include)
                {
                    tn.includeFilterList = flist;
                    tn.excludeFilterList = null;
                }
                else
                {
                    tn.excludeFilterList = flist;
                    tn.includeFilterList = null;
                }
                return flist;
            }
        }



    }


}
