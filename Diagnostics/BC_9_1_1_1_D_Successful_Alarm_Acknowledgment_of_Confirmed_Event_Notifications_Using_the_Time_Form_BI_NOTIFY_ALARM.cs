/*
 * Runs the inherited alarm-acknowledgment test against a Binary Input object with NOTIFY_ALARM.
 * The class adds no state or logic of its own: it only supplies these two arguments to the base
 * class's ExecuteHelper.
 */
using static BACnetLibrary.BACnetEnums ;
using GUILibrary;
using BACnetLibrary ;
using static Reporters.Reports ;
using static Diagnostics.Diagnostic;

using DiagnosticSupport;

namespace Diagnostics
{
    public class BC_9_1_1_1_D_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_BI_NOTIFY_ALARM
       :  BC_9_1_1_1_A_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_AI_NOTIFY_ALARM
    {
        /// <summary>
        /// Passes the tree node straight to the base constructor.
        /// </summary>
        public BC_9_1_1_1_D_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_BI_NOTIFY_ALARM( GUILibrary.myTreeNode deviceTreeNode)
            : base(deviceTreeNode) { }

        protected override void Execute()
        {
            // Only the object type differs from the base test's name. The true and false flags
            // match every other variant here.
            ExecuteHelper( BACnetLibrary.BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_INPUT, true, BACnetLibrary.BACnetEnums.NOTIFY_TYPE.NOTIFY_ALARM, false);
        }
    }
}
