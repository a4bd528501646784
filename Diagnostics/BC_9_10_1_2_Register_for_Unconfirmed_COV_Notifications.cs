/*
 * Reuses the inherited COV subscription test with false, so each subscription asks for unconfirmed
 * notifications and received notifications get no ACK.
 */
namespace Diagnostics
{
    using GUILibrary;

    public class BC_9_10_1_2_Register_for_Unconfirmed_COV_Notifications : BC_9_10_1_1_Register_for_Confirmed_COV_Notifications
    { 
        public BC_9_10_1_2_Register_for_Unconfirmed_COV_Notifications(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            isWriteDiagnostic = true;
            approximateDurationSeconds = 13;
        }


        protected override void Execute()
        {
            ExecuteHelper(false);
        }
    }
}
