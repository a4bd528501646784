/*
 * Binary Input variant with only TO_NORMAL enabled. The inherited helper checks that no
 * notification arrives on entering OFFNORMAL and that an unconfirmed CHANGE_OF_STATE notification
 * arrives on the return to NORMAL.
 */
using DiagnosticPrivate;
using DiagnosticSupport;
using BaseLibrary;
using BACnetLibrary;

using GUILibrary;

using static BACnetLibrary.BACnetEnums;


namespace Diagnostics {
        public class BC_7_3_1_10_1_N_EventǂEnable_Test_for_TOǂOFFNORMAL_and_TOǂNORMAL__lbr_F_T_rbr__ǂ_BI : BC_7_3_1_10_1_D_EventǂEnable_Test_for_TOǂOFFNORMAL_and_TOǂNORMAL__lbr_T_F_rbr__ǂ_BI {

        public BC_7_3_1_10_1_N_EventǂEnable_Test_for_TOǂOFFNORMAL_and_TOǂNORMAL__lbr_F_T_rbr__ǂ_BI(myTreeNode deviceTreeNode)
                            : base(deviceTreeNode) {
        }


        protected override void Execute() {


                BACnetRecipient      recipient  = new BACnetRecipient(device.bacnetManager.EstablishFirstUniqueTestNode());

                //  Notify, confirmed,      toOffNormal, toNormal
                ExecuteHelperBinary(OBJECT_TYPE.BINARY_INPUT, recipient, false, false, true);
        }
    }
}
