/*
 * Runs the shared COV helper on a binary input with flags false, true, true, true. In these files
 * the third flag is true only in the finite-lifetime tests.
 */
using BACnetLibrary;
using BACnetLibrary.Clauses;
using DiagnosticSupport;
using GUILibrary;

namespace Diagnostics
{
    // COV - Finite Lifetime Subscription
    public class BC_9_10_1_7_A_COV_Finite_Lifetime_Subscription_BI_Present_Value : BC_8_2_3_A_Confirmed_Change_of_Value_Notification_from_BI_Present_Value_Property
    {
        /// <summary>
        /// The finite-lifetime subclasses built on this constructor inherit the writing marker and
        /// the 135-second estimate.
        /// </summary>
        public BC_9_10_1_7_A_COV_Finite_Lifetime_Subscription_BI_Present_Value(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            isWriteDiagnostic = true;
            approximateDurationSeconds = 135;
        }

        protected override void Execute()
        {
            ExecuteHelper_8_2_3(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_INPUT, false, true, true, true);
        }
    }
}
