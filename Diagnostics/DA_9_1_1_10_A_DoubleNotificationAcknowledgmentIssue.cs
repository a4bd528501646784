using BACnetLibrary;
using static BACnetLibrary.BACnetEnums;
using GUILibrary;

namespace Diagnostics
{
    /// <summary>
    /// Analog Input variant. The six classes differ only in the dependency code, the prerequisite
    /// type and the object type they pass on.
    /// </summary>
    public class BC_9_1_1_10_A_Successful_Alarm_Re_dashnospace_acknowledgment_of_Confirmed_Event_Notifications_AI : BC_9_1_1_1_A_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_AI_NOTIFY_ALARM
    {
        /// <summary>
        /// Only forwards the tree node; the write-diagnostic, Device-object and duration settings
        /// all come from the base constructor.
        /// </summary>
        public BC_9_1_1_10_A_Successful_Alarm_Re_dashnospace_acknowledgment_of_Confirmed_Event_Notifications_AI(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
        }

        protected override void Execute()
        {
            // DependencyCheckFails gets a code and the type of the prerequisite test. A true
            // result ends Execute before any packet is sent or any property is written.
            if (DependencyCheckFails("tpde01331", typeof(BC_9_1_1_1_A_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_AI_NOTIFY_ALARM))) return;

            // The last argument is doubleAck, so AckAndCheckAlarm runs twice on the same alarm,
            // and each pass expects three notifications and Acked_Transitions all TRUE afterwards.
            ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_INPUT, true, NOTIFY_TYPE.NOTIFY_ALARM, true);
        }
    }

    public class BC_9_1_1_10_B_Successful_Alarm_Re_dashnospace_acknowledgment_of_Confirmed_Event_Notifications_AO : BC_9_1_1_1_A_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_AI_NOTIFY_ALARM
    {
        public BC_9_1_1_10_B_Successful_Alarm_Re_dashnospace_acknowledgment_of_Confirmed_Event_Notifications_AO(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
        }
        protected override void Execute()
        {
            if (DependencyCheckFails("tpde01332", typeof(BC_9_1_1_1_B_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_AO_NOTIFY_ALARM))) return;

            ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_OUTPUT, true, NOTIFY_TYPE.NOTIFY_ALARM, true);
        }
    }

    public class BC_9_1_1_10_C_Successful_Alarm_Re_dashnospace_acknowledgment_of_Confirmed_Event_Notifications_AV : BC_9_1_1_1_A_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_AI_NOTIFY_ALARM
    {
        public BC_9_1_1_10_C_Successful_Alarm_Re_dashnospace_acknowledgment_of_Confirmed_Event_Notifications_AV(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
        }
        protected override void Execute()
        {
            if (DependencyCheckFails("tpde01333", typeof(BC_9_1_1_1_C_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_AV_NOTIFY_ALARM))) return;

            ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_VALUE, true, NOTIFY_TYPE.NOTIFY_ALARM, true);
        }
    }

    public class BC_9_1_1_10_D_Successful_Alarm_Re_dashnospace_acknowledgment_of_Confirmed_Event_Notifications_BI : BC_9_1_1_1_A_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_AI_NOTIFY_ALARM
    {
        public BC_9_1_1_10_D_Successful_Alarm_Re_dashnospace_acknowledgment_of_Confirmed_Event_Notifications_BI(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
        }
        protected override void Execute()
        {
            if (DependencyCheckFails("tpde01334", typeof(BC_9_1_1_1_D_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_BI_NOTIFY_ALARM))) return;

            // When testObject.isBinary is true, ExecuteHelper expects CHANGE_OF_STATE to
            // OFFNORMAL; otherwise it expects OUT_OF_RANGE to HIGH_LIMIT.
            ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_INPUT, true, NOTIFY_TYPE.NOTIFY_ALARM, true);
        }
    }
    public class BC_9_1_1_10_E_Successful_Alarm_Re_dashnospace_acknowledgment_of_Confirmed_Event_Notifications_BO : BC_9_1_1_1_A_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_AI_NOTIFY_ALARM
    {
        public BC_9_1_1_10_E_Successful_Alarm_Re_dashnospace_acknowledgment_of_Confirmed_Event_Notifications_BO(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
        }
        protected override void Execute()
        {
            if (DependencyCheckFails("tpde01335", typeof(BC_9_1_1_1_E_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_BO_NOTIFY_ALARM))) return;

            ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_OUTPUT, true, NOTIFY_TYPE.NOTIFY_ALARM, true);
        }
    }

    public class BC_9_1_1_10_F_Successful_Alarm_Re_dashnospace_acknowledgment_of_Confirmed_Event_Notifications_BV : BC_9_1_1_1_A_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_AI_NOTIFY_ALARM
    {
        public BC_9_1_1_10_F_Successful_Alarm_Re_dashnospace_acknowledgment_of_Confirmed_Event_Notifications_BV(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
        }
        protected override void Execute()
        {
            if (DependencyCheckFails("tpde01336", typeof(BC_9_1_1_1_F_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_BV_NOTIFY_ALARM))) return;

            ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_VALUE, true, NOTIFY_TYPE.NOTIFY_ALARM, true);
        }
    }
}
