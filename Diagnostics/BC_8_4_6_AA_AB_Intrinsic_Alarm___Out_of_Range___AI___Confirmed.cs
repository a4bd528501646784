/*
 * Two variants of the analog input out-of-range alarm test. Each names the first unique test node
 * as the notification recipient and hands off to the shared ExecuteOutOfRangeAlarmTest from the
 * base class. They differ in the last two boolean arguments and in whether the diagnostic is
 * flagged manual.
 */
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;
using Reporters;

namespace Diagnostics
{
    public class BC_8_4_6_AA_Manual_Intrinsic_Alarm_ǂ_Out_of_Range_ǂ_AI_ǂ_Confirmed : BC_8_4_6_A_Intrinsic_Alarm_ǂ_Out_of_Range_ǂ_Confirmed
    {
        public BC_8_4_6_AA_Manual_Intrinsic_Alarm_ǂ_Out_of_Range_ǂ_AI_ǂ_Confirmed(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            // Only this variant sets the manual flag; the Addlist variant keeps whatever the base
            // constructor set.
            isManualDiagnostic = true;
        }

        protected override void Execute()
        {
            var recipient= new BACnetRecipient(device.bacnetManager.EstablishFirstUniqueTestNode());
            ExecuteOutOfRangeAlarmTest(recipient, true, BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_INPUT, false, true);       
           
        }
    }

    public class BC_8_4_6_AB_Intrinsic_Alarm_ǂ_Out_of_Range_ǂ_AI_ǂ_Confirmed_Using_Addlist : BC_8_4_6_A_Intrinsic_Alarm_ǂ_Out_of_Range_ǂ_Confirmed
    {
        public BC_8_4_6_AB_Intrinsic_Alarm_ǂ_Out_of_Range_ǂ_AI_ǂ_Confirmed_Using_Addlist(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
        }

        protected override void Execute()
        {
            var recipient= new BACnetRecipient(device.bacnetManager.EstablishFirstUniqueTestNode());
            // The last two arguments here are true, false, the reverse of the manual variant's
            // false, true; everything else is identical.
            ExecuteOutOfRangeAlarmTest(recipient, true, BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_INPUT, true, false);        
           
        }
    }
}
