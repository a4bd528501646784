/*
 * Defines a diagnostic that never touches the device: Execute logs a to-do message tied to a
 * release target and then marks the test ignored, so it never passes or fails.
 */
using BACnetLibrary;

using DiagnosticPrivate;

using DiagnosticSupport;

using GUILibrary;

using NamedPipeDiagnostics;
using Reporters;

namespace Diagnostics
{
    class BC_10_8_5_Hop_Count_Protection : DiagnosticNew
    {
        public BC_10_8_5_Hop_Count_Protection(myTreeNode deviceTreeNode)
        :base(deviceTreeNode)
        {
            // Configuration for the base class: no writes, open to all users, no router needed, a
            // Device object required, and about two seconds expected.
            isWriteDiagnostic = false;
            isDeveloperOnly = false;
            requiresIUTbeRouter = false;
            requiresDeviceObject = true;
            approximateDurationSeconds = 2;
        }

        protected override void Execute()
        {
            Reports.MessageTodo("m1880 - Has BTL modified this test yet?", ReleaseTarget.Version2BTLmodification);

            MarkDiagnosticIgnore("tpde01525 - As per discussions with BTL, this is an invalid BTL test. Ignoring until further notice.");
        }
    }
}
