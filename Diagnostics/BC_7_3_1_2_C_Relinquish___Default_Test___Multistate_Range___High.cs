/*
 * Runs the inherited multistate range check against the upper limit: Execute calls Helper with
 * LimitToTest.High, so each sampled object gets Number_of_States + 1 written and must reply with a
 * VALUE_OUT_OF_RANGE error. The constructor repeats the flags the base constructor already sets.
 */
using GUILibrary;
using DiagnosticSupport;
using BACnetLibrary;
using static BACnetLibrary.BACnetEnums;
namespace Diagnostics
{
    public class BC_7_3_1_2_C_Relinquish___Default_Test___Multistate_Range___High : BC_7_3_1_2_B_Relinquish___Default_Test___Multistate_Range___Low
    {
        public BC_7_3_1_2_C_Relinquish___Default_Test___Multistate_Range___High(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            isWriteDiagnostic = true;
            approximateDurationSecondsPerObject = 1;
        }
        protected override void Execute()
        {
            Diagnostic.Log(string.Format("Checking Relinquish_Default - that value > Number_of_States not accepted by IUT. (Not actually a 135.1 test, but related)"));
            Helper(PROPERTY_ID.PROP_RELINQUISH_DEFAULT, LimitToTest.High);
        }
    }
}
