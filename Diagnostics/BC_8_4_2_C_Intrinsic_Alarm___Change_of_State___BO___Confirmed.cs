/*
 * Keeps the base test's constructor but marks itself developer-only, and replaces Execute so no
 * ExecuteHelper run happens for binary output objects.
 */
using GUILibrary;
using BACnetLibrary;
using static BACnetLibrary.BACnetEnums;
using Reporters;
using static Utilities.Helpers;

namespace Diagnostics
{
    public class BC_8_4_2_C_Intrinsic_Alarm_ǂ_Change_of_State_ǂ_BO_ǂ_Confirmed : BC_8_4_2_A_Intrinsic_Alarm_ǂ_Change_of_State_ǂ_BI_ǂ_Confirmed

    {

        public BC_8_4_2_C_Intrinsic_Alarm_ǂ_Change_of_State_ǂ_BO_ǂ_Confirmed(myTreeNode deviceTreeNode) : base(deviceTreeNode)

        {

            // This is set after the base constructor has run, so it wins over any value assigned
            // there.
            isDeveloperOnly = true;

        }



        protected override void Execute()

        {

            // Execute only logs a to-do note and then marks this diagnostic as ignored under the
            // given identifier.
            Reports.MessageTodo("m1863 - this uses the command failure algorithm, with feedback property. Implement later", new System.DateTime(2017, 9, 1));

            MarkDiagnosticIgnore("m1864");

        }

    }

}
