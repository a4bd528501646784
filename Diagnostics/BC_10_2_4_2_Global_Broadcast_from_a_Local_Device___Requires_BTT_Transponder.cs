/*
 * Checks that a global broadcast Who-Is from this station crosses the router under test.
 * bacnetManager sends the broadcast, and the diagnostic passes if the BTT reports seeing a Who-Is
 * one second later.
 */
namespace Diagnostics
{
    using BACnetLibrary;
    using DiagnosticPrivate;
    using DiagnosticSupport;
    using GUILibrary;
    using Reporters;

    public class BC_10_2_4_2_Global_Broadcast_from_a_Local_Device_ǂ_Requires_BTT_Transponder : BC_10_2_2_1_A_Forward_IǂAmǂRouterǂToǂNetwork_ǂ_Requires_BTT_Transponder
    {
        public BC_10_2_4_2_Global_Broadcast_from_a_Local_Device_ǂ_Requires_BTT_Transponder(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            isTransponderTest = true;

            approximateDurationSeconds = 15;
        }

        protected override void Execute()
        {
            Log("Check that we have at least one BTT Transponder on the far side of this router...");
            BTTforDiagnostics bttDiagnostics = FindUsefulBTT();
            if (bttDiagnostics == null)
            {
                // Unlike the routing tests, a missing BTT marks the test as skipped rather than
                // returning silently.
                MarkDiagnosticSkippingTest("tpde01114 - Could not find a BTT Transponder anywhere. Set one up to complete this test.");
                return;
            }

            Log("Sending Global Who-Is");
            bacnetManager.SendWhoIsGlobalBroadcast();

            Log("Give a second for the Who-Is to percolate");
            // One second is allowed for the broadcast to cross the router before polling.
            Sleep(1000);
            Log("Confirm we saw the Who-Is at the BTT");
            bool whoIsSeenAtBTT = bttDiagnostics.ConfirmBTTsaw(APDUUnconfirmedService.UNCONFIRMED_SERVICE.WHO_IS);
            if (!whoIsSeenAtBTT)
            {
                MarkDiagnosticFailed("tpde01115 - BTT did not see the Who-Is");
            }
            else
            {
                MarkDiagnosticSuccess();
            }
        }
    }
}
