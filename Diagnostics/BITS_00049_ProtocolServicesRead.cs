/*
 * Passes when the device confirms that Protocol_Services_Supported has been read, and fails
 * otherwise, since every implementation must provide it.
 */
using System.Windows.Forms;

using BACnetLibrary;

using DiagnosticSupport;

using GUILibrary;

using NamedPipeDiagnostics;

namespace Diagnostics
{
    public class BITS_00049_ProtocolServicesRead : DiagnosticOld
    {
        public BITS_00049_ProtocolServicesRead(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00049", "Have Protocol Services supported been read? (Required)");
        }

        protected override void Execute()
        {
            // Uses the device's own confirmation method, and a false return, whatever its cause,
            // is reported as a failed read.
            if (device.ConfirmProtocolServicesSupportedRead(false))
                MarkDiagnosticSuccess();
            else
                MarkDiagnosticFailed("tpde00766 - Could not read Protocol Services Supported, and this is required in all implementations");
        }
    }
}
