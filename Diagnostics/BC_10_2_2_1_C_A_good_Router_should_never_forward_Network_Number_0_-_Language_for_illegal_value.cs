/*
 * Runs the inherited TestBadNetworkNumber with network number 0. The router passes only if the
 * far-side BTT does not see an I-Am-Router-To-Network naming 0 after one is sent to it.
 */
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;
using Reporters;

namespace Diagnostics
{
    public class BC_10_2_2_1_C_A_good_Router_should_never_forward_Network_Number_0_ǂ_Requires_BTT_Transponder : BC_10_2_2_1_B_A_good_Router_should_never_forward_Network_Number_65535_ǂ_Requires_BTT_Transponder
    {
        public BC_10_2_2_1_C_A_good_Router_should_never_forward_Network_Number_0_ǂ_Requires_BTT_Transponder(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            requiresDeviceObject = false;
            isTransponderTest = true;
        }

        protected override void Execute()
        {
            TestBadNetworkNumber(0);
        }
    }
}
