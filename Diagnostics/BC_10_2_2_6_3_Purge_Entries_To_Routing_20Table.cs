/*
 * Runs the identical add, check, purge and restore sequence as its base class, because the base
 * already purges each entry it adds. It only logs a banner first, so both diagnostics pass or fail
 * on the same steps.
 */
using BACnetLibrary;
using GUILibrary;

namespace Diagnostics
{
    /// <summary>
    /// BC_10_2_2_6_3_Purge_Entries_To_Routing&#x20;Table
    /// 
    /// This Diagnostic cleans up its own actions.
    /// </summary>
    public class BC_10_2_2_6_3_Purge_Entries_To_Routing_Table : BC_10_2_2_6_2_Add_Entries_To_Routing_Table
    {
        public BC_10_2_2_6_3_Purge_Entries_To_Routing_Table(myTreeNode device) : base(device)
        {
            this.isWriteDiagnostic = true;
            requiresDeviceObject = false;
            this.requiresIUTbeRouter = true;
        }

        protected override void Execute()
        {
            Diagnostic.Log("****", true);
            Diagnostic.Log("**** In this test framework, BC 10.2.2.6.2 purges after testing an 'Add', so these two tests are functionally equivalent.", true);
            Diagnostic.Log("****", true);

            // The helper marks success or failure itself; nothing is checked here.
            ExecuteHelper();
        }
    }
}
