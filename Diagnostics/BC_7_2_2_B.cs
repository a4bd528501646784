/*
 * Runs the same write-support diagnostic as the WriteProperty procedure, but sends every write as
 * WritePropertyMultiple.
 */
using BACnetLibrary;
using BaseLibrary;
using DiagnosticSupport;
using GUILibrary;
using Reporters;
using static BACnetLibrary.BACnetEnums;

namespace Diagnostics
{ 
    class BC_7_2_2_B_WritePropertyMultiple_Support_Test_Procedure : BC_7_2_2_A_WriteProperty_Support_Test_Procedure
    {
        public BC_7_2_2_B_WritePropertyMultiple_Support_Test_Procedure(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            isWriteDiagnostic = true;
            base.approximateDurationSeconds = 60 * 5; // 5 minutes
        }

        protected override void Execute()
        {
            Diagnostic.Log("Running test with \"WritePropertyMultiple\"");
            // true makes TestProp use WritePropertyMultiple for each write.
            ExecuteHelper(true);
        }

    }




}
