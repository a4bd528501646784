/*
 * Template for a private diagnostic: the constructor registers its labels and help link, and
 * Execute only reports that the diagnostic is not implemented yet.
 */
using System;
using GUILibrary;
using System.Windows.Forms;
using Reporters;
using BACnetLibrary;

namespace Diagnostics
{
    /// <summary>
    /// BITS - Template for Private Diagnostics
    /// </summary>
    public class PDiag00000example : Diagnostic
    {
        private String helpString = "http://www.protocol-diagnostics.example/wiki/index.php?title=BITS_PD00000";

        public PDiag00000example(CommChannelBACnet bnm, myTreeNode deviceTreeNode)
            : base(bnm, deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "PD00000", "Template for a Private Diagnostic", helpString);
        }

        protected override void Execute()
        {
            // Every run ends here, so this diagnostic never passes or fails because of anything
            // the device does.
            MarkDiagnosticProgramError("tpde00440 - Still need to implement this diagnostic");
        }
    }
}
