/*
 * Runs the inherited event-information check with Execute requiring exactly two active events,
 * which the device must report, hold and count for a pass.
 */
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;
using BaseLibrary;
// 135.1-2013-9.8.3.1(A)

namespace Diagnostics
{
    public class BC_9_8_3_Event_Information_with_Multiple_Active_Events : BC_9_8_1_Event_Information_with_no_Active_Events
    {
        public BC_9_8_3_Event_Information_with_Multiple_Active_Events(myTreeNode deviceTreeNode)
           : base(deviceTreeNode)
        {
        }

        protected override void Execute()
        {
            ExecuteHelper(2);
        }
    }
}
