/*
 * Runs the inherited change-of-state test on a binary value object with false as the final
 * ExecuteHelper argument, differing from the binary value confirmed class only in that flag.
 */
using GUILibrary;
using BACnetLibrary;
using static BACnetLibrary.BACnetEnums;
using Reporters;
using static Utilities.Helpers;

namespace Diagnostics
{
    public class BC_8_5_2_B_Intrinsic_Alarm_ǂ_Change_of_State_ǂ_BV_ǂ_Unconfirmed : BC_8_4_2_A_Intrinsic_Alarm_ǂ_Change_of_State_ǂ_BI_ǂ_Confirmed

    {

        public BC_8_5_2_B_Intrinsic_Alarm_ǂ_Change_of_State_ǂ_BV_ǂ_Unconfirmed(myTreeNode deviceTreeNode) : base(deviceTreeNode)

        {

        }



        protected override void Execute()

        {
            // The cast throws if device is not a BACnetNode; the recipient wraps the node the
            // manager's EstablishFirstUniqueTestNode returns.
            BACnetRecipient recipient = new BACnetRecipient(((BACnetNode)device).bacnetManager.EstablishFirstUniqueTestNode());
            ExecuteHelper(BACnetLibrary.BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_VALUE, recipient, false);
        }

    }

}
