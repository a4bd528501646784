/*
 * Runs the shared COV helper on an analog output with all four flags true. Construction and
 * settings come unchanged from the finite-lifetime binary input test it extends.
 */
using BACnetLibrary;
using BACnetLibrary.Clauses;
using DiagnosticSupport;
using GUILibrary;

namespace Diagnostics
{
    // 9-10-1-7-F COV Finite Lifetime Subscription AO Present Value
    public class BC_9_10_1_7_F_COV_Finite_Lifetime_Subscription_AO_Present_Value : BC_9_10_1_7_A_COV_Finite_Lifetime_Subscription_BI_Present_Value
    {
        public BC_9_10_1_7_F_COV_Finite_Lifetime_Subscription_AO_Present_Value(myTreeNode deviceTreeNode) : base(deviceTreeNode) { }

        protected override void Execute()
        {
            ExecuteHelper_8_2_3(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_OUTPUT, true, true, true, true);
        }
    }
}
