using System.Windows.Forms;

using GUILibrary;
using DiagnosticSupport;
using BACnetLibrary;
using Reporters;

namespace Diagnostics
{
    /// <summary>
    /// Derives from DiagnosticNew, not the binary-output test, so the helper is called through its
    /// declaring class.
    /// </summary>
    public class BC_7_3_1_3_C_Command_Prioritization_MSO_5 : DiagnosticNew
    {
        public BC_7_3_1_3_C_Command_Prioritization_MSO_5(myTreeNode device) : base(device)
        {
            approximateDurationSeconds = 4;
            isWriteDiagnostic = true;  // We don't really want to run in train mode without this.
        }

        protected override void Execute()
        {
            BACnetDatatypeUnsignedInt[] values = new BACnetDatatypeUnsignedInt[] { new BACnetDatatypeUnsignedInt(1),
                new BACnetDatatypeUnsignedInt(2), new BACnetDatatypeUnsignedInt(3)};
            // Three distinct states, 1 to 3; 5 is the lowest priority written.
            BC_7_3_1_3_B_Command_Prioritization_BO.BC_7_3_1_3_helper(this, BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_OUTPUT, values, 5);
        }
    }
}
