/*
 * Runs the shared COV helper on an analog output with flags false, false, false, true. Its second
 * flag is false, where the analog present-value tests pass true.
 */
using BACnetLibrary;
using BACnetLibrary.Clauses;
using DiagnosticSupport;
using GUILibrary;

namespace Diagnostics
{
    public class BC_8_2_2_B_Confirmed_Change_of_Value_Notification_from_AO_Status_Flags_Property : BC_8_2_3_A_Confirmed_Change_of_Value_Notification_from_BI_Present_Value_Property
    {
        public BC_8_2_2_B_Confirmed_Change_of_Value_Notification_from_AO_Status_Flags_Property(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            isWriteDiagnostic = true;
        }

        protected override void Execute()
        {
            ExecuteHelper_8_2_3(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_OUTPUT, false, false, false, true);
        }
    }
}
