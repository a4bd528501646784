/*
 * Two Number_Of_States range diagnostics reuse Helper from the multistate Relinquish_Default
 * low-range test but aim it at Present_Value, one with the low limit and one with the high limit.
 * Only Execute is overridden, and all setup comes from the base constructor.
 */
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;
using NamedPipeDiagnostics;
using Reporters;

namespace Diagnostics
{
    public class BC_7_3_1_15_A_Number___of___States_Range_Test_Low : BC_7_3_1_2_B_Relinquish___Default_Test___Multistate_Range___Low
    {

        public BC_7_3_1_15_A_Number___of___States_Range_Test_Low(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
        }

        protected override void Execute()
        {
            Diagnostic.Log("Checking that value '0' is not accepted by IUT for Present_Value", true);
            Helper(PROPERTY_ID.PROP_PRESENT_VALUE, LimitToTest.Low);
        }
    }

    public class BC_7_3_1_15_B_Number___of___States_Range_Test_High : BC_7_3_1_2_B_Relinquish___Default_Test___Multistate_Range___Low
    {

        public BC_7_3_1_15_B_Number___of___States_Range_Test_High(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
        }

        protected override void Execute()
        {
            Diagnostic.Log("Checking that value NUMBER_OF_STATES+1 is not accepted by IUT for Present_Value", true);
            // LimitToTest.High selects the upper bound, which the log text gives as
            // Number_Of_States plus one.
            Helper(PROPERTY_ID.PROP_PRESENT_VALUE, LimitToTest.High);
        }
    }

}
