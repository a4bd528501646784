/*
 * Runs an intrinsic OUT_OF_RANGE alarm test against a BACnet device. It picks a numeric object and
 * a notification class, then moves the object's Present_Value above High_Limit, back to normal,
 * below Low_Limit and back again. After each move it checks the event notification and the
 * object's Status_Flags, Event_State and Event_Time_Stamps. Execute collects sampled objects of
 * six numeric types and runs ExecuteOutOfRangeAlarmTest once per sampled object. Every
 * Present_Value change goes through UpdateAutoOrManual, and every property the test writes is
 * first recorded in a shared list that the finally block uses to restore the object.
 */
using System;
using System.Collections.Generic;
using BACnetLibrary;
using static BACnetLibrary.BACnetEnums;
using DiagnosticSupport;
using GUILibrary;
using Reporters;
using System.Windows.Forms;

namespace Diagnostics
{
    public class BC_8_4_6_A_Intrinsic_Alarm_ǂ_Out_of_Range_ǂ_Confirmed : BC_8_4_2_A_Intrinsic_Alarm_ǂ_Change_of_State_ǂ_BI_ǂ_Confirmed
    {
        public BC_8_4_6_A_Intrinsic_Alarm_ǂ_Out_of_Range_ǂ_Confirmed(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            // Marks the diagnostic as one that writes to the device. It writes Out_Of_Service,
            // Limit_Enable, Event_Enable, Notification_Class and Present_Value on the object under
            // test.
            isWriteDiagnostic = true;
            // Rough run time in seconds. The real time grows with the device's Time_Delay values
            // and Notification_Fail_Time, which the test waits on several times.
            approximateDurationSeconds = 90;
        }

        protected override void Execute()
        {
            // The recipient is built once from the test node returned by the manager and shared by
            // every run below, so each run expects its notifications at that same node.
            var recipient = new BACnetRecipient(((BACnetNode)this.device).bacnetManager.EstablishFirstUniqueTestNode());

            // The sampling covers analog input, output and value objects plus integer, large
            // analog and positive integer value objects.
            var cb = new CandidateBuilder(this.device);
            cb.AddSampledObjectsOfType(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_INPUT);
            cb.AddSampledObjectsOfType(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_OUTPUT);
            cb.AddSampledObjectsOfType(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_VALUE);
            cb.AddSampledObjectsOfType(BACnetEnums.OBJECT_TYPE.OBJECT_INTEGER_VALUE);
            cb.AddSampledObjectsOfType(BACnetEnums.OBJECT_TYPE.OBJECT_LARGE_ANALOG_VALUE);
            cb.AddSampledObjectsOfType(BACnetEnums.OBJECT_TYPE.OBJECT_POSITIVE_INTEGER_VALUE);
            // Only the type of each sampled object is passed on, and ExecuteOutOfRangeAlarmTest
            // picks its own object of that type with FindFirstSuitableObjectID. These runs use
            // confirmed notifications, set the recipient through WriteProperty (the default) and
            // write Present_Value automatically.
            foreach (BACnetObject testObject in cb.NextObject_Sampled())
            {
                ExecuteOutOfRangeAlarmTest(recipient, true, testObject.GetTypeBACnet());
            }
        }

        /// <summary>
        /// Helper function for Execute - we update to wait for both a WriteProperty requesting update or a manual user action
        /// </summary>
        private bool UpdateAutoOrManual(string text, bool manual, bool confirmed, bool autoClose, string targetValueDescription, BACnetObject testObject, double newPv)
        {
            // In manual mode nothing is written. The operator changes the value on the device and
            // this method only waits on a dialog, while the other branch writes the value itself.
            if (manual)
            {
                Diagnostic.Log("Wait for manual user input", true);
                Wrapper<ExchangeType> value = new Wrapper<ExchangeType>(null);
                // The expected request type follows the notification mode, confirmed or
                // unconfirmed. autoClose only chooses which hint text the operator sees in the
                // dialog.
                var expectedType = confirmed ? typeof(ReqTypeConfirmedRequest) : typeof(ReqTypeUnconfirmedRequest);
                // ensure that this dialog always has the buttons visible, even if it occurs at the bottom of the originating window
                var t = new FormDialogWait(pktQueueToDiagnosticApplication, String.Format("{0} Set {1}", text, targetValueDescription), 120000, value,
                    autoClose ? "This dialog should automatically close when the event arrives." : "You will have to press 'Changed/Done' button when you are ready to continue.",
                    null, expectedType)
                { TopMost = true };
                // ShowDialog blocks until the dialog ends. OK means continue, Cancel marks the
                // test skipped, and any other result is logged as a timeout failure. Both non-OK
                // results return false, and every caller then returns at once, which still runs
                // the caller's finally block.
                var result = t.ShowDialog();
                if (result != System.Windows.Forms.DialogResult.OK)
                {
                    if (result == System.Windows.Forms.DialogResult.Cancel)
                    {
                        MarkDiagnosticSkippingTest("User canceled test");
                    }
                    else
                    {
                        MarkDiagnosticFailed("tpde01679 - Timeout - Test fails");
                    }
                    return false;
                }
            }
            else
            {
                // In automatic mode newPv goes straight to Present_Value through
                // WritePresentValue. In this mode the caller has already set Out_Of_Service true.
                Diagnostic.Log(String.Format("{0} WRITE {1}", text, targetValueDescription), true);
                testObject.WritePresentValue(newPv, 1);
            }
            return true;
        }

