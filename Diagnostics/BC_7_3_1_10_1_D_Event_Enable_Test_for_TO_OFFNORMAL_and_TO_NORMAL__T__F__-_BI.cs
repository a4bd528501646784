/*
 * Runs an intrinsic-reporting check on a single binary object: it drives the object from its
 * normal value to its Alarm_Value and back, and checks that a change-of-state notification arrives
 * for each transition whose Event_Enable bit is set and that none arrives otherwise. Execute
 * chooses the object type and the confirmed, TO_OFFNORMAL and TO_NORMAL flags, and
 * ExecuteHelperBinary does the work. Each property the helper overwrites is first saved into a
 * backup list. Once the helper is inside its try block, the finally block clears Event_Enable and
 * then writes that list back on every exit path. The Binary Output subclass here overrides Execute
 * to report failure without running the helper.
 */
using System;
using System.Collections.Generic;
using GUILibrary;
using DiagnosticPrivate;
using DiagnosticSupport;
using BaseLibrary;
using Reporters;
using BACnetLibrary;
using static BACnetLibrary.BACnetEnums;

namespace Diagnostics {
    // Base class for the binary intrinsic reporting tests.
    // see ExecuteHelperBinary for a narrative of the testing steps
    // In general, each of the BI,BO, BV implement this is to do the test on just that particular
    // object type
    public class BC_7_3_1_10_1_D_EventǂEnable_Test_for_TOǂOFFNORMAL_and_TOǂNORMAL__lbr_T_F_rbr__ǂ_BI : BC_7_3_1_10_1_A_EventǂEnable_Test_for_TOǂOFFNORMAL_and_TOǂNORMAL__lbr_T_F_rbr_ {

            public BC_7_3_1_10_1_D_EventǂEnable_Test_for_TOǂOFFNORMAL_and_TOǂNORMAL__lbr_T_F_rbr__ǂ_BI(myTreeNode deviceTreeNode)
                : base(deviceTreeNode) {
         }

        /// <summary>
        /// Binary Input variant: unconfirmed notifications with only TO_OFFNORMAL enabled, so a
        /// notification is expected on entering OFFNORMAL and none on the return to NORMAL.
        /// </summary>
        protected override void Execute() {

            // The recipient wraps the test node returned by the device's BACnet manager; NotifyUs
            // later puts it into the notification class so that notifications come back to this
            // tool.
            BACnetRecipient      recipient  = new BACnetRecipient(device.bacnetManager.EstablishFirstUniqueTestNode());

            //  Notify, confirmed,      toOffNormal, toNormal
            ExecuteHelperBinary(OBJECT_TYPE.BINARY_INPUT, recipient, false, true, false);
       }

