/*
 * Reuses the inherited event-information check, with Execute requiring exactly one active event;
 * all setup, adjustment and verification steps are shared.
 */
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;
using BaseLibrary;
// 135.1-2013-9.8.2.1(A)

namespace Diagnostics
{
    public class BC_9_8_2_Event_Information_with_one_Active_Event : BC_9_8_1_Event_Information_with_no_Active_Events
    {
        public BC_9_8_2_Event_Information_with_one_Active_Event(myTreeNode deviceTreeNode)
           : base(deviceTreeNode)
        {
        }

        protected override void Execute()
        {
            ExecuteHelper(1);
        }
    }
}
