/*
 * Runs the shared out-of-range alarm test against analog value objects with false as the second
 * argument and both trailing flags false, naming the first unique test node as recipient.
 */
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;
using Reporters;

namespace Diagnostics
{
    public class BC_8_5_6_C_Intrinsic_Alarm_ǂ_Out_of_Range_ǂ_AV_ǂ_Unconfirmed : BC_8_4_6_A_Intrinsic_Alarm_ǂ_Out_of_Range_ǂ_Confirmed
    {
        public BC_8_5_6_C_Intrinsic_Alarm_ǂ_Out_of_Range_ǂ_AV_ǂ_Unconfirmed(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
        }

        protected override void Execute()
        {
            var recipient = new BACnetRecipient(device.bacnetManager.EstablishFirstUniqueTestNode());
            ExecuteOutOfRangeAlarmTest(recipient, false, BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_VALUE, false, false);        
           
        }
    }
}
