/*
 * Runs the shared COV helper on an analog value with flags true, true, false, true, as a manual,
 * developer-only test.
 */
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;

namespace Diagnostics
{
    public class BC_8_2_1_M_Manual_Confirmed_Change_of_Value_Notification_from_AV_Present_Value_Property : BC_8_2_3_A_Confirmed_Change_of_Value_Notification_from_BI_Present_Value_Property
    {
        /// <summary>
        /// Runs after the base constructor, so these three markers override the inherited values.
        /// </summary>
        public BC_8_2_1_M_Manual_Confirmed_Change_of_Value_Notification_from_AV_Present_Value_Property(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            isWriteDiagnostic = true;
            isDeveloperOnly = true;
            isManualDiagnostic = true;
        }

        protected override void Execute()
        {
            ExecuteHelper_8_2_3(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_VALUE, true, true, false, true);
        }
    }

}
