/*
 * Runs the inherited failed-discovery check without a BTT. ExecuteHelper receives useTransponder
 * false, so the Who-Is-Router-To-Network stage is skipped. The result rests only on a
 * Reject-Message-To-Network with reason NOT_DIRECTLY_CONNECTED.
 */
namespace Diagnostics
{
    using BACnetLibrary;
    using DiagnosticSupport;
    using GUILibrary;
    using Reporters;

    public class BC_10_2_3_6_1_B_Failed_Attempt_To_Locate_Downstream_Routers : BC_10_2_3_6_1_Failed_Attempt_To_Locate_Downstream_Routers_ǂ_Requires_BTT_Transponder
    {
        public BC_10_2_3_6_1_B_Failed_Attempt_To_Locate_Downstream_Routers(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            requiresDeviceObject = false;
            isTransponderTest = false;

            approximateDurationSeconds = 14;
        }

        protected override void Execute()
        {
            ushort unusedNetworkNumber = FindUnusedNetworkNumber();
            int unusedDevice = 38;
            ADR sadr = new ADR(unusedNetworkNumber, unusedDevice);
            // As in the transponder variant, the source is device 38 on a fabricated network.
            ExecuteHelper(sadr, false);
        }
    }
}
