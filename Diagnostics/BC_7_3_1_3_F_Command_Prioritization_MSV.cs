using System.Windows.Forms;

using GUILibrary;
using DiagnosticSupport;
using BACnetLibrary;
using Reporters;

namespace Diagnostics
{
    public class BC_7_3_1_3_F_Command_Prioritization_MSV_5 : BC_7_3_1_3_B_Command_Prioritization_BO
    {
        public BC_7_3_1_3_F_Command_Prioritization_MSV_5(myTreeNode device) : base(device)
        {
            ConfigureDiagnosticLabels("BC 135.1", "7.3.1.3-F", "Command Prioritization (Multistate Value) - Lowest priority 5");
        }

        protected override void Execute()
        {
            // Three distinct states, 1 to 3, so each value differs from the one before.
            BACnetDatatypeUnsignedInt[] values = new BACnetDatatypeUnsignedInt[] { new BACnetDatatypeUnsignedInt(1),
                new BACnetDatatypeUnsignedInt(2), new BACnetDatatypeUnsignedInt(3)};
            // The 5 must match the lowest priority named in the label.
            BC_7_3_1_3_helper(this, BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_VALUE, values, 5);
        }
    }
}
