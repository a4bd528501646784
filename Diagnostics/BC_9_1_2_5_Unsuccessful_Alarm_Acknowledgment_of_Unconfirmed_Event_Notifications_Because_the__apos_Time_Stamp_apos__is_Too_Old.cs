/*
 * Runs the inherited alarm-acknowledgment helper on one sample object of each alarmable type the
 * device offers, using ALARM notifications. The public test picks the bad-timestamp variant.
 * ExecuteHelper9125allObjects also takes an optional bad event state, which it hands unchanged to
 * ExecuteHelper9125 for every sampled object, while logging each object at one deeper indent.
 */
namespace Diagnostics
{
    using System;

    using BACnetLibrary;
    using static BACnetLibrary.BACnetEnums;
    using GUILibrary;
    using Reporters;
    using DiagnosticSupport;

    public partial class BC_9_1_2_5_Unsuccessful_Alarm_Acknowledgment_of_Unconfirmed_Event_Notifications_Because_the__apos_Time_Stamp_apos__is_Too_Old
       : BC_9_1_1_1_A_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_AI_NOTIFY_ALARM
    {
        public BC_9_1_2_5_Unsuccessful_Alarm_Acknowledgment_of_Unconfirmed_Event_Notifications_Because_the__apos_Time_Stamp_apos__is_Too_Old(myTreeNode deviceTreeNode)
            : base( deviceTreeNode)
        {
            approximateDurationSeconds = 12;
        }

        protected override void Execute()
        {
            ExecuteHelper9125allObjects(TestType.BadTimestamp);
        }

        protected void ExecuteHelper9125allObjects(TestType testType, EVENT_STATE? badEvState = null)
        {
            // ok is cleared by a missing object type or by any failed object. Success is marked
            // only if it stays true, so missing types block success even when every sampled object
            // passes.
            bool ok = true;
            // ran separates an empty sample, which is marked as skipped, from a run with failures,
            // where nothing is marked in this method.
            bool ran = false;

            CandidateBuilder sel = new CandidateBuilder(this.device);
            if (!sel.AddOneSampleOfEachAlarmableType())
            {
                this.MarkDiagnosticSkippingTest("tpde01337 - There are missing Object Types preventing the full completion of this test.");
                ok = false;
            }

            foreach (BACnetObject bo in sel.NextObject_Sampled())
            {
                ran = true;

                Diagnostic.Log("Executing this test for " + bo, true);
                Diagnostic.LogStepIn();
                ok &= this.ExecuteHelper9125(bo, testType, NOTIFY_TYPE.ALARM, badEvState);
                // Because ok accumulates, once one object fails, every later call here also sees
                // the error condition.
                CheckStopOnError(!ok);
                CheckShutdownRequested();
                Diagnostic.LogStepOut();
                Diagnostic.Log("",true);
            }

            if (ran == false)
            {
                this.MarkDiagnosticSkippingTest(String.Format("No suitable test Object found. Focus is [{0}]", sel.FocusObjectTypeToString()));
            }
            else if (ok)
            {
                this.MarkDiagnosticSuccess();
            }
        }

        protected enum TestType
        {
            BadTimestamp,
            BadEventState,
        }
    }
}
