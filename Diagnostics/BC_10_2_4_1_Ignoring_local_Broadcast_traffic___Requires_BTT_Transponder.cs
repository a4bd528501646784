/*
 * Checks that a local broadcast Who-Is stays on its own network. bacnetManager sends the
 * broadcast, and after one second the BTT is polled for any Who-Is. The pass condition is the
 * absence of a sighting.
 */
namespace Diagnostics
{
    using BACnetLibrary;
    using DiagnosticPrivate;
    using DiagnosticSupport;
    using GUILibrary;

    public class BC_10_2_4_1_Ignoring_local_Broadcast_traffic_ǂ_Requires_BTT_Transponder : BC_10_2_2_1_A_Forward_IǂAmǂRouterǂToǂNetwork_ǂ_Requires_BTT_Transponder
    {
        public BC_10_2_4_1_Ignoring_local_Broadcast_traffic_ǂ_Requires_BTT_Transponder(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            isWriteDiagnostic = false;
            isDeveloperOnly = false;
            isTransponderTest = true;
            requiresDeviceObject = false;

            approximateDurationSeconds = 4;
        }

        protected override void Execute()
        {
            // A null BTT returns without marking the diagnostic.
            BTTforDiagnostics bttDiagnostics = FindUsefulBTT();
            if (bttDiagnostics == null)
            {
                return;
            }

            Log("Issue a Local Broadcast Who-Is and ensure that the BTT does not see it.");
            // ReSharper disable once AssignNullToNotNullAttribute
            bacnetManager.SendWhoIsLocalBroadcast();
            Log("Give a second for the Who-Is to percolate");
            Sleep(1000);
            bool whoIsSeenAtBTT = bttDiagnostics.ConfirmBTTsaw(APDUUnconfirmedService.UNCONFIRMED_SERVICE.WHO_IS);
            // The logic is the reverse of the other broadcast tests: a Who-Is seen at the BTT is
            // the failure case.
            if (whoIsSeenAtBTT)
            {
                MarkDiagnosticFailed("tpde01085 - BTT saw a Who-Is, test fails");
            }
            else
            {
                MarkDiagnosticSuccess();
            }
        }
    }
}
