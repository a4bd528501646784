/*
 * Runs an event-enable check against analog-style and integer-style objects that support intrinsic
 * out-of-range alarming. Execute collects sampled candidate objects from the device. For each
 * object it creates a unique test node as the notification recipient and calls ExecuteHelper.
 * ExecuteHelper saves the object's alarm-related properties and first drives it to a NORMAL event
 * state. It then pushes Present_Value above High_Limit and back to mid-range, checking
 * notifications, Event_State, Status_Flags and Event_Time_Stamps after each move. A finally block
 * puts every saved property back whatever the outcome.
 */
using System;
using System.Collections.Generic;
using BACnetLibrary;
using static BACnetLibrary.BACnetEnums;
using DiagnosticSupport;
using GUILibrary;
using Reporters;

namespace Diagnostics
{
    /// <summary>
    /// Reuses the intrinsic-alarm base diagnostic for its helpers, such as CheckEvent, NotifyUs,
    /// WaitEvent and notificationFailTime, but replaces the test sequence with its own Execute.
    /// </summary>
    public class BC_7_3_1_10_1_A_EventǂEnable_Test_for_TOǂOFFNORMAL_and_TOǂNORMAL__lbr_T_F_rbr_ : BC_8_4_2_A_Intrinsic_Alarm_ǂ_Change_of_State_ǂ_BI_ǂ_Confirmed
    {
        /// <summary>
        /// Marked as a write diagnostic because the test changes limits, Present_Value,
        /// Out_Of_Service and event properties on the device.
        /// </summary>
        public BC_7_3_1_10_1_A_EventǂEnable_Test_for_TOǂOFFNORMAL_and_TOǂNORMAL__lbr_T_F_rbr_(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            this.isWriteDiagnostic = true;
            if (deviceTreeNode.bacnetNode is BACnetDevice)
            {
                // The per-object estimate is six Notification Fail Times; for example, a fail time
                // of 10 gives 60 seconds per object.
                this.approximateDurationSecondsPerObject =
                    (int)deviceTreeNode.device.deviceParameters.notificationFailTime * 6;
            }
            else
            {
                // Any node that is not a device gets a flat two-second estimate instead.
                this.approximateDurationSeconds = 2;
            }
        }

        protected override void Execute()
        {
            // The builder gathers candidates from seven object types; any type the device lacks
            // simply adds nothing to the pool.
            var diagnosticSupport = new CandidateBuilder(device);
            diagnosticSupport.AddSampledObjectsOfType(BACnetEnums.OBJECT_TYPE.ANALOG_INPUT);
            diagnosticSupport.AddSampledObjectsOfType(BACnetEnums.OBJECT_TYPE.ANALOG_OUTPUT);
            diagnosticSupport.AddSampledObjectsOfType(BACnetEnums.OBJECT_TYPE.ANALOG_VALUE);
            Reports.MessageTodo("m2619 - Are we checking elsewhere?", ReleaseTarget.Future);
            diagnosticSupport.AddSampledObjectsOfType(BACnetEnums.OBJECT_TYPE.PULSE_CONVERTER);
            Reports.MessageTodo("m2642 - check");
            diagnosticSupport.AddSampledObjectsOfType(BACnetEnums.OBJECT_TYPE.INTEGER_VALUE);
            diagnosticSupport.AddSampledObjectsOfType(BACnetEnums.OBJECT_TYPE.POSITIVE_INTEGER_VALUE);
            diagnosticSupport.AddSampledObjectsOfType(BACnetEnums.OBJECT_TYPE.LARGE_ANALOG_VALUE);


            // With no candidates the diagnostic is marked ignored rather than failed.
            if (diagnosticSupport.testObjectCount == 0)
            {
                MarkDiagnosticIgnore("tpde01712 - No suitable objects found to test. Ignoring.");
                return;
            }

            // passed is an AND over every object tested, so a single failing object stops success
            // from being marked at the end.
            bool passed = true, failedThisObject = false;
            foreach (var testObject in diagnosticSupport.NextObject_Sampled())
            {
                // Each object gets its own destination node, so notifications from earlier objects
                // are not matched to the current one.
                var destination = device.bacnetManager.EstablishFirstUniqueTestNode();
                var recipient = new BACnetRecipient(destination);
                // Always runs unconfirmed, with only the TO_OFFNORMAL bit enabled. ExecuteHelper
                // also returns false on its ignore and skip paths, so those objects are noted and
                // counted here as failed.
                failedThisObject = !ExecuteHelper(testObject, recipient, false, true, false);
                if (failedThisObject)
                {
                    MarkDiagnosticNote(string.Format("{0} - failed.", testObject));
                }
                else
                {
                    MarkDiagnosticNote(string.Format("{0} - passed.", testObject));
                }


                // Writes an empty log line to separate one object's output from the next.
                Diagnostic.Log("", true);
                passed &= !failedThisObject;
                // Called after passed is updated, so the overall result already includes this
                // object if the run is stopped here.
                CheckStopOnError(failedThisObject);
            }

            // There is no explicit failure mark at this level; ExecuteHelper marks the failures on
            // its own paths.
            if (passed)
            {
                MarkDiagnosticSuccess();
            }
        }

