/*
 * Runs the inherited acknowledgment helper on one sample object of each alarmable type, once for
 * each EVENT_STATE value. Each call passes that state as the bad event state, together with the
 * BadTimestamp test type and ALARM notifications. Results build up in ok across every object and
 * state. Unlike the parent test, there is no separate skip when nothing is sampled.
 */
namespace Diagnostics
{
    using System;

    using BACnetLibrary;
    using static BACnetLibrary.BACnetEnums;
    using GUILibrary;
    using Reporters;
    using DiagnosticSupport;

    public class BC_9_1_2_7_Unsuccessful_Alarm_Acknowledgment_of_Unconfirmed_Event_Notifications_Because_the__apos_Event_State_Acknowledged_apos__is_Invalid
        : BC_9_1_2_5_Unsuccessful_Alarm_Acknowledgment_of_Unconfirmed_Event_Notifications_Because_the__apos_Time_Stamp_apos__is_Too_Old
    {
        public BC_9_1_2_7_Unsuccessful_Alarm_Acknowledgment_of_Unconfirmed_Event_Notifications_Because_the__apos_Event_State_Acknowledged_apos__is_Invalid(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
        }

        protected override void Execute()
        {
            bool ok = true;

            CandidateBuilder sel = new CandidateBuilder(this.device);
            if (!sel.AddOneSampleOfEachAlarmableType())
            {
                this.MarkDiagnosticSkippingTest("tpde01350 - There are missing Object Types preventing the full completion of this test.");
                ok = false;
            }

            foreach (BACnetObject bo in sel.NextObject_Sampled())
            {
                Diagnostic.Log("Executing this test for " + bo, true);
                Diagnostic.LogStepIn();

                foreach (EVENT_STATE eventState in Enum.GetValues(typeof(EVENT_STATE)))
                {
                    // Binary objects skip NORMAL and other objects skip UNKNOWN. Every remaining
                    // EVENT_STATE value is tried on each object.
                    if ((bo.isBinary == true && eventState == EVENT_STATE.NORMAL) || (bo.isBinary == false && eventState == EVENT_STATE.UNKNOWN) )
                    {
                        continue;
                    }
                    Diagnostic.Log("Running test with Bad Event State = " + eventState.ToString(), true);
                    Diagnostic.LogStepIn();

                    ok &= this.ExecuteHelper9125(bo, TestType.BadTimestamp, NOTIFY_TYPE.ALARM, eventState);

                    Diagnostic.LogStepOut();
                    Diagnostic.Log("", true);

                    CheckStopOnError(!ok);

                }

                Diagnostic.LogStepOut();
                Diagnostic.Log("",true);
            }

            // Success needs every state on every object to pass and no missing alarmable type. If
            // all types are present but nothing is sampled, ok stays true and success is still
            // marked.
            if (ok)
            {
                this.MarkDiagnosticSuccess();
            }
        }
    }

}
