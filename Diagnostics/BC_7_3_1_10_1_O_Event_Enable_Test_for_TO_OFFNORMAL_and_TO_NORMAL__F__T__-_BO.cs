/*
 * Binary Output variant with only TO_NORMAL enabled. It posts two report messages and then runs
 * the inherited binary helper on the first suitable Binary Output, expecting no notification on
 * entering OFFNORMAL and an unconfirmed one on returning to NORMAL.
 */
using DiagnosticPrivate;
using DiagnosticSupport;
using BaseLibrary;
using Reporters;
using BACnetLibrary;

using GUILibrary;

using static BACnetLibrary.BACnetEnums;

namespace Diagnostics {
    public class BC_7_3_1_10_1_O_EventǂEnable_Test_for_TOǂOFFNORMAL_and_TOǂNORMAL__lbr_F_T_rbr__ǂ_BO : BC_7_3_1_10_1_D_EventǂEnable_Test_for_TOǂOFFNORMAL_and_TOǂNORMAL__lbr_T_F_rbr__ǂ_BI {  

        public BC_7_3_1_10_1_O_EventǂEnable_Test_for_TOǂOFFNORMAL_and_TOǂNORMAL__lbr_F_T_rbr__ǂ_BO(myTreeNode deviceTreeNode)
                            : base(deviceTreeNode) {
        }



        protected override void Execute() {
                Reports.MessageTodo("m1747 - Binary Outputs need a different test - they depend on the newly discovered 'feedback_value'");
                Reports.MessageTodo("m1972 - also, modify the consistency tests for intrinsics As, BI/BV, BO all require unique sets of properties.");

                // The helper forces Out_Of_Service and writes Present_Value directly, in the same
                // way as for inputs and values.
                BACnetRecipient      recipient = new BACnetRecipient(device.bacnetManager.EstablishFirstUniqueTestNode());

                //  Notify, confirmed,      toOffNormal, toNormal
                ExecuteHelperBinary(OBJECT_TYPE.BINARY_OUTPUT, recipient, false,false,true);
        }
    }
}
