/*
 * Runs the inherited change-of-state test on a multi-state value object with false as the final
 * ExecuteHelper argument, differing from the multi-state value confirmed class only there.
 */
using GUILibrary;
using BACnetLibrary;
using static BACnetLibrary.BACnetEnums;
using Reporters;
using static Utilities.Helpers;

namespace Diagnostics
{
    public class BC_8_5_2_D_Intrinsic_Alarm_ǂ_Change_of_State_ǂ_MSV_ǂ_Unconfirmed : BC_8_4_2_A_Intrinsic_Alarm_ǂ_Change_of_State_ǂ_BI_ǂ_Confirmed

    {

        public BC_8_5_2_D_Intrinsic_Alarm_ǂ_Change_of_State_ǂ_MSV_ǂ_Unconfirmed(myTreeNode deviceTreeNode) : base(deviceTreeNode)

        {

        }



        protected override void Execute()
        {
            // The cast throws if device is not a BACnetNode; the recipient wraps the node the
            // manager's EstablishFirstUniqueTestNode returns.
            BACnetRecipient recipient = new BACnetRecipient(((BACnetNode)device).bacnetManager.EstablishFirstUniqueTestNode());
            ExecuteHelper(OBJECT_TYPE.OBJECT_MULTI_STATE_VALUE, recipient, false);
        }

    }

}
