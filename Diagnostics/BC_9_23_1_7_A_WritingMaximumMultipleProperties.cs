/*
 * Placeholder for the maximum-properties Write Property Multiple test. After the write-enabled
 * gate and the Services_Supported check it throws ExceptionTodo, so the test ends in that
 * exception on a device that supports the service and is marked ignored otherwise.
 */
using System.Windows.Forms;

using GUILibrary;

using BACnetLibrary;
using GeneralLibrary;
using DiagnosticSupport;
using Diagnostics;


namespace Diagnostics
{
    public class BC_9_23_1_7_A_WritingMaximumMultipleProperties : Diagnostic
    {

        public string helpString = "http://www.testwiki.example/wiki/index.php?title=BC 9.23.1.7";


        public BC_9_23_1_7_A_WritingMaximumMultipleProperties (AppManager apm, CommChannelBACnet bnm, myTreeNode deviceTreeNode) :
            base(apm, bnm, deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.23.1.7", "Write Property Multiple - Maximum Multiple Properties", helpString);
        }

        protected override bool isWriteDiagnostic { get { return true; } }

        protected override void Execute()
        {

            if (!CheckWriteEnabled())
                return;

            ConfirmProtocolServicesSupportedRead();
            if (!device.propertyProtocolServices.GetService(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_WRITE_PROP_MULTIPLE))
            { this.MarkDiagnosticIgnore("tpde00373 - Write Property Multiple not supported, ignoring test"); return; }


            // Thrown whenever both checks above pass.
            throw new ExceptionTodo("tpde00374 - Yet to implement this, based on 9.20.1.2");
        }
    }

}
