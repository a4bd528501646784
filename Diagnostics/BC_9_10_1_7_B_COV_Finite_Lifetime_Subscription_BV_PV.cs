/*
 * Runs the shared COV helper on a binary value with flags false, true, true, true. It inherits the
 * writing marker and the 135-second estimate from the finite-lifetime binary input test.
 */
using BACnetLibrary;
using BACnetLibrary.Clauses;
using DiagnosticSupport;
using GUILibrary;

namespace Diagnostics
{
    // BC_9_10_1_B_COV_Finite_Lifetime_Subscription_BV_PV
    public class BC_9_10_1_7_B_COV_Finite_Lifetime_Subscription_BV_Present_Value : BC_9_10_1_7_A_COV_Finite_Lifetime_Subscription_BI_Present_Value
    {
        public BC_9_10_1_7_B_COV_Finite_Lifetime_Subscription_BV_Present_Value(myTreeNode deviceTreeNode) : base(deviceTreeNode) { }

        protected override void Execute()
        {
            ExecuteHelper_8_2_3(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_VALUE, false, true, true, true);
        }
    }
}
