using BACnetLibrary;
using GUILibrary;

namespace Diagnostics
{
    /// <summary>
    /// BC_10_2_2_7_1_Unknown_Network_&#x3CC4;_Requires_BTT_Transponder
    /// 
    /// 
    ///   ###  This diagnostic is a member of the "invalid test group" BC_10_2_3_6_n ###
    ///   If it fails, disable all members of the group via "Edit Diagnostic Properties" on the BTT device.
    ///   
    ///    The test fails if either "Who is Router To Network" message is propagated
    ///    
    /// </summary>
    public class BC_10_2_2_7_1_Unknown_Network_ǂ_Requires_BTT_Transponder : BC_10_2_3_6_1_Failed_Attempt_To_Locate_Downstream_Routers_ǂ_Requires_BTT_Transponder
    {

        public BC_10_2_2_7_1_Unknown_Network_ǂ_Requires_BTT_Transponder(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
        }

        protected override void Execute()
        {
            // This class adds no steps of its own. Pass and fail follow the BC_10_2_3_6_1 base
            // test, including its group membership noted above.
            base.Execute();
        }




    }
}
