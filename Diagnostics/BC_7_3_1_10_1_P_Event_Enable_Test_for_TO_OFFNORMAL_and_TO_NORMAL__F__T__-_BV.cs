/*
 * Binary Value variant with only TO_NORMAL enabled, running the inherited binary helper on the
 * first suitable Binary Value. No notification may follow the change to OFFNORMAL, while an
 * unconfirmed one must follow the return to NORMAL.
 */
using DiagnosticPrivate;
using DiagnosticSupport;
using BaseLibrary;
using BACnetLibrary;

using GUILibrary;

using static BACnetLibrary.BACnetEnums;


namespace Diagnostics {
        public class BC_7_3_1_10_1_P_EventǂEnable_Test_for_TOǂOFFNORMAL_and_TOǂNORMAL__lbr_F_T_rbr__ǂ_BV : BC_7_3_1_10_1_D_EventǂEnable_Test_for_TOǂOFFNORMAL_and_TOǂNORMAL__lbr_T_F_rbr__ǂ_BI {

        public BC_7_3_1_10_1_P_EventǂEnable_Test_for_TOǂOFFNORMAL_and_TOǂNORMAL__lbr_F_T_rbr__ǂ_BV(myTreeNode deviceTreeNode)
                            : base(deviceTreeNode) {
        }

        protected override void Execute() {

                BACnetRecipient      recipient  = new BACnetRecipient(device.bacnetManager.EstablishFirstUniqueTestNode());

                //  Notify, confirmed,      toOffNormal, toNormal
                ExecuteHelperBinary(OBJECT_TYPE.BINARY_VALUE, recipient, false, false, true);
        }

    }
}
