/*
 * Exposes the library's diagnostic running flags, adds diagnostics to a device's list node without
 * repeating types already there, and raises the stop flags.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using GUILibrary;
using BaseLibrary;
using BACnetLibrary;

namespace Diagnostics
{
    public static class DiagSupport
    {
        public static bool diagnosticRunning
        {
            get { return BACnetLibrary.staticsForBACnetLibrary.diagnosticRunning; }
            set { BACnetLibrary.staticsForBACnetLibrary.diagnosticRunning = value; }
        }

        /// <summary>
        /// Mirrors a separate library flag and cannot be set from here.
        /// </summary>
        public static bool diagnosticsRunning
        {
            get { return BACnetLibrary.staticsForBACnetLibrary.diagnosticsRunning; }
            private set { }
        }
        /// <summary>
        /// Uses the same flag as diagnosticRunning, so setting either one changes both.
        /// </summary>
        public static bool diagnosticListRunning
        {
            get { return BACnetLibrary.staticsForBACnetLibrary.diagnosticRunning; }

            set { BACnetLibrary.staticsForBACnetLibrary.diagnosticRunning = value; }
        }


        public static void AddUniqueDiagnostics(myTreeNode mtnDiagnosticList, List<Diagnostic> diagList)
        {
            TreeNodeBACnetNode deviceNode = mtnDiagnosticList.Parent as TreeNodeBACnetNode;

            // Removes from the caller's list each diagnostic whose type already has a child node,
            // so a repeated call adds nothing new.
            foreach (myTreeNode mtn in mtnDiagnosticList.Nodes) diagList.RemoveAll(d => d.GetType() == ((TreeNodeDiagnostic)mtn).diagnostic.GetType());

            foreach (Diagnostic diag in diagList)
            {
                // Only diagnostics accepted for the parent device and not self-excluded get a tree
                // node.
                if (diag.IncludeThisDiagnostic(deviceNode.bacnetNode) && !diag.ExcludeThisDiagnostic())
                {
                    TreeNodeDiagnostic mtnDiagnosticName = new TreeNodeDiagnostic(diag.ToString());
                    mtnDiagnosticName.ImageKey = mtnDiagnosticName.SelectedImageKey = "questionRed.ico";
                    mtnDiagnosticName.diagnostic = diag;
                    diag.displayTreeNode = mtnDiagnosticName;
                    mtnDiagnosticList.Nodes.Add(mtnDiagnosticName);
                }
            }
        }
        public static bool ShutDownDiagnostics()
        {
            staticsForBaseLib.stopDiagnosticsAndScans = true;
            staticsForBaseLib.stopWaitingForPackets = true;
            // Does not wait for anything to stop; true means the shared running flag was already
            // clear when called.
            return (!diagnosticListRunning && !diagnosticRunning);
        }
    }
}
