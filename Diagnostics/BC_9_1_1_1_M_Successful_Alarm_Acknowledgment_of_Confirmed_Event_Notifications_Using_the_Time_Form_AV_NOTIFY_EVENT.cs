/*
 * Runs the inherited alarm-acknowledgment test against an Analog Value object with NOTIFY_EVENT.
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
    public class BC_9_1_1_1_M_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_AV_NOTIFY_EVENT
       :  BC_9_1_1_1_A_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_AI_NOTIFY_ALARM
    {
        /// <summary>
        /// Passes the tree node straight to the base constructor.
        /// </summary>
        public BC_9_1_1_1_M_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_AV_NOTIFY_EVENT( GUILibrary.myTreeNode deviceTreeNode)
            : base(deviceTreeNode) { }

        protected override void Execute()
        {
            // Both the object type and the notify type differ from the base test's name. The true
            // and false flags match every other variant.
            ExecuteHelper( BACnetLibrary.BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_VALUE, true, BACnetLibrary.BACnetEnums.NOTIFY_TYPE.NOTIFY_EVENT, false);
        }
    }
}
