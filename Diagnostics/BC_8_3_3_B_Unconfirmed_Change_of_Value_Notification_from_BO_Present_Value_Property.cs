using BACnetLibrary;
using BaseLibrary;
using DiagnosticPrivate;
using DiagnosticSupport;
using GUILibrary;
using BACnetLibrary.Clauses;

namespace Diagnostics
{
    /// <summary>
    /// Behavior-based test to check the unconfirmed COV notification from binary output present value.
    /// </summary>
    public class BC_8_3_3_B_Unconfirmed_Change_of_Value_Notification_from_BO_Present_Value_Property : BC_8_2_3_A_Confirmed_Change_of_Value_Notification_from_BI_Present_Value_Property
    {
        public BC_8_3_3_B_Unconfirmed_Change_of_Value_Notification_from_BO_Present_Value_Property(myTreeNode deviceTreeNode) : base(deviceTreeNode) { }

        protected override void Execute()
        {
            // Arguments match the confirmed 8.2.3 B test except the last one, which is false here;
            // the confirmed-notification classes pass true.
            ExecuteHelper_8_2_3(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_OUTPUT, false, true, false, false);
        }
    }
}