        /// <summary>
        /// Runs the full sequence for one object type. confirmed selects Confirmed or Unconfirmed
        /// notifications, usingAddlist selects how the recipient is added to the notification
        /// class, and manual swaps Present_Value writes for operator actions. Any return after the
        /// try begins passes through the finally block that restores the saved properties.
        /// </summary>
        protected void ExecuteOutOfRangeAlarmTest(BACnetRecipient recipient, bool confirmed, BACnetEnums.OBJECT_TYPE objectType, bool usingAddlist = false, bool manual = false)
        {
            // Expected Event_Time_Stamps are derived from device.realTimeClockTime, so the device
            // clock must be known before any step computes them.
            device.ConfirmRealTimeClockTimeEstablished();

            // Both values are filled by MacroEstablishTimeDelays and may be null. Later steps read
            // timeDelay.Value, which throws InvalidOperationException when it is null, and the
            // general catch then records a failure.
            uint? timeDelay, timeDelayNormal;
            string xconfirmed = confirmed ? "Confirmed" : "Unconfirmed";
            string xusing = usingAddlist ? "AddList" : "WriteProperty";
            Diagnostic.Log(String.Format("Executing Intrinsic Out_Of_Range test with {0} Notifications, using {1} to set Recipient_List", xconfirmed, xusing), true);

            // Ordered list of original property values. Each property the test writes is saved
            // here first so the finally block can pass the list to RestoreOriginalValues.
            var propertyReferences = new List<BACnetProperty>();
            Reports.MessageTodo("m0268 - Add Test for Smith's AV intrinsic reporting?", ReleaseTarget.Developer);
            BACnetPropertyOutOfService oldOut_Of_Service;


            CandidateBuilder cb = new CandidateBuilder(device);
            // Chooses the object under test for the requested type. If no suitable object exists
            // the test is ignored, not failed, and nothing has been written yet.
            var oidCandidate = cb.FindFirstSuitableObjectID(objectType, true);
            if (oidCandidate == null)
            {
                MarkDiagnosticIgnore(string.Format("tpde01391 - Could not find suitable {0} for test. Ignoring test.", objectType));
                return;
            }
            var testObject = BACnetObject.Factory(device, oidCandidate);
            Diagnostic.Log(String.Format("Using {0} for this test", testObject), true);

            // Event_Time_Stamps is read as a probe. An object that cannot return it is taken not
            // to support intrinsic reporting, so the test is ignored.
            if (testObject.ReadProperty(PROPERTY_ID.PROP_EVENT_TIME_STAMPS, -1, true) == null)
            {
                MarkDiagnosticIgnore(String.Format("Could not read EVENT_TIME_STAMPS from {0}, assuming that this object does not support Intrinsic Alarming. Ignoring test.",
                    testObject));
                return;
            }

            // A notification class is needed to route notifications to the recipient. Its instance
            // number is later written into the test object's Notification_Class.
            var oidCandidate2 = cb.FindFirstSuitableObjectID(BACnetEnums.OBJECT_TYPE.OBJECT_NOTIFICATION_CLASS, true);
            if (oidCandidate2 == null)
            {
                MarkDiagnosticIgnore("tpde01392 - Could not find suitable NC for test. Ignoring.");
                return;
            }

            var testNC = BACnetObject.Factory(device, oidCandidate2) as BO_NotificationClass;

            BACnetPropertyStatusFlags originalProperty;

            try
            {
                // Status_Flags is read before any write. An overridden object cannot be driven by
                // the test, so the test is skipped with nothing changed.
                originalProperty = testObject.ReadProperty(PROPERTY_ID.PROP_STATUS_FLAGS) as BACnetPropertyStatusFlags;
                if (originalProperty.Value.overridden)
                {
                    MarkDiagnosticSkippingTest(string.Format("tpde01393 - {0} is Overridden, skipping test", testObject));
                    return;
                }


                #region "1. VERIFY Event_State = NORMAL"
                Diagnostic.Log("1. VERIFY Event_State = NORMAL", true);
                Diagnostic.LogStepIn();
                Diagnostic.Log("Reading Out_of_Service state", true);
                oldOut_Of_Service = testObject.ReadProperty(PROPERTY_ID.PROP_OUT_OF_SERVICE, -1, true) as BACnetPropertyOutOfService;
                // Automatic mode needs Out_Of_Service true so Present_Value can be written
                // directly, because BACnet detaches the value from the physical input in that
                // state. Manual mode needs it false so the value follows the real input the
                // operator changes.
                bool outOfService = !manual;
                if (manual)
                {
                    Diagnostic.Log("Ensuring Out_of_Service is False", true);
                }
                else
                {
                    Diagnostic.Log("Ensuring Out-of-Service is True", true);
                }
                // Out_Of_Service is written only when its current value differs from the one
                // needed. A refused write skips the test.
                if (oldOut_Of_Service.ToBool() != outOfService)
                {
                    var writePropertyResult = testObject.WriteProperty(new BACnetPropertyOutOfService(outOfService), barfAtEnd: false);
                    if (!writePropertyResult)
                    {
                        MarkDiagnosticSkippingTest("tpde01395 - Failed to set Out-of-Service");
                        return;
                    }
                }

                // The value read before the write is the one saved, so the restore puts
                // Out_Of_Service back to its original state, not to the test value.
                if (oldOut_Of_Service != null) propertyReferences.Add(oldOut_Of_Service);

                // Present_Value is saved before any test value is written to it.
                SaveOriginalPropertyValue(propertyReferences, testObject, PROPERTY_ID.PROP_PRESENT_VALUE);

                // Both delays are in seconds, as the later products with 1000 show. They size
                // every wait below.
                testObject.MacroEstablishTimeDelays(out timeDelay, out timeDelayNormal);
                Diagnostic.Log($"Established Time_Delay(={timeDelay}) and Time_Delay_Normal(={timeDelayNormal})", true);

                Diagnostic.Log("Making Sure that we don't inadvertently trigger an alarm during setup by setting stable values", true);
                double savedLowLimit, savedHighLimit, savedDeadband;
                using (new LogStep())
                {
                    //Make sure that Limit_Enable is set all to false so that we don't accidentally trigger an alarm
                    SaveOriginalPropertyValue(propertyReferences, testObject, PROPERTY_ID.PROP_LIMIT_ENABLE);
                    // The two Limit_Enable bits are low-limit enable and high-limit enable.
                    // Clearing both stops limit checking while the limits and Present_Value are
                    // set up.
                    Diagnostic.Log(Diagnostic.cm_WriteTextObjectPropertyValue("Writing", testObject, PROPERTY_ID.PROP_LIMIT_ENABLE,
                        new BACnetDatatypeBitString(new bool[] { false, false })), true);
                    testObject.WriteProperty(PROPERTY_ID.PROP_LIMIT_ENABLE, new BACnetDatatypeBitString(new bool[] { false, false }));

                    //Make sure that High Limit/Low Limit/Deadband are set to values that will not cause a fault - a reminder that there might be a fault if the Low/High limits are unspecified,
                    //then we will exit BCT rather than setting the Low/High limits ourselves
                    bool haveSetAlarmLimits = testObject.MacroEstablishAlarmLimits(out savedHighLimit, out savedLowLimit, out savedDeadband, out string newText);
                    if (!haveSetAlarmLimits)
                    {
                        MarkDiagnosticFailed($"tpde01650 - {newText}");
                        return;
                    }

                    //Make sure that Event_Enable is set all to false so that we don't accidentally trigger an alarm
                    SaveOriginalPropertyValue(propertyReferences, testObject, PROPERTY_ID.PROP_EVENT_ENABLE);
                    Diagnostic.Log(Diagnostic.cm_WriteTextObjectPropertyValue("Writing", testObject, PROPERTY_ID.PROP_EVENT_ENABLE,
                        new BACnetDatatypeBitString(new bool[] { false, false, false })), true);
                    // The three Event_Enable bits are to-offnormal, to-fault and to-normal, so all
                    // false means no transition is reported during setup. The log shows a bit
                    // string, while the write uses BACnetPropertyEventEnable with the same three
                    // values.
                    testObject.WriteProperty(PROPERTY_ID.PROP_EVENT_ENABLE, new BACnetPropertyEventEnable(false, false, false));

                    SaveOriginalPropertyValue(propertyReferences, testObject, PROPERTY_ID.PROP_NOTIFICATION_CLASS);
                    Diagnostic.Log(Diagnostic.cm_WriteTextObjectPropertyValue("Writing", testObject, PROPERTY_ID.PROP_NOTIFICATION_CLASS,
                        oidCandidate2.objectInstance), true);
                    // Pointing the object at the chosen notification class sends its notifications
                    // to whoever testNC lists, and NotifyUs adds the recipient there in step 2.
                    testObject.WriteProperty(PROPERTY_ID.PROP_NOTIFICATION_CLASS, oidCandidate2.objectInstance);
                }

                Diagnostic.Log("Set Present_Value to a known benign state.", true);
                // This is the midpoint between High_Limit−Deadband and High_Limit. For example,
                // High_Limit 80 and Deadband 5 give (80−5+80)/2 = 77.5, which lies inside 75..80.
                // That value is below the high limit, so it causes no transition.
                var newPv = (savedHighLimit - savedDeadband + savedHighLimit) / 2;
                // In the format string, {0} is the object/property/value text, {1} is newPv, {2}
                // is High_Limit, {3} is Low_Limit and {4} is Deadband. Every later description
                // passes its arguments in the same order.
                var targetValueDescription = string.Format("{0}, ((High_Limit–Deadband) < x < High_Limit) / (({2}–{4}) < {1} < {2})  ",
                    Diagnostic.cm_ObjectPropertyValue(testObject, PROPERTY_ID.PROP_PRESENT_VALUE, newPv),
                    newPv.ToString("F2"), // 1
                    savedHighLimit.ToString("F2"),
                    savedLowLimit.ToString("F2"),
                    savedDeadband.ToString("F2")
                    );
                if (!(UpdateAutoOrManual("Preparation:", manual, confirmed, false, targetValueDescription, testObject, newPv))) return;

                // Drops packets that arrived during setup so they are not taken for test
                // notifications.
                ClearIncomingPacketQueue();

                LingerTimer timer;
                // The wait for NORMAL is Time_Delay_Normal plus Notification_Fail_Time, in
                // milliseconds. For example, 5 s and 10 s give 15000. When Time_Delay_Normal is
                // null, Time_Delay is used in its place.
                if (timeDelayNormal.HasValue)
                {
                    Diagnostic.Log($"Linger Time_Delay_Normal ({timeDelayNormal.Value}) + Notification_Fail_Time ({notificationFailTime}) to ensure Event_State returns to Normal", true);
                    timer = new LingerTimer(timeDelayNormal.Value * 1000u + notificationFailTime * 1000u);
                }
                else
                {
                    Diagnostic.Log($"Linger Using Time_Delay for Time_Delay_Normal ({timeDelay.Value}) + Notification_Fail_Time ({notificationFailTime}) to ensure Event_State returns to Normal", true);
                    timer = new LingerTimer(timeDelay.Value * 1000u + notificationFailTime * 1000u);
                }

                BACnetPropertyEventState eTestObject = null;
                // Polls Event_State once a second and stops as soon as it reads NORMAL. When the
                // timer runs out first, eTestObject holds the last state read.
                while (timer.stillLingering)
                {
                    eTestObject = testObject.ReadProperty(PROPERTY_ID.PROP_EVENT_STATE) as BACnetPropertyEventState;
                    if (eTestObject.enumeratedValue == EVENT_STATE.EVENT_STATE_NORMAL)
                    {
                        break;
                    }
                    Delay(1000);
                }

                // If Event_State is still not NORMAL after the linger, the run has no known
                // starting state, so the test is skipped rather than failed.
                if (eTestObject.enumeratedValue != EVENT_STATE.EVENT_STATE_NORMAL)
                {
                    Reports.MessageTodo("m2676 - this error is being suppressed by subsequent successful tests.....");
                    MarkDiagnosticSkippingTest($"tpde01394 - {Diagnostic.cm_ObjectPropertyValue(testObject, PROPERTY_ID.PROP_EVENT_STATE, eTestObject)}, not NORMAL, cannot continue. Skipping rest of test.");
                    return;
                }
                Diagnostic.LogStepOut();


                #endregion // "1. VERIFY Event_State = NORMAL"

                #region "2. Establish Test Preparation"
                // The queue is cleared again before NotifyUs, with confirmed and usingAddlist
                // passed through. If NotifyUs returns false, the test fails.
                ClearIncomingPacketQueue();
                if (!NotifyUs(testNC, recipient, confirmed, usingAddlist))
                {
                    MarkDiagnosticFailed("tpde01397 - Could not establish NC to send to us. Test fails");
                    return;
                }

                // Writes the same benign value as in step 1 again, now that notifications are
                // routed to the recipient. With the example limits this is 77.5 again.
                newPv = (savedHighLimit - savedDeadband + savedHighLimit) / 2;
                targetValueDescription = string.Format("{0}, ((High_Limit–Deadband) < x < High_Limit) / (({2}–{4}) < {1} < {2})  ",
                    Diagnostic.cm_ObjectPropertyValue(testObject, PROPERTY_ID.PROP_PRESENT_VALUE, newPv),
                    newPv.ToString("F2"), // 1
                    savedHighLimit.ToString("F2"),
                    savedLowLimit.ToString("F2"),
                    savedDeadband.ToString("F2")
                    );

                if (!(UpdateAutoOrManual("Preparation:", manual, confirmed, false, targetValueDescription, testObject, newPv))) return;
                // Waits Time_Delay plus Notification_Fail_Time so that any notification caused by
                // the benign value has had time to arrive.
                Diagnostic.Log($"3. WAIT(Time_Delay ({timeDelay.Value}) + Notification_Fail_Time ({notificationFailTime})) to make sure that there are no spurious events", true);
                Delay(notificationFailTime * 1000u + timeDelay.Value * 1000u);
                #endregion // "2. Establish Test Preparation"


                #region "4. CHECK(verify that no notification message has been transmitted)"
                Diagnostic.Log("4. CHECK(verify that no notification message has been transmitted)", true);
                // A 10 ms WaitEvent only picks up a notification already received. A
                // ReqTypeTimeout result means nothing came, which is the pass condition here.
                var req_4 = WaitEvent(10u, confirmed);
                if (!(req_4 is ReqTypeTimeout))
                {
                    MarkDiagnosticFailed("tpde01396 - Unexpected message received: " + req_4);
                    return;
                }
                #endregion //"4. CHECK(verify that no notification message has been transmitted)"

                #region "5. VERIFY Event_State = NORMAL"
                // Reporting is turned on only after the quiet check. to-offnormal and to-normal
                // are enabled, to-fault stays off, and both limits are enabled.
                SaveOriginalPropertyValue(propertyReferences, testObject, PROPERTY_ID.PROP_EVENT_ENABLE);
                Diagnostic.Log("Writing Event_Enable: true false true", true);
                testObject.WriteProperty(PROPERTY_ID.PROP_EVENT_ENABLE, new BACnetPropertyEventEnable(true, false, true));

                SaveOriginalPropertyValue(propertyReferences, testObject, PROPERTY_ID.PROP_LIMIT_ENABLE);
                Diagnostic.Log("Writing Limit_Enable true true", true);
                testObject.WriteProperty(PROPERTY_ID.PROP_LIMIT_ENABLE, new BACnetDatatypeBitString(new bool[] { true, true }));


                //"Read Object_Property 'Event_State'
                Diagnostic.Log("5. VERIFY Event_State = NORMAL", true);
                var req5 = testObject.ReadProperty(PROPERTY_ID.PROP_EVENT_STATE, -1, true);
                // Present_Value is still below High_Limit, so turning the limits on must leave
                // Event_State at NORMAL.
                if (req5.ToInt() != (int)EVENT_STATE.EVENT_STATE_NORMAL)
                {
                    MarkDiagnosticFailed(string.Format("tpde01398 - [{0}] property 'Event State' is incorrect, received [{1}] but expected [{2}]", testObject, (EVENT_STATE)req5.ToInt(), EVENT_STATE.EVENT_STATE_NORMAL));
                    return;
                }
                #endregion // "5. VERIFY Event_State = NORMAL"

                #region "6. Send over High Limit, and check Transition To High Limit"

                // High_Limit plus Deadband, for example 80+5 = 85, which is clearly above the high
                // limit.
                newPv = savedHighLimit + savedDeadband;
                targetValueDescription = string.Format("{0}, (x > High_Limit) / ({1} > {2})  ",
                     Diagnostic.cm_ObjectPropertyValue(testObject, PROPERTY_ID.PROP_PRESENT_VALUE, newPv),
                    newPv.ToString("F2"), // 1
                    savedHighLimit.ToString("F2"),
                    savedLowLimit.ToString("F2"),
                    savedDeadband.ToString("F2")
                    );

                // autoClose is true in the steps that expect a notification and false where none
                // should come.
                if (!(UpdateAutoOrManual("6.", manual, confirmed, true, targetValueDescription, testObject, newPv))) return;

                // The expected To_OffNormal time is the device clock now plus Time_Delay, because
                // the transition is reported only after Present_Value has stayed out of range that
                // long. For example, 10:00:00 plus 5 s gives 10:00:05.
                var iToOffNormal7 = new BACnetDateTime(device.realTimeClockTime);
                iToOffNormal7 = iToOffNormal7.AddSeconds(timeDelay.Value);

                Diagnostic.Log("Waiting for " + xconfirmed + " Event Notification", true);
                Diagnostic.Log(String.Format("7. WAIT(Time_Delay ({0}) + Notification_Fail_Time ({1})) for a notification", timeDelay.Value, notificationFailTime), true);
                StartWait(null, timeDelay.Value + notificationFailTime);
                // Waits up to (Time_Delay + Notification_Fail_Time) × 1000 ms. A timeout fails the
                // test.
                var req8 = WaitEvent(timeDelay.Value * 1000u + notificationFailTime * 1000u, confirmed);
                if (req8 is ReqTypeTimeout)
                {
                    MarkDiagnosticFailed("tpde01651 - Expected Notification did not arrive from " + testObject);
                    return;
                }
                EndWait();

                bool? fromFaultSUT = false;
                // CheckEvent receives the notification, the object, the NC, the predicted time and
                // the OUT_OF_RANGE type, for a NORMAL→HIGH_LIMIT transition. It also gets newPv,
                // Deadband and High_Limit as the values expected in the event parameters.
                bool thisTestPassed = CheckEvent(req8, testObject, testNC, iToOffNormal7, confirmed, EVENT_TYPE.EVENT_TYPE_OUT_OF_RANGE, NOTIFY_TYPE.NOTIFY_TYPE_ALARM, NOTIFY_TYPE.NOTIFY_TYPE_EVENT,
                     EVENT_STATE.EVENT_STATE_NORMAL, EVENT_STATE.EVENT_STATE_HIGH_LIMIT, true, newPv, savedDeadband, savedHighLimit, null, fromFault: fromFaultSUT);
                if (!thisTestPassed)
                {
                    MarkDiagnosticFailed("tpde01457 - Test failed due to incorrect event parameter(s).");
                    return;
                }

                Diagnostic.Log("10. VERIFY Status_Flags = (TRUE, FALSE, ?, ?)", true);
                var req12 = testObject.ReadProperty(PROPERTY_ID.PROP_STATUS_FLAGS) as BACnetPropertyStatusFlags;

                // In_Alarm must be set and Fault clear. Each failed check hands the saved property
                // list to CleanupAndExit.
                if (!req12.Value.inAlarm) CleanupAndExit(propertyReferences, "tpde01399 - BACnet Status flag In Alarm not set");
                if (req12.Value.fault) CleanupAndExit(propertyReferences, "tpde01400 - BACnet Status flag shows fault");

                Diagnostic.Log("11. VERIFY Event_State = HIGH_LIMIT", true);
                var req14 = testObject.ReadProperty(PROPERTY_ID.PROP_EVENT_STATE) as BACnetPropertyEventState;
                if (req14.enumeratedValue != EVENT_STATE.EVENT_STATE_HIGH_LIMIT)
                    CleanupAndExit(propertyReferences, "tpde01401 - Event State does not show High Limit");

                Diagnostic.Log("12. VERIFY Event_Time_Stamps = (the timestamp in step 8, *, *)", true);
                var req15 = testObject.ReadProperty(PROPERTY_ID.PROP_EVENT_TIME_STAMPS, -1, true) as BACnetPropertyEventTimeStamps;
                // The stored To_OffNormal stamp must match the time predicted before the
                // notification arrived.
                if (!req15.toOffNormal.WithinRange(expected: iToOffNormal7))
                {
                    MarkDiagnosticFailed("tpde01402 - Event_Time_Stamp 'toOffNormal' not within acceptable range");
                    return;
                }
                #endregion //"6. Send over High Limit, and check Transition To High Limit"


                #region "13. Make NORMAL, and check "And" in "tend-to-normal-with-no-recognition-of-normal-ness" whereby
                //we will NOT recognize a return to normalness within this period

                ClearIncomingPacketQueue();

                // Moves back into the band just under High_Limit, 77.5 with the example.
                // OUT_OF_RANGE leaves HIGH_LIMIT only when Present_Value drops below
                // High_Limit−Deadband (75). So no notification is expected and Event_State must
                // stay HIGH_LIMIT.
                newPv = (savedHighLimit + savedHighLimit - savedDeadband) / 2;
                targetValueDescription = string.Format("{0}, ((High_Limit-Deadband) < x < High_Limit) / (({2}-{4} < {1} < {2})  ",
                    Diagnostic.cm_ObjectPropertyValue(testObject, PROPERTY_ID.PROP_PRESENT_VALUE, newPv),
                    newPv.ToString("F2"), // 1
                    savedHighLimit.ToString("F2"),
                    savedLowLimit.ToString("F2"),
                    savedDeadband.ToString("F2")
                    );

                if (!(UpdateAutoOrManual("13.", manual, confirmed, false, targetValueDescription, testObject, newPv))) return;

                Diagnostic.Log(String.Format("14. WAIT (Time_Delay ({0}) + Notification_Fail_Time ({1}) = ([{2}))  - NOT expecting an event", timeDelay.Value, notificationFailTime, timeDelay.Value + notificationFailTime), true);
                Delay(notificationFailTime * 1000u + timeDelay.Value * 1000u);

                Diagnostic.Log("15. CHECK(verify that no notification message has been transmitted)", true);
                // Another 10 ms poll, so only a notification already received during the wait
                // above fails the check.
                var req16 = WaitEvent(10, confirmed);
                if (!(req16 is ReqTypeTimeout)) CleanupAndExit(propertyReferences, "tpde01403 - Did not expect any message here: " + req16);

                Diagnostic.Log("16. VERIFY Event_State = HIGH_LIMIT (again)", true);
                var req18 = testObject.ReadProperty(PROPERTY_ID.PROP_EVENT_STATE) as BACnetPropertyEventState;
                if (req18.enumeratedValue != EVENT_STATE.EVENT_STATE_HIGH_LIMIT) CleanupAndExit(propertyReferences, "tpde01404 - Event State does not show High Limit");

                #endregion //"13. Make NORMAL, and check "And" in "tend-to-normal-with-no-recognition-of-normal-ness"..."

                #region "17. Go LOW_LIMIT and wait for Delays - check event, Event_Time_Stamps Transition to Normal and Transitio to Low_Limit are synthesized times"

                // The midpoint between Low_Limit+Deadband and High_Limit−Deadband. With Low_Limit
                // 20, (20+5+75)/2 = 50. That is below 75, so HIGH_LIMIT returns to NORMAL, and
                // above 25, so it is nowhere near LOW_LIMIT.
                newPv = (savedLowLimit + savedDeadband + (savedHighLimit - savedDeadband)) / 2;
                targetValueDescription = string.Format("{0}, ((Low_Limit+Deadband) < x < (High_Limit-Deadband)) / (({3}+{4}) < {1} < ({2}-{4})) ",
                    Diagnostic.cm_ObjectPropertyValue(testObject, PROPERTY_ID.PROP_PRESENT_VALUE, newPv),
                    newPv.ToString("F2"), // 1
                    savedHighLimit.ToString("F2"),
                    savedLowLimit.ToString("F2"),
                    savedDeadband.ToString("F2")
                    );

                if (!(UpdateAutoOrManual("17.", manual, confirmed, true, targetValueDescription, testObject, newPv))) return;

                // Note timestamp for later checking for 'toNormal'
                var iTestNormal19 = new BACnetDateTime(device.realTimeClockTime);
                // The expected To_Normal time is the clock now plus Time_Delay. This step uses
                // Time_Delay, not Time_Delay_Normal.
                iTestNormal19 = iTestNormal19.AddSeconds(timeDelay.Value);

                StartWait("19. Waiting Notification Fail Time = {0} seconds for a Notification", notificationFailTime);
                // This wait lasts only Notification_Fail_Time seconds, and a timeout fails the
                // test.
                var req22 = WaitEvent(notificationFailTime * 1000u, confirmed);
                if (req22 is ReqTypeTimeout)
                {
                    MarkDiagnosticFailed("tpde01651 - Expected Notification did not arrive from " + testObject);
                    return;
                }
                EndWait();

                // Same checks for the HIGH_LIMIT→NORMAL transition, with High_Limit as the limit
                // and fromFault false.
                thisTestPassed = CheckEvent(req22, testObject, testNC, iTestNormal19, confirmed, EVENT_TYPE.EVENT_TYPE_OUT_OF_RANGE, NOTIFY_TYPE.NOTIFY_TYPE_ALARM, NOTIFY_TYPE.NOTIFY_TYPE_EVENT,
                      EVENT_STATE.EVENT_STATE_HIGH_LIMIT, EVENT_STATE.EVENT_STATE_NORMAL, false, newPv, savedDeadband, savedHighLimit, null, fromFault: new bool?(false));
                if (!thisTestPassed)
                {
                    MarkDiagnosticFailed("tpde01458 - Test failed due to incorrect event parameter(s).");
                    return;
                }

                Diagnostic.Log("21. VERIFY Status_Flags = (FALSE, FALSE, ?, ?)", true);
                var req24 = testObject.ReadProperty(PROPERTY_ID.PROP_STATUS_FLAGS) as BACnetPropertyStatusFlags;
                if (req24.Value.inAlarm) CleanupAndExit(propertyReferences, "tpde01405 - BACnet Status flag In Alarm set");
                if (req24.Value.fault) CleanupAndExit(propertyReferences, "tpde01406 - BACnet Status flag shows fault");

                Diagnostic.Log("22. VERIFY Event_State = NORMAL", true);
                var req26 = testObject.ReadProperty(PROPERTY_ID.PROP_EVENT_STATE) as BACnetPropertyEventState;
                if (req26.enumeratedValue != EVENT_STATE.EVENT_STATE_NORMAL)
                    CleanupAndExit(propertyReferences, "tpde01194 - Event State does not show High Limit");

                Diagnostic.Log("23. VERIFY Event_Time_Stamps = (the timestamp in step 8, *, the timestamp in step 19)", true);
                // To_OffNormal must still carry the step-7 stamp, since no new off-normal
                // transition happened. To_Normal must carry the stamp predicted in step 19.
                var req27 = testObject.ReadProperty(PROPERTY_ID.PROP_EVENT_TIME_STAMPS, -1, true) as BACnetPropertyEventTimeStamps;

                if (!req27.toOffNormal.WithinRange(expected: iToOffNormal7))
                {
                    MarkDiagnosticFailed("tpde01407 - Event_Time_Stamp 'toOffNormal' not within acceptable range");
                    return;
                }

                if (!req27.toNormal.WithinRange(expected: iTestNormal19))
                {
                    MarkDiagnosticFailed("tpde01408 - Event_Time_Stamp 'toNormal' not within acceptable range");
                    return;
                }
                #endregion //"17. Go LOW_LIMIT and wait for Delays - check event, Event_Time_Stamps Transition to Normal and Transitio to Low_Limit are synthesized times"

                #region "24. Send over HighLimit by Deadband, and verify .."

                // The midpoint of Low_Limit and Low_Limit+Deadband, for example (20+20+5)/2 =
                // 22.5. It is above the low limit, so Event_State stays NORMAL with no
                // notification. From here on the descriptions use one decimal place.
                newPv = (savedLowLimit + savedLowLimit + savedDeadband) / 2;
                targetValueDescription = string.Format("{0}, (Low_Limit < x < (Low_Limit+Deadband)) / ({3} < {1} < ({3}+{4}))  ",
                   Diagnostic.cm_ObjectPropertyValue(testObject, PROPERTY_ID.PROP_PRESENT_VALUE, newPv),
                    newPv.ToString("F1"), // 1
                    savedHighLimit.ToString("F1"),
                    savedLowLimit.ToString("F1"),
                    savedDeadband.ToString("F1")
                    );

                if (!(UpdateAutoOrManual("24.", manual, confirmed, false, targetValueDescription, testObject, newPv))) return;

                Diagnostic.Log("25. WAIT (Time_Delay + Notification Fail Time) - We are NOT expecting an event", true);
                // Only Notification_Fail_Time is waited here before the 10 ms poll.
                Delay(notificationFailTime * 1000u);

                Diagnostic.Log("26. CHECK (verify that no notification message has been transmitted)", true);
                var req28 = WaitEvent(10, confirmed);
                if (!(req28 is ReqTypeTimeout)) CleanupAndExit(propertyReferences, "tpde01160 - Did not expect any message here: " + req28);

                Diagnostic.Log("27. VERIFY Event_State = NORMAL", true);
                var req30 = testObject.ReadProperty(PROPERTY_ID.PROP_EVENT_STATE) as BACnetPropertyEventState;
                // Present_Value is still above Low_Limit, so Event_State must remain NORMAL.
                if (req30.enumeratedValue != EVENT_STATE.EVENT_STATE_NORMAL) CleanupAndExit(propertyReferences, "tpde01161 - Event State does not show Normal");

                #endregion //"24. Send over HighLimit by Deadband, and verify .."

                #region "28. Send over Low Limit and check Transition To Low Limit"

                // Low_Limit minus Deadband, for example 20−5 = 15, which is below the low limit. A
                // NORMAL→LOW_LIMIT transition is expected.
                newPv = (savedLowLimit - savedDeadband);
                targetValueDescription = string.Format("{0}, (x < Low_Limit) / ({1} < {3})  ",
                    Diagnostic.cm_ObjectPropertyValue(testObject, PROPERTY_ID.PROP_PRESENT_VALUE, newPv),
                    newPv.ToString("F1"), // 1
                    savedHighLimit.ToString("F1"),
                    savedLowLimit.ToString("F1"),
                    savedDeadband.ToString("F1")
                    );

                if (!(UpdateAutoOrManual("28.", manual, confirmed, true, targetValueDescription, testObject, newPv))) return;

                // The predicted To_OffNormal time for the low-limit transition, clock now plus
                // Time_Delay.
                var iToLowLimit32 = new BACnetDateTime(device.realTimeClockTime);
                iToLowLimit32 = iToLowLimit32.AddSeconds(timeDelay.Value);

                Diagnostic.Log("30. RECEIVE ConfirmedEventNotification-Request", true);
                StartWait("Waiting Notification Fail Time = {0} seconds for a Notification", notificationFailTime);
                var req33 = WaitEvent(notificationFailTime * 1000u, confirmed);
                if (req33 is ReqTypeTimeout)
                {
                    MarkDiagnosticFailed("tpde00830 - Timeout waiting for expected notification");
                    return;
                }
                EndWait();

                // Low_Limit, not High_Limit, is passed as the limit for this transition, which
                // goes from NORMAL to LOW_LIMIT.
                thisTestPassed = CheckEvent(req33, testObject, testNC, iToLowLimit32, confirmed, EVENT_TYPE.EVENT_TYPE_OUT_OF_RANGE, NOTIFY_TYPE.NOTIFY_TYPE_ALARM, NOTIFY_TYPE.NOTIFY_TYPE_EVENT,
                    EVENT_STATE.EVENT_STATE_NORMAL, EVENT_STATE.EVENT_STATE_LOW_LIMIT, true, newPv, savedDeadband, savedLowLimit, null, fromFault: new bool?(false));
                if (!thisTestPassed)
                {
                    MarkDiagnosticFailed("tpde01459 - Test failed due to incorrect event parameter(s).");
                    return;
                }

                Diagnostic.Log("32. VERIFY Status_Flags = (TRUE, FALSE, ?, ?)", true);
                var req35 = testObject.ReadProperty(PROPERTY_ID.PROP_STATUS_FLAGS) as BACnetPropertyStatusFlags;
                if (!req35.Value.inAlarm) CleanupAndExit(propertyReferences, "tpde01162 - BACnet Status flag In Alarm not set");
                if (req35.Value.fault) CleanupAndExit(propertyReferences, "tpde01163 - BACnet Status flag shows fault");

                Diagnostic.Log("33. VERIFY Event_State = LOW_LIMIT", true);
                var req37 = testObject.ReadProperty(PROPERTY_ID.PROP_EVENT_STATE) as BACnetPropertyEventState;
                if (req37.enumeratedValue != EVENT_STATE.EVENT_STATE_LOW_LIMIT)
                    CleanupAndExit(propertyReferences, "tpde00343 - Event State does not show Low Limit");

                Diagnostic.Log("34. VERIFY Event_Time_Stamps = (the timestamp in step 30, *, the timestamp in step 19)", true);
                // To_OffNormal now holds the low-limit stamp, while To_Normal keeps the stamp from
                // step 19.
                var req38 = testObject.ReadProperty(PROPERTY_ID.PROP_EVENT_TIME_STAMPS, -1, true) as BACnetPropertyEventTimeStamps;

                if (!req38.toOffNormal.WithinRange(expected: iToLowLimit32))
                {
                    MarkDiagnosticFailed("tpde01164 - Event_Time_Stamp 'toOffNormal' not within acceptable range");
                    return;
                }

                if (!req38.toNormal.WithinRange(expected: iTestNormal19))
                {
                    MarkDiagnosticFailed("tpde01165 - Event_Time_Stamp 'toNormal' not within acceptable range");
                    return;
                }

                #endregion // "28. Send over Low Limit and check Transition To Low Limit"

                #region "35. Remain in Low Limit and verify that no notification arrives "
                // Moves further below the limit, 20 − 5×1.5 = 12.5 in the example. Event_State is
                // already LOW_LIMIT, so there is no transition and no notification.
                newPv = (savedLowLimit - savedDeadband * 1.5);
                targetValueDescription = String.Format("{0}, (x < Low_Limit) / ({1} < {3})  ",
                    Diagnostic.cm_ObjectPropertyValue(testObject, PROPERTY_ID.PROP_PRESENT_VALUE, newPv),
                    newPv.ToString("F1"), // 1
                    savedHighLimit.ToString("F1"),
                    savedLowLimit.ToString("F1"),
                    savedDeadband.ToString("F1")
                    );

                if (!(UpdateAutoOrManual("35.", manual, confirmed, false, targetValueDescription, testObject, newPv))) return;

                Diagnostic.Log("36. WAIT (Time_Delay + Notification Fail Time)", true);
                Delay(notificationFailTime * 1000u);

                Diagnostic.Log("37. CHECK (verify that no notification message has been transmitted)", true);
                var req39 = WaitEvent(10u, confirmed);
                if (!(req39 is ReqTypeTimeout)) CleanupAndExit(propertyReferences, "tpde01166 - Did not expect any message here: " + req39);

                Diagnostic.Log("38. VERIFY Event_State = LOW_LIMIT", true);
                var req41 = testObject.ReadProperty(PROPERTY_ID.PROP_EVENT_STATE) as BACnetPropertyEventState;
                if (req41.enumeratedValue != EVENT_STATE.EVENT_STATE_LOW_LIMIT) CleanupAndExit(propertyReferences, "tpde01167 - Event State does not show Low Limit");

                #endregion //  "35. Remain in Low Limit and verify that no notification arrives "

                #region "39. Return from Low Limit Status to Normal Event State and verify notification"
                // (Low_Limit+Deadband + High_Limit−Deadband)/2, for example (25+75)/2 = 50. It is
                // above Low_Limit+Deadband, so LOW_LIMIT returns to NORMAL.
                newPv = (savedLowLimit + savedDeadband + savedHighLimit - savedDeadband) / 2;
                targetValueDescription = string.Format("{0}, ((Low_Limit+Deadband) < x < (High_Limit-Deadband)) / (({3}+{4}) < {1} < ({2}-{4})",
                   Diagnostic.cm_ObjectPropertyValue(testObject, PROPERTY_ID.PROP_PRESENT_VALUE, newPv),
                    newPv.ToString("F1"), // 1
                    savedHighLimit.ToString("F1"),
                    savedLowLimit.ToString("F1"),
                    savedDeadband.ToString("F1")
                    );
                if (!(UpdateAutoOrManual("39.", manual, confirmed, true, targetValueDescription, testObject, newPv))) return;

                // The predicted To_Normal time for the return from LOW_LIMIT, clock now plus
                // Time_Delay.
                var iToNormal43 = new BACnetDateTime(device.realTimeClockTime);
                iToNormal43 = iToNormal43.AddSeconds(timeDelay.Value);

                StartWait("41. Waiting Notification Fail Time = {0} seconds for a Notification", notificationFailTime);
                var req44 = WaitEvent(notificationFailTime * 1000u, confirmed);
                if (req44 is ReqTypeTimeout)
                {
                    MarkDiagnosticFailed("tpde00830 - Timeout waiting for expected notification");
                    return;
                }
                EndWait();

                // LOW_LIMIT→NORMAL is checked with Low_Limit as the limit.
                thisTestPassed = CheckEvent(req44, testObject, testNC, iToNormal43, confirmed, EVENT_TYPE.EVENT_TYPE_OUT_OF_RANGE, NOTIFY_TYPE.NOTIFY_TYPE_ALARM, NOTIFY_TYPE.NOTIFY_TYPE_EVENT,
                     EVENT_STATE.EVENT_STATE_LOW_LIMIT, EVENT_STATE.EVENT_STATE_NORMAL, false, newPv, savedDeadband, savedLowLimit, null, fromFault: new bool?(false));
                if (!thisTestPassed)
                {
                    MarkDiagnosticFailed("tpde01460 - Test failed due to incorrect event parameter(s).");
                    return;
                }

                Diagnostic.Log("43. VERIFY Status_Flags = (FALSE, FALSE, ?, ?)", true);
                var req46 = testObject.ReadProperty(PROPERTY_ID.PROP_STATUS_FLAGS) as BACnetPropertyStatusFlags;
                if (req46.Value.inAlarm) CleanupAndExit(propertyReferences, "tpde01168 - BACnet Status flag In Alarm still set");
                if (req46.Value.fault) CleanupAndExit(propertyReferences, "tpde01169 - BACnet Status flag shows fault");

                Diagnostic.Log("44. VERIFY Event_State = NORMAL", true);
                var req48 = testObject.ReadProperty(PROPERTY_ID.PROP_EVENT_STATE) as BACnetPropertyEventState;
                if (req48.enumeratedValue != EVENT_STATE.EVENT_STATE_NORMAL) CleanupAndExit(propertyReferences, "tpde01170 - Event State does not show Normal");

                Diagnostic.Log("45. VERIFY Event_Time_Stamps = (the timestamp in step 30, *, the timestamp in step 41)", true);
                var req49 = testObject.ReadProperty(PROPERTY_ID.PROP_EVENT_TIME_STAMPS, -1, true) as BACnetPropertyEventTimeStamps;

                // Both stamps now come from the low-limit cycle: To_OffNormal from the transition
                // to LOW_LIMIT and To_Normal from the return.
                if (!req49.toOffNormal.WithinRange(expected: iToLowLimit32))
                {
                    MarkDiagnosticFailed("tpde01171 - Event_Time_Stamp 'toOffNormal' not within acceptable range");
                    return;
                }

                if (!req49.toNormal.WithinRange(expected: iToNormal43))
                {
                    MarkDiagnosticFailed("tpde01172 - Event_Time_Stamp 'toNormal' not within acceptable range");
                    return;
                }

                #endregion //"39. Return from Low Limit Status to Normal Event State and verify notification"


                // Reached only when no check above returned early.
                MarkDiagnosticSuccess();
            }
            catch (ExceptionUserCancel) { throw; }
            catch (System.TimeoutException) { throw; }
            catch (System.Exception e)
            {
                // ExceptionUserCancel and TimeoutException are rethrown by the catches above it.
                // Any other exception ends here as a failure that carries the exception text.
                MarkDiagnosticFailed("tpde01409 - " + e);
            }
            finally
            {
                // Runs on every exit from the try, early returns included. Event reporting is
                // switched off first, then the listed values are restored, then RestoreProperties
                // is called on the object.
                if (BACnetObject.restoreParametersAfterTest)
                {
                    testObject.WriteProperty(PROPERTY_ID.PROP_EVENT_ENABLE, new BACnetPropertyEventEnable(false, false, false));
                    RestoreOriginalValues(propertyReferences);
                    testObject.RestoreProperties();
                }
            }
        }
    }
}
