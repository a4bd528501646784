/*
 * Runs the same indefinite disable and re-enable sequence as its base class, but passes an
 * explicit duration to the shared helper.
 */
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;
using Reporters;
using BaseLibrary;
using static BACnetLibrary.BACnetEnums;
using static Reporters.Constants;

namespace Diagnostics
{
    public class BC_9_24_1_1_B_Indefinite_Duration_Restored_by_DCC : BC_9_24_1_1_A_Indefinite_Duration_Restored_by_DCC
    {
        public BC_9_24_1_1_B_Indefinite_Duration_Restored_by_DCC(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.24.1.1-B", "Comm Control Indefinite - Method B, restored by DCC");
        }

        protected override void Execute()
        {
            // A duration of -1 replaces the null that the base class passes, so the Device
            // Communication Control request is sent with a duration value.
            CommControlHelper(-1);
        }

    }
}