        //returns true if test passes, false if it fails.
        protected bool ExecuteHelper(BACnetObject testObject, BACnetRecipient recipient, bool confirmed, bool toOffnormal,
            bool toNormal)
        {
            // test will be performed with this object
            var objectType = testObject.propObjectID.objectID.objectType;
            // Limits are read once before any write. They are written back unchanged later, so the
            // values under test match what the object already had.
            var lowLimit = testObject.GetLowLimit();
            var highLimit = testObject.GetHighLimit();
            // Half of the object's Deadband. For example, a Deadband of 4 gives 2 here, and the
            // full 4 is written back later with BACnetDatatypeMultiply(2).
            var deadband = testObject.GetDeadband().BACnetDatatypeDivide(2);

            // Stops with false before any property is saved or changed if the base class does not
            // support this object type.
            if (!ConfirmObjectTypeSupportedWithMessage(objectType))
            {
                return false;
            }

            Diagnostic.Log(string.Format("Testing with {0}", testObject), true);

            // Wraps the whole per-object sequence in one log step, so all output for this object
            // is grouped together.
            using (new LogStep())
            {
                // The device clock must be known because the expected notification and
                // Event_Time_Stamps times are computed from device.realTimeClockTime.
                device.ConfirmRealTimeClockTimeEstablished();

                // Used only to label log messages and notes as Confirmed or Unconfirmed.
                var con = confirmed ? "Confirmed" : "Unconfirmed";
                Diagnostic.Log("Executing Intrinsic Out_Of_Range test to test Event Transition bits", true);
                MarkDiagnosticNote("Testing {0}, [{1}]", testObject, con);

                // Every original value added to propList is written back by RestoreOriginalValues
                // in the finally block.
                var propList = new List<BACnetProperty>();
                var diagnosticSupport = new CandidateBuilder(device);

                // -----------------------------------------------
                // confirm that object supports Intrinsic alarming
                if (testObject.ReadProperty(PROPERTY_ID.EVENT_TIME_STAMPS, -1, true) == null)
                {
                    // The object is treated as lacking intrinsic alarming, so the diagnostic is
                    // marked ignored and this object returns false.
                    MarkDiagnosticIgnore(string.Format("Could not read EVENT_TIME_STAMPS from [{0}], assuming that this object does not support Intrinsic Alarming. Ignoring test.", testObject));
                    return false;
                }

                // find a NC to use
                var isSuitableNC = diagnosticSupport.FindFirstSuitableObjectID(BACnetEnums.OBJECT_TYPE.NOTIFICATION_CLASS,
                    true, false, false);

                if (isSuitableNC == null)
                {
                    // A Notification Class object is required to route events to the recipient, so
                    // the test cannot go on without one.
                    MarkDiagnosticIgnore("tpde01366 - Could not find suitable NC for test. Ignoring.");
                    return false;
                }

                // The cast yields the notification class object that NotifyUs configures and that
                // CheckEvent compares the event against.
                var nc = BACnetObject.Factory(device, isSuitableNC) as BO_NotificationClass;

                // From here on, every return path runs the finally block, which undoes the
                // property changes.
                try
                {
                    //-------------------------
                    // Verify in service status
                    if ((testObject.ReadProperty(PROPERTY_ID.STATUS_FLAGS, -1, false) as
                        BACnetPropertyStatusFlags).Value.overridden)
                    {
                        // An overridden object may not follow written values, so it is skipped
                        // before anything is modified.
                        MarkDiagnosticSkippingTest(
                            string.Format("tpde01367 - {0} is Overridden, skipping test", testObject));
                        return false;
                    }

                    Diagnostic.Log("Before starting, set everything to 'normal'", true);

                    uint? delay, normalDelay;
                    // Sets up Time_Delay and Time_Delay_Normal on the object and returns them;
                    // delay is later added to the expected notification time.
                    testObject.MacroEstablishTimeDelays(out delay, out normalDelay);
                    Diagnostic.Log(
                        string.Format("Established Time_Delay(={0}) and Time_Delay_Normal(={1})", delay, normalDelay),
                        true);


                    // Logs the planned write of LIMIT_ENABLE as two false bits; the real write
                    // happens a few lines below.
                    Diagnostic.LogFormatted("Setting {0}", Diagnostic.cm_ObjectPropertyValueWrite(testObject,
                        PROPERTY_ID.LIMIT_ENABLE, new BACnetDatatypeBitString(new Boolean[2]), -1));
                    // The original value is saved before the write, so the finally block can
                    // restore it.
                    SaveOriginalPropertyValue(propList, testObject, PROPERTY_ID.LIMIT_ENABLE);
                    // With both limit bits cleared, no out-of-range detection is active, so the
                    // object should settle in NORMAL.
                    testObject.WriteProperty(PROPERTY_ID.LIMIT_ENABLE,
                        new BACnetDatatypeBitString(new Boolean[2]));

                    Reports.MessageTodo(
                        "m1951 - Remove this delay once a test for immediate response to removing limits done",
                        ReleaseTarget.Today);
                    // Gives the device time to react to the cleared limits before Event_State is
                    // read.
                    Delay(2000);


                    // -----------------------------------
                    // Step 2 - Verify Event State is normal
                    //-----------------------------------
                    var eventState = testObject.ReadProperty(PROPERTY_ID.EVENT_STATE, -1, false) as BACnetPropertyEventState;
                    // If the object stays off-normal even with its limits disabled, it is treated
                    // as a device failure rather than a setup problem.
                    if (eventState.enumeratedValue != EVENT_STATE.NORMAL)
                    {
                        
                        MarkDiagnosticFailed(string.Format("tpde01364 - Event state of [{1}] is [{0}] (not NORMAL), even though LIMIT_ENABLE has been set to 'false,false', test fails.", eventState.enumeratedValue, testObject));
                        return false;
                    }

                    //-----------------------------------
                    // Step 1 - Out-Of-Service = TRUE
                    //-----------------------------------
                    Diagnostic.Log("Ensuring Out-of-Service is set", true);

                    // Out_Of_Service is needed so that Present_Value can be written directly.
                    var isOOS = testObject.ReadProperty(PROPERTY_ID.OUT_OF_SERVICE, -1, true) as
                        BACnetPropertyOutOfService;

                    // Writes Out_Of_Service only when it is not already true, which avoids an
                    // extra write.
                    if (!isOOS.ToBool())
                    {
                        // If Out_Of_Service cannot be set, Present_Value cannot be driven, so the
                        // test is skipped for this object.
                        var result = testObject.WriteProperty(new BACnetPropertyOutOfService(true), false, false);
                        if (!result)
                        {
                            MarkDiagnosticSkippingTest("tpde01368 - Failed to set Out-of-Service");
                            return false;
                        }
                    }

                    // The value read before any change goes into propList, so the finally block
                    // restores the original Out_Of_Service state.
                    if (isOOS != null)
                        propList.Add(isOOS);

                    Diagnostic.Log("Delay to let OOS distribute", true);

                    // and delay a bit to allow it to propagate
                    Delay(2000);

                    // Saved before the first Present_Value write, so the finally block restores
                    // the value the object had at the start.
                    SaveOriginalPropertyValue(propList, testObject, PROPERTY_ID.PRESENT_VALUE);


                    // calculate pv value below high limit
                    BACnetDatatype value = highLimit - deadband;


                    // Logs the starting value, which lies between High_Limit minus Deadband and
                    // High_Limit. For example, with High_Limit 100 and Deadband 4 the value is 98.
                    Diagnostic.Log(
                        string.Format(
                            "Writing {0}, ((High_Limit-Deadband) < x < High_Limit) / (({3}-{4}) < {1} < ({2})) ",
                            Diagnostic.cm_ObjectPropertyValue(testObject, PROPERTY_ID.PRESENT_VALUE, value),
                            value, highLimit, highLimit,
                            deadband.BACnetDatatypeMultiply(2)), true);
                    // Present_Value is written while limits are still disabled, so re-enabling
                    // them later finds the object in range and no transition is triggered.
                    testObject.WritePresentValue(value, 1, false);

                    // next write the high limit
                    SaveOriginalPropertyValue(propList, testObject, PROPERTY_ID.HIGH_LIMIT);
                    Diagnostic.Log("Writing high limit = " + highLimit, true);
                    // High_Limit, Low_Limit and Deadband are written back with the values read at
                    // the start, but each original is still saved first.
                    testObject.WriteProperty(PROPERTY_ID.HIGH_LIMIT, highLimit);

                    SaveOriginalPropertyValue(propList, testObject, PROPERTY_ID.LOW_LIMIT);
                    Diagnostic.Log("Writing Low limit = " + lowLimit, true);
                    testObject.WriteProperty(PROPERTY_ID.LOW_LIMIT, lowLimit);

                    SaveOriginalPropertyValue(propList, testObject, PROPERTY_ID.DEADBAND);
                    Diagnostic.Log("Writing deadband = " + deadband.BACnetDatatypeMultiply(2), true);
                    // Writes the full Deadband, twice the halved value used in the calculations.
                    testObject.WriteProperty(PROPERTY_ID.DEADBAND, deadband.BACnetDatatypeMultiply(2));

                    // also write the NC
                    SaveOriginalPropertyValue(propList, testObject,
                        PROPERTY_ID.NOTIFICATION_CLASS);
                    Diagnostic.Log("Writing Notification Class " + isSuitableNC.objectInstance, true);
                    // Points the object at the chosen notification class, so its events go through
                    // the recipient that NotifyUs sets up.
                    testObject.WriteProperty(PROPERTY_ID.NOTIFICATION_CLASS,
                        isSuitableNC.objectInstance);

                    SaveOriginalPropertyValue(propList, testObject, PROPERTY_ID.EVENT_ENABLE);
                    Diagnostic.Log(string.Format("Writing Event_Enable: {0} false {1}", toOffnormal, toNormal), true);

                    // Sets the transition bits under test; the middle flag is always false here,
                    // and the first and third follow the toOffnormal and toNormal arguments.
                    testObject.WriteProperty(PROPERTY_ID.EVENT_ENABLE,
                        new BACnetPropertyEventEnable(toOffnormal, false, toNormal));

                    // save the current value of the Limit Enable and Event Detection Enable property
                    SaveOriginalPropertyValue(propList, testObject, PROPERTY_ID.LIMIT_ENABLE);

                    Diagnostic.Log("Writing LIMIT_ENABLE true true", true);
                    // Turns both limit bits on again, now that Present_Value is safely in range.
                    testObject.WriteProperty(PROPERTY_ID.LIMIT_ENABLE,
                        new BACnetDatatypeBitString(true, true));

                    // Shelving EVENT_DETECTION_ENABLE lets RestoreProperties in the finally block
                    // put it back after the forced write to true.
                    testObject.ShelveProperty(PROPERTY_ID.EVENT_DETECTION_ENABLE);
                    testObject.WriteProperty(PROPERTY_ID.EVENT_DETECTION_ENABLE, true, false);

                    Diagnostic.Log("Setting EVENT_DETECTION_ENABLE to true", true);

                    Diagnostic.LogStepOut();
                    Diagnostic.Log("Writing Notification Class parameters", true);
                    // Registers the recipient on the notification class with the requested
                    // confirmed mode. If this fails, no notification could arrive, so the test
                    // fails.
                    if (!NotifyUs(nc, recipient, confirmed, false))
                    {
                        MarkDiagnosticFailed("tpde01370 - Could not set up NC for sending events. Test fails");
                        return false;
                    }

                    //-----------------------------------
                    // Step 2 - Verify Event State = NORMAL
                    //-----------------------------------

                    Diagnostic.Log("1. VERIFY Event_State = NORMAL", true);
                    // After all the setup writes the object must still read NORMAL, or the later
                    // transition checks would be meaningless.
                    var res = testObject.ReadProperty(PROPERTY_ID.EVENT_STATE, -1, true);
                    if (res.ToInt() != (int) EVENT_STATE.NORMAL)
                    {
                        MarkDiagnosticFailed(string.Format(
                            "tpde01371 - [{0}] property 'Event State' is incorrect, it reads [{1}] but expected [{2}]",
                            testObject, (EVENT_STATE) res.ToInt(), EVENT_STATE.NORMAL));
                        return false;
                    }

                    Diagnostic.Log(
                        string.Format("2. WAIT Notification Fail Time = {0} seconds. (Allow system to clear any pending events)",
                            notificationFailTime), true);
                    // Waits one full Notification Fail Time, so any events caused by the setup
                    // writes have time to be sent.
                    Delay(notificationFailTime * 1000);


                    //-----------------------------------
                    // Step 3, 4, 5 - NO notification tests
                    //-----------------------------------
                    Diagnostic.Log("    CHECK(verify that no notification message has been transmitted)", true);
                    // The preceding Delay already covered the wait, so only a very short WaitEvent
                    // is needed to see whether anything arrived. Anything other than a timeout
                    // counts as an unexpected notification.
                    ReqType reqType = WaitEvent(10, false);
                    if (!(reqType is ReqTypeTimeout))
                    {
                        MarkDiagnosticFailed("tpde01372 - Unexpected message received: " + reqType);
                        return false;
                    }


                    //-----------------------------------
                    // Step 6 - Wr pv to > HL
                    // -----------------------------------

                    value = highLimit + deadband.BACnetDatatypeMultiply(3);
                    // Logs the value, High_Limit plus three halved deadbands, which is above
                    // High_Limit plus Deadband. For example, High_Limit 100 and Deadband 4 give
                    // 106, above 104.
                    Diagnostic.Log(
                        string.Format("3. WRITE {0},  x > (High_Limit + deadband )) / {1} > ({3} + {4}))",
                            Diagnostic.cm_ObjectPropertyValue(testObject, PROPERTY_ID.PRESENT_VALUE, value),
                            value.ToString("F1"),
                            value.ToString("F1"), highLimit.ToString("F1"),
                            deadband.BACnetDatatypeMultiply(2).ToString("F1")),
                        true);


                    // This write should move the object to HIGH_LIMIT once Time_Delay has passed.
                    testObject.WritePresentValue(value, 1);

                    // The expected transition time is the device clock now plus Time_Delay; both
                    // the notification and Event_Time_Stamps are checked against it.
                    var fromTime = new BACnetDateTime(device.realTimeClockTime);
                    fromTime.AddSeconds(delay.Value);

                    // The branch follows the TO_OFFNORMAL bit written into Event_Enable: when set,
                    // a notification must arrive; when clear, none may.
                    if (toOffnormal)
                    {
                        Diagnostic.Log(string.Format("4.5 Waiting for {0} Event Notification", con), true);
                        StartWait("Waiting for {0} seconds.", notificationFailTime);
                        // Waits up to one Notification Fail Time, in milliseconds, for the event.
                        reqType = WaitEvent(notificationFailTime * 1000, confirmed);
                        if (reqType is ReqTypeTimeout)
                        {
                            MarkDiagnosticFailed(string.Format("tpde00205 - Expected Notification did not arrive."));
                            return false;
                        }
                        EndWait();

                        // Checks the received event against the expected type, object, class, the
                        // NORMAL to HIGH_LIMIT transition, the reported values and the time,
                        // allowing a tolerance of 5.
                        if (
                            !CheckEvent(reqType, testObject, nc, fromTime, confirmed, EVENT_TYPE.OUT_OF_RANGE,
                                NOTIFY_TYPE.ALARM, NOTIFY_TYPE.EVENT, EVENT_STATE.NORMAL,
                                EVENT_STATE.HIGH_LIMIT, true, value, deadband.BACnetDatatypeMultiply(2),
                                highLimit, null, false, 5))
                        {
                            MarkDiagnosticFailed("tpde00298 - Test failed due to incorrect event parameter(s).");
                            return false;
                        }
                    }
                    else
                    {
                        Diagnostic.Log(
                            "4,5. Transition bit TO_OFFNORMAL is false, wait and confirm that we do NOT receive a notification",
                            true);

                        Diagnostic.Log(
                            string.Format("7. WAIT Notification Fail Time = {0} seconds. (Allow system to clear any pending events)",
                                notificationFailTime), true);

                        // With the bit clear, the test waits the same length of time and then
                        // checks whether any notification came.
                        Delay(notificationFailTime*1000);

                        // check that there's no event
                        reqType = WaitEvent(10, confirmed);

                        if (!(reqType is ReqTypeTimeout))
                        {
                            MarkDiagnosticFailed(
                                "Unexpected notification received. Test fails");
                            return false;
                        }
                    }

                    //-----------------------------------
                    // Step 7 - verify event parameters

                    Diagnostic.Log("    VERIFY Status_Flags = (TRUE, FALSE, ?, ?)", true);
                    // Whether or not a notification was sent, the state change itself must happen;
                    // only the reporting is controlled by Event_Enable.
                    var statusFlags = testObject.ReadProperty(PROPERTY_ID.STATUS_FLAGS, -1, false) as
                        BACnetPropertyStatusFlags;
                    if (!statusFlags.Value.inAlarm)
                        CleanupAndExit(propList, "tpde01373 - BACnet Status flag In Alarm not set", true);
                    if (statusFlags.Value.fault)
                        CleanupAndExit(propList, "tpde01374 - BACnet Status flag shows fault", true);

                    Diagnostic.Log("    VERIFY Event_State = HIGH_LIMIT", true);
                    eventState =
                        (BACnetPropertyEventState) testObject.ReadProperty(PROPERTY_ID.EVENT_STATE, -1, false);
                    if (eventState.enumeratedValue != EVENT_STATE.HIGH_LIMIT)
                        CleanupAndExit(propList, "tpde00332 - Event State does not show High Limit", true);

                    Diagnostic.Log("    VERIFY Event_Time_Stamps = (the timestamp in step 8, *, *)", true);
                    // The toOffNormal time stamp must lie within 5 of the expected transition time
                    // computed earlier.
                    var timeStamps = (BACnetPropertyEventTimeStamps) testObject.ReadProperty(
                        PROPERTY_ID.EVENT_TIME_STAMPS, -1, true);
                    if (!timeStamps.toOffNormal.WithinRange(fromTime, 5))
                    {
                        MarkDiagnosticFailed("tpde01375 - Event_Time_Stamp 'toOffNormal' not within acceptable range");
                        return false;
                    }

                    //-----------------------------------
                    // Step 8 - Wr pv to midway between high limit and low limit
                    //-----------------------------------
                    Diagnostic.Log("6. VERIFY Event_State = HIGH_LIMIT", true);
                    eventState =
                        (BACnetPropertyEventState) testObject.ReadProperty(PROPERTY_ID.EVENT_STATE, -1, false);
                    // Confirms again that the object is still in HIGH_LIMIT before it is moved
                    // back.
                    if (eventState.enumeratedValue != EVENT_STATE.HIGH_LIMIT)
                    {
                        MarkDiagnosticFailed(string.Format(
                            "tpde01369 - Event state of [{1}] is [{0}] (not OFFNORMAL), test fails.",
                            eventState.value, testObject));
                        return false;
                    }

                    // Clears any packets already received, so only messages arriving after the
                    // return write can be taken as the TO_NORMAL notification.
                    ClearIncomingPacketQueue();

                    // Mid-way between the limits. For example, High_Limit 100 and Low_Limit 0 give
                    // 50, well below High_Limit minus Deadband.
                    value = (highLimit + lowLimit) / 2;

                    Diagnostic.Log(
                        string.Format("7. WRITE {0},  x < (High_Limit-Deadband) / {1} < {3}",
                            Diagnostic.cm_ObjectPropertyValue(testObject, PROPERTY_ID.PRESENT_VALUE,
                                value), value.ToString("F1"), value.ToString("F1"),
                            highLimit.ToString("F1"),
                                deadband.BACnetDatatypeMultiply(2).ToString("F1")),
                        true);

                    testObject.WritePresentValue(value, 1);


                    // Reference time for the return transition, taken right after the write; no
                    // Time_Delay_Normal is added here.
                    var toNormalBefore = new BACnetDateTime(device.realTimeClockTime);

                    // ------------------------------
                    // Step 9-11 Notification tests

                    if (toNormal)
                    {
                        Diagnostic.Log(string.Format("9. Waiting for {0} Event Notification", con), true);
                        StartWait("Waiting for {0} seconds.", notificationFailTime);
                        // Waits up to one Notification Fail Time for the TO_NORMAL event; EndWait
                        // is called on both the timeout and the success path.
                        reqType = WaitEvent(notificationFailTime * 1000, confirmed);
                        if (reqType is ReqTypeTimeout)
                        {
                            EndWait();
                            MarkDiagnosticFailed(string.Format("No TO_NORMAL notification received from {0}. Test fails.", testObject));
                            return false;
                        }
                        EndWait();

                        // Expects a HIGH_LIMIT to NORMAL transition. The value argument is null
                        // here, and the time tolerance is 60 instead of 5.
                        if (
                            !CheckEvent(reqType, testObject, nc, toNormalBefore, confirmed, EVENT_TYPE.OUT_OF_RANGE,
                                NOTIFY_TYPE.ALARM, NOTIFY_TYPE.EVENT, EVENT_STATE.HIGH_LIMIT,
                                EVENT_STATE.NORMAL, false, null, deadband.BACnetDatatypeMultiply(2),
                                highLimit, null, false, 60))
                        {
                            MarkDiagnosticFailed("tpde00299 - Test failed due to incorrect event parameter(s).");
                            return false;
                        }
                    }
                    else
                    {
                        Diagnostic.Log("8. WAIT (Time_Delay + Notification Fail Time)", true);
                        // Waits one Notification Fail Time, then takes a short look for any
                        // message that should not have been sent.
                        Delay(notificationFailTime*1000);

                        Diagnostic.Log("9. CHECK(verify that no notification message has been transmitted)", true);
                        reqType = WaitEvent(10, confirmed);
                        if (!(reqType is ReqTypeTimeout))
                        {
                            CleanupAndExit(propList, "tpde01377 - Did not expect any message here: " + reqType, true);
                        }
                    }


                    Diagnostic.Log("10. VERIFY Event_State = NORMAL", true);
                    eventState =
                        (BACnetPropertyEventState) testObject.ReadProperty(PROPERTY_ID.EVENT_STATE, -1, false);
                    // Event_State must be back to NORMAL whichever transition bits were enabled.
                    if (eventState.enumeratedValue != EVENT_STATE.NORMAL)
                        CleanupAndExit(propList, "tpde01378 - Event State does not show NORMAL", true);

                    Diagnostic.Log("    VERIFY Status_Flags = (FALSE, FALSE, ?, ?)", true);
                    statusFlags = testObject.ReadProperty(PROPERTY_ID.STATUS_FLAGS, -1, false) as
                        BACnetPropertyStatusFlags;
                    if (statusFlags.Value.inAlarm)
                        CleanupAndExit(propList, "tpde01379 - BACnet Status flag In_Alarm set", true);
                    if (statusFlags.Value.fault)
                        CleanupAndExit(propList, "tpde01380 - BACnet Status flag shows fault", true);

                    Diagnostic.Log(
                        "    VERIFY Event_Time_Stamps = (the timestamp in step 8, *, the timestamp in step 19)", true);
                    timeStamps = (BACnetPropertyEventTimeStamps) testObject.ReadProperty(
                        PROPERTY_ID.EVENT_TIME_STAMPS, -1, true);
                    // The earlier toOffNormal stamp is checked again, now with the wider tolerance
                    // of 60.
                    if (!timeStamps.toOffNormal.WithinRange(fromTime, 60))
                    {
                        MarkDiagnosticFailed(
                            "tpde01381 - Event_Time_Stamp 'toOffNormal' not within acceptable range");
                        return false;
                    }

                    // The toNormal stamp must lie within 5 of the time taken just after the return
                    // write.
                    if (!timeStamps.toNormal.WithinRange(toNormalBefore, 5))
                    {
                        MarkDiagnosticFailed(
                            "tpde01382 - Event_Time_Stamp 'toNormal' not within acceptable range");
                        return false;
                    }

                    Reports.MessageTodo("m2045 - Implement a 'to fault' test here", ReleaseTarget.Future);

                    // This is the only path that returns true; every other exit reports a failure,
                    // skip or ignore.
                    return true;
                }
                finally
                {
                    Reports.MessageTodo("m2644 - Re-evaluate this decision after greenscreen test", new DateTime(2021, 1, 22));
                    // Writes back every value saved in propList, including Out_Of_Service, limits,
                    // Deadband, Notification_Class and Event_Enable, then restores the shelved
                    // Event_Detection_Enable.
                    RestoreOriginalValues(propList);
                    testObject.RestoreProperties();
                }
            }
        }
    }
}
