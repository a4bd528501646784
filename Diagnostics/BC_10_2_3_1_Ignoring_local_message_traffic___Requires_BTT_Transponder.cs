/*
 * Sends no traffic. If a BTT is found, it marks the diagnostic ignored with a note that the check
 * only applies on MS/TP networks and logs a to-do item. With no BTT it simply returns.
 */
using GUILibrary;
using BACnetLibrary;
using DiagnosticPrivate;
using DiagnosticSupport;
using Reporters;


namespace Diagnostics
{
    public class BC_10_2_3_1_Ignoring_local_message_traffic_ǂ_Requires_BTT_Transponder
        : BC_10_2_2_1_A_Forward_IǂAmǂRouterǂToǂNetwork_ǂ_Requires_BTT_Transponder
    {
        public BC_10_2_3_1_Ignoring_local_message_traffic_ǂ_Requires_BTT_Transponder(myTreeNode deviceTreeNode)
            :
        base(deviceTreeNode)
        {
            isWriteDiagnostic = false;
            isDeveloperOnly = false;
            isTransponderTest = true;
            requiresDeviceObject = false;

            approximateDurationSeconds = 4;
        }

        protected override void Execute()
        {
            BTTforDiagnostics btt = FindUsefulBTT();
            if (btt == null)
                return;

            MarkDiagnosticIgnore("tpde01072 - This message is only appropriate on MSTP networks. Ignoring.");
            Reports.MessageTodo("m1617 - take another look at this", ReleaseTarget.all);
        }
    }
}