       /// <summary>
       /// toOffnormal and toNormal become the first and third Event_Enable bits; the to-fault bit
       /// is always written false. For each transition they decide whether the helper waits for and
       /// checks a notification or verifies that none arrives. confirmed goes to the waits after
       /// the write to OFFNORMAL and to every CheckEvent call, and names the notify type in a log
       /// line. The outcome is reported through the MarkDiagnostic calls, not returned. Returns
       /// inside the try still pass through the finally block; the returns before it have only read
       /// from the device.
       /// </summary>
       protected void ExecuteHelperBinary(
                        OBJECT_TYPE                  objectType,
                        BACnetRecipient              recipient, 
                        bool                         confirmed, 
                        bool                         toOffnormal, 
                        bool                         toNormal)
        {
            // Used only in the log text of the TO_NORMAL wait.
            string notifyType = confirmed ? "Confirmed" : "Unconfirmed";

            Diagnostic.Log(string.Format("Executing Intrinsic Out_Of_Range test to test Event Transition bits"), logDisplay: false);
            // Originals of the properties this helper writes; RestoreOriginalValues in the finally
            // block writes them back.
            List<BACnetProperty>                        propertyBackup = new List<BACnetProperty>();
            BACnetPropertyOutOfService                  oldOos;

            CandidateBuilder                            candidateBuilder = new CandidateBuilder(device);
            // Only the first suitable object of the requested type is tested; if none exists the
            // test is ignored, not failed.
            BACnetDatatypeObjectIdentifier              oid              = candidateBuilder.FindFirstSuitableObjectID(objectType);

            if (oid == null) {
                    MarkDiagnosticIgnore(string.Format("tpde01153 - Could not find suitable {0} for test. Ignoring test.", objectType));
                    return;
            }

            BACnetObject    testObject   = BACnetObject.Factory(device, oid);
            // The helper relies on Present_Value and Alarm_Value being binary, so any other object
            // is treated as a coding error rather than a device failure.
            if (!testObject.isBinary)
                    throw new ProgrammingException("m1913 - " + testObject, null);

            // A missing Event_Time_Stamps property is taken to mean the object has no intrinsic
            // reporting, so the test is ignored.
            if (testObject.ReadProperty(PROPERTY_ID.EVENT_TIME_STAMPS, -1, true, 3u, "tpde00227", null) == null) {
                MarkDiagnosticIgnore(string.Format("Could not read EVENT_TIME_STAMPS from [{0}], assuming that this object does not support Intrinsic Alarming. Ignoring test.", testObject));
                return;
            }

            // The notification class is also the first suitable one; its instance number is later
            // written into the object's Notification_Class.
            BACnetDatatypeObjectIdentifier  notificationClassId  = candidateBuilder.FindFirstSuitableObjectID(OBJECT_TYPE.NOTIFICATION_CLASS);
            if (notificationClassId == null) {
                MarkDiagnosticIgnore("tpde00319 - Could not find suitable NC for test. Ignoring.");
                return;
            }

            BO_NotificationClass            notificationClassObject  = BACnetObject.Factory(device, notificationClassId) as BO_NotificationClass;

            try {

                BACnetPropertyStatusFlags       flags = testObject.ReadProperty(PROPERTY_ID.STATUS_FLAGS, -1, false, 3u, "tpde00227", null) as BACnetPropertyStatusFlags;
                // An overridden object cannot have its Present_Value driven by this test, so the
                // test is skipped rather than failed.
                if (flags.Value.overridden) {
                    MarkDiagnosticSkippingTest(string.Format("tpde00517 - {0} is Overridden, skipping test", testObject));
                    return;
                }

                Diagnostic.Log("Before starting, set everything to 'normal'");
                Diagnostic.Log("Ensuring Out-of-Service is set");
                // Out_Of_Service must be true so that Present_Value can be written directly; it is
                // only written when it is currently false.
                oldOos = testObject.ReadProperty(PROPERTY_ID.OUT_OF_SERVICE, -1, true, 3u, "tpde00227", null) as BACnetPropertyOutOfService;
                if (! oldOos.ToBool()) {
                        if (!testObject.WriteProperty(new BACnetPropertyOutOfService(true), requireCommandable : false, ignoreObjectMemory: false, invokeID : 3u)) {
                                MarkDiagnosticSkippingTest("tpde00322 - Failed to set Out-of-Service");
                                return;
                        }
                }

                // The original value is saved whether or not it was changed, so the restore writes
                // back exactly what was read.
                if (oldOos != null)
                    propertyBackup.Add(oldOos);

                BACnetPropertyPresentValue value  = testObject.ReadProperty(PROPERTY_ID.PRESENT_VALUE, -1, false, 3u, "tpde00227", null)
                                            as BACnetPropertyPresentValue;
                Diagnostic.Log("Read the Alarm Value for " + testObject);
                BACnetProperty   pAlarmvalue = testObject.ReadProperty(PROPERTY_ID.ALARM_VALUE, -1, true, 3u, "tpde00227", null);
                if (pAlarmvalue == null) {
                        MarkDiagnosticFailed("tpde01145 - Could not read Alarm_Value of the test object. Test fails.");
                        return;
                }

                Diagnostic.Log("Read the Time_Delay property");
                // Time_Delay is added to the clock reading taken at the offnormal write to predict
                // the TO_OFFNORMAL time stamp.
                uint pTimeDelay  = testObject.ReadPropertyUint(PROPERTY_ID.TIME_DELAY).Value;

                // ensure binary is normal
                Diagnostic.Log($"Ensuring Event State of {testObject} is Normal");
                // Alarm_Value must decode as a binary PV; anything else is treated as a coding
                // error.
                BACnetDatatypeBinaryPV oldBinaryState = pAlarmvalue.GetBACnetApplicationData() as BACnetDatatypeBinaryPV;
                if (oldBinaryState == null)
                    throw new ProgrammingException("m1901 - Type conversion error");
                // A separate instance built from the alarm value, so Invert below changes only
                // this copy and oldBinaryState still holds the alarm value later passed to
                // CheckEvent.
                var currentPresentValue = new BACnetDatatypeBinaryPV(oldBinaryState.ToBool());

                // If Present_Value already equals Alarm_Value the object is in its alarm
                // condition, so the inverse is written to bring it back to normal. Example:
                // Alarm_Value ACTIVE and Present_Value ACTIVE gives a write of INACTIVE;
                // Present_Value INACTIVE skips the write.
                if (value.GetBACnetApplicationData().Equals(oldBinaryState)) {
                    currentPresentValue.Invert();
                    Diagnostic.Log($"Ensuring that the Object is in a Normal state by writing {currentPresentValue} to Present_Value");
                    testObject.WritePresentValue(currentPresentValue);
                    Delay(2000);    // let it settle - this APDU will trigger a notification from the testObject, if one is to be generated
                }

                // if (oldOos == null) we need to let it finish.  Otherwise, write to Oos, any benign
                // notification should settle in the meantime
                Diagnostic.Log("Delay to let OOS, benign PV settle");
                // This second delay always runs, so the Out_Of_Service write and any benign value
                // change have time to settle before event reporting is enabled.
                Delay(2000);

                Diagnostic.Log($"Writing Notification Class {notificationClassId.objectInstance}");
                // Each property is saved just before its write, so the backup holds the device's
                // own value and not one set by this test.
                SaveOriginalPropertyValue(propertyBackup, testObject, PROPERTY_ID.NOTIFICATION_CLASS);
                testObject.WriteProperty(PROPERTY_ID.NOTIFICATION_CLASS, (uint) notificationClassId.objectInstance);

                Diagnostic.Log($"Writing Event_Enable: {toOffnormal} false {toNormal}");
                SaveOriginalPropertyValue(propertyBackup, testObject, PROPERTY_ID.EVENT_ENABLE);
                // The middle to-fault bit is always false; only the two flags from the caller
                // vary.
                testObject.WriteProperty(PROPERTY_ID.EVENT_ENABLE, new BACnetPropertyEventEnable(toOffnormal, false, toNormal), requireCommandable : false);

                Diagnostic.Log("Setting EVENT_DETECTION_ENABLE to true");
                SaveOriginalPropertyValue(propertyBackup, testObject, PROPERTY_ID.EVENT_DETECTION_ENABLE);
                // Event detection must be on, or no transition is evaluated at all.
                testObject.WriteProperty(PROPERTY_ID.EVENT_DETECTION_ENABLE, true, false, false);
                Diagnostic.LogStepOut();

                Diagnostic.Log("Writing Notification Class parameters");
                // NotifyUs sets up the notification class so that it sends to the recipient;
                // without it the event settings above produce nothing this test can see, so a
                // failure here fails the test.
                if (!NotifyUs(notificationClassObject, recipient, false, false)) {
                    MarkDiagnosticFailed("tpde01155 - Could not establish NC to send to us. Test fails");
                    return;
                }

                //  Step 2
                Diagnostic.Log("1. VERIFY Event_State = NORMAL");
                BACnetProperty              es    = testObject.ReadProperty(PROPERTY_ID.EVENT_STATE, -1, true, 3u, "tpde00227", null);
                // The object must start in NORMAL so that the later write produces a genuine
                // NORMAL to OFFNORMAL transition.
                if (es.ToInt() != (int) EVENT_STATE.NORMAL) {
                    MarkDiagnosticFailed(string.Format("tpde01156 - [{0}] property 'Event State' is incorrect, received [{1}] but expected [{2}]",  testObject,  (EVENT_STATE)es.ToInt(), EVENT_STATE.NORMAL));
                    return;
                }

                //  Step 3
                Diagnostic.Log("2. WAIT(Time_Delay + Notification Fail Time) (Allow system to clear any pending events)");
                Reports.MessageTodo("m1351 - implement when tested", ReleaseTarget.Development);
                // notificationFailTime is in seconds (see the wait messages) and is converted to
                // milliseconds; any event triggered by the setup writes has this long to arrive
                // before the check below.
                Delay(notificationFailTime * 1000);

                //  Step 4
                Diagnostic.Log("CHECK(verify that no notification message has been transmitted)");
                // A 10 ms poll: anything other than a timeout means a message arrived while the
                // object should have been quiet.
                ReqType             notification = WaitEvent(10, false);
                if (!(notification is ReqTypeTimeout)) {
                    MarkDiagnosticFailed("tpde01154 - Unexpected message received: " + notification);
                    return;
                }

                //  Step 5 & 6
                Diagnostic.Log($"Writing a [{pAlarmvalue.ToBool()}] to [{testObject}]");
                // Writing Alarm_Value itself into Present_Value starts the NORMAL to OFFNORMAL
                // transition.
                testObject.WritePresentValue(pAlarmvalue.ToBool());

                // The expected TO_OFFNORMAL stamp is the device clock now plus Time_Delay; with a
                // clock of 10:00:00 and a Time_Delay of 5 it is 10:00:05, later compared with a
                // tolerance of 5.
                BACnetDateTime      stepEightTimestamp =  new BACnetDateTime(device.realTimeClockTime);
                stepEightTimestamp.AddSeconds(pTimeDelay);

                // With TO_OFFNORMAL enabled a notification is required and its contents are
                // checked; with it disabled, none may arrive.
                if (toOffnormal) {
                    //  Step 7
                    StartWait("4.5 Waiting Notification Fail Time = {0} seconds for a Notification", notificationFailTime);
                    notification = WaitEvent(notificationFailTime * 1000, confirmed);
                    // Only an error ends the test here; a timeout is passed on to CheckEvent.
                    if (notification is ReqTypeError) {
                        MarkDiagnosticFailed(string.Format("tpde00258 - Error [{0}] waiting for notification from {1}", notification, testObject));
                        return;
                    }
                    EndWait();

                    // Expects a CHANGE_OF_STATE notification from NORMAL to OFFNORMAL carrying the
                    // alarm value, with a tolerance of 5 around the predicted stamp.
                    if (!CheckEvent(notification, testObject, notificationClassObject, stepEightTimestamp,
                                                                                                                confirmed,
                                                                                                                EVENT_TYPE.CHANGE_OF_STATE,
                                                                                                                NOTIFY_TYPE.ALARM,
                                                                                                                NOTIFY_TYPE.EVENT,
                                                                                                                EVENT_STATE.NORMAL,
                                                                                                                EVENT_STATE.OFFNORMAL,
                                                                                                                true,
                                                                                                                null, null, null,
                                                                                                                oldBinaryState,
                                                                                                                false,
                                                                                                                5)) {
                        MarkDiagnosticFailed("tpde00300 - Test failed due to incorrect event parameter(s).");
                        return;
                    }
                }
                else {
                        Diagnostic.Log("4,5. Transition bit TO_OFFNORMAL is false, wait and confirm that we do NOT receive a notification");
                        Diagnostic.Log("7. WAIT(Time_Delay)");
                        // The full fail time passes before a 10 ms poll, so a notification sent
                        // late is still caught.
                        Delay(notificationFailTime * 1000);
                        notification = WaitEvent(10, confirmed);

                        if (!(notification is ReqTypeTimeout)) {
                                MarkDiagnosticFailed("Unexpected notification received. Test fails");
                                return;
                        }
                }

                //  Step 8
                Diagnostic.Log("VERIFY Status_Flags = (TRUE, FALSE, ?, ?)");
                // In_Alarm must be set and Fault clear whether or not a notification was sent,
                // because Event_Enable governs only notifications and not the state change itself.
                flags = testObject.ReadProperty(PROPERTY_ID.STATUS_FLAGS, -1, false, 3u, "tpde00227", null)
                                           as BACnetPropertyStatusFlags;
                if (!flags.Value.inAlarm)
                        CleanupAndExit(propertyBackup, "tpde00323 - BACnet Status flag In Alarm not set", true);
                if (flags.Value.fault)
                        CleanupAndExit(propertyBackup, "tpde00327 - BACnet Status flag shows fault", true);

                // step 9
                Diagnostic.Log($"VERIFY Event_Time_Stamps = (the timestamp in step 8, *, *)");
                // The TO_OFFNORMAL stamp must be within 5 of the predicted time even when no
                // notification was sent.
                BACnetPropertyEventTimeStamps pEventTimestamp  = testObject.ReadProperty(PROPERTY_ID.EVENT_TIME_STAMPS, -1, true, 3u, "tpde00227", null) as BACnetPropertyEventTimeStamps;
                if (! pEventTimestamp.toOffNormal.WithinRange(stepEightTimestamp, 5)) {
                        MarkDiagnosticFailed("tpde01157 - Event_Time_Stamp 'toOffNormal' not within acceptable range");
                        return;
                }

                //  Step 10
                Diagnostic.Log("6. VERIFY Event_State = OFFNORMAL");
                BACnetPropertyEventState  eventState  = testObject.ReadProperty(PROPERTY_ID.EVENT_STATE, -1, false, 3u, "tpde00227", null) as BACnetPropertyEventState;
                // Event_State must now be OFFNORMAL whatever the Event_Enable bits are.
                if (eventState.enumeratedValue != EVENT_STATE.OFFNORMAL) {

                        MarkDiagnosticFailed(string.Format("tpde00320 - Event state of [{1}] is [{0}] (not OFFNORMAL), test fails.",
                                                          eventState.value,  testObject));
                        return;
                }

                // Anything still queued is discarded, so the next wait sees only messages that
                // follow the return-to-normal write.
                ClearIncomingPacketQueue();

                //  Step 11
                Diagnostic.Log("7. WRITE Present_Value = " + (!pAlarmvalue.ToBool()) );
                // The inverse of Alarm_Value returns the object to NORMAL; this stamp is the
                // device clock with no Time_Delay added.
                testObject.WritePresentValue(!pAlarmvalue.ToBool());
                BACnetDateTime  stepEighteenTimestamp = new BACnetDateTime(device.realTimeClockTime);

                if (toNormal) {
                        Diagnostic.Log($"9. Waiting for {notifyType} Event Notification");
                        StartWait("Waiting Notification Fail Time = {0} seconds for a Notification", notificationFailTime);
                        notification = WaitEvent((uint)( notificationFailTime * 1000),  confirmed);
                        // Unlike the offnormal branch, a timeout here fails the test at once.
                        if (notification is ReqTypeTimeout) {
                                EndWait();
                                MarkDiagnosticFailed(string.Format("No TO_NORMAL notification received from {0}. Test fails.", testObject));
                                return;
                        }
                        EndWait();

                        // Expects OFFNORMAL to NORMAL carrying the inverse of the alarm value,
                        // with a tolerance of 60.
                        if (!CheckEvent(notification, testObject, notificationClassObject, stepEighteenTimestamp,
                                                                                             confirmed,
                                                                                             EVENT_TYPE.CHANGE_OF_STATE,
                                                                                             NOTIFY_TYPE.ALARM,
                                                                                             NOTIFY_TYPE.EVENT,
                                                                                             EVENT_STATE.OFFNORMAL,
                                                                                             EVENT_STATE.NORMAL,
                                                                                             false,
                                                                                             null, null, null,
                                                                                             new BACnetDatatypeBinaryPV(!pAlarmvalue.ToBool()),
                                                                                             false,
                                                                                             60)) {
                                MarkDiagnosticFailed("tpde00338 - Test failed due to incorrect event parameter(s).");
                                return;
                        }
                }
                else {
                        Diagnostic.Log("8. WAIT (Time_Delay + Notification Fail Time)");
                        // Uses the same wait-then-poll check as the case where TO_OFFNORMAL is
                        // disabled.
                        Delay(notificationFailTime * 1000);

                        Diagnostic.Log("9. CHECK(verify that no notification message has been transmitted)");
                        notification = WaitEvent(10u, confirmed);
                        if (!(notification is ReqTypeTimeout))
                                CleanupAndExit(propertyBackup, "tpde00333 - Did not expect any message here: " + notification);
                }

                //  Step 12
                Diagnostic.Log("10. VERIFY Event_State = NORMAL");
                eventState  = testObject.ReadProperty(PROPERTY_ID.EVENT_STATE, -1, false, 3u, "tpde00227", null)
                                                       as BACnetPropertyEventState;
                // Event_State must be back to NORMAL whether or not TO_NORMAL was enabled.
                if (eventState.enumeratedValue != EVENT_STATE.NORMAL)
                        CleanupAndExit(propertyBackup, "tpde00336 - Event State does not show NORMAL");

                //  Step 14
                Diagnostic.Log("VERIFY Status_Flags = (FALSE, FALSE, ?, ?)");
                flags = testObject.ReadProperty(PROPERTY_ID.STATUS_FLAGS, -1, false, 3u, "tpde00227", null)
                                           as BACnetPropertyStatusFlags;
                if (flags.Value.inAlarm)
                        CleanupAndExit(propertyBackup, "tpde00337 - BACnet Status flag In_Alarm set");
                if (flags.Value.fault)
                        CleanupAndExit(propertyBackup, "tpde00340 - BACnet Status flag shows fault");

                //  Step 15
                Diagnostic.Log("23. VERIFY Event_Time_Stamps = (the timestamp in step 8, *, the timestamp in step 19)");
                pEventTimestamp  = testObject.ReadProperty(PROPERTY_ID.EVENT_TIME_STAMPS, -1, true, 3u, "tpde00227", null) as BACnetPropertyEventTimeStamps;
                // The TO_OFFNORMAL stamp is checked again with the wider tolerance of 60; the
                // TO_NORMAL stamp must be within 5 of the clock reading taken at the normal write.
                if (! pEventTimestamp.toOffNormal.WithinRange(stepEightTimestamp, 60)) {
                        MarkDiagnosticFailed("tpde01158 - Event_Time_Stamp 'toOffNormal' not within acceptable range");
                        return;
                }
                if (! pEventTimestamp.toNormal.WithinRange(stepEighteenTimestamp, 5)) {
                        MarkDiagnosticFailed("tpde01159 - Event_Time_Stamp 'toNormal' not within acceptable range");
                        return;
                }

                MarkDiagnosticSuccess();
                return;

            } catch (ExceptionUserCancel) {
                // Each handler rethrows the exception as it is, so cancellations and failures
                // propagate after the finally block has run.
                throw;
            } catch (ExceptionDiagFail) {
                throw;
            } catch (Exception) {
                throw;
            } finally {

                // RestoreOriginalValues runs after this clear, so the object ends up with its
                // saved Event_Enable rather than the all-false value.
                testObject.WriteProperty(PROPERTY_ID.EVENT_ENABLE, new BACnetPropertyEventEnable(false, false, false), requireCommandable : true);
                RestoreOriginalValues(propertyBackup);
                testObject.RestoreProperties();      // IMPORTANT - reset out of service if necessary
            }
        }
    }

    /// <summary>
    /// Binary Output variant of the TO_OFFNORMAL test.
    /// </summary>
    public class BC_7_3_1_10_1_E_EventǂEnable_Test_for_TOǂOFFNORMAL_and_TOǂNORMAL__lbr_T_F_rbr__ǂ_BO : BC_7_3_1_10_1_D_EventǂEnable_Test_for_TOǂOFFNORMAL_and_TOǂNORMAL__lbr_T_F_rbr__ǂ_BI {

        public BC_7_3_1_10_1_E_EventǂEnable_Test_for_TOǂOFFNORMAL_and_TOǂNORMAL__lbr_T_F_rbr__ǂ_BO(myTreeNode deviceTreeNode)
                            : base(deviceTreeNode) {
        }

        /// <summary>
        /// Marks the test failed and posts a report message without touching any object;
        /// ExecuteHelperBinary is not called.
        /// </summary>
        protected override void Execute() {

            MarkDiagnosticFailed("m1746 - Binary Outputs need a different test - they depend on the newly discovered 'feedback_value'");

            Reports.MessageTodo("m1971 - also, modify the consistency tests for intrinsics As, BI/BV, BO all require unique sets of properties.");
        }


    }
}
