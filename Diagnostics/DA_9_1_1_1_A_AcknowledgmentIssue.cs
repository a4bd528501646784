/*
 * Runs a BACnet alarm-acknowledgment test against one device. ExecuteHelper picks an object of the
 * requested type and uses an AlarmTestHelper to clear alarms, set up destinations and drive the
 * object into alarm. It then collects the confirmed event notifications, answering each with a
 * Simple-ACK, and checks the first one, Acked_Transitions and, when supported, the
 * GetEventInformation summaries. Next it calls AckAndCheckAlarm once, or twice when doubleAck is
 * set, to send AcknowledgeAlarm and verify the follow-up notifications. ScriptAcknowledgeAll and
 * ScriptAckAlarm, built on SendConfirmedPkt, acknowledge any unacknowledged transitions using the
 * object's own Event_Time_Stamps. testObject.RestoreProperties runs in a finally block once an
 * object has been found.
 */
using BACnetLibrary;
using DiagnosticSupport;
using static BACnetLibrary.BACnetEnums;
using System;
using System.Collections.Generic;

namespace Diagnostics
{
    /// <summary>
    /// BACnet tests
    /// </summary>
    public class BC_9_1_1_1_A_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_AI_NOTIFY_ALARM : BC_8_4_2_A_Intrinsic_Alarm_ǂ_Change_of_State_ǂ_BI_ǂ_Confirmed
    {

        #region Constructor and Initializors
        public BC_9_1_1_1_A_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_AI_NOTIFY_ALARM(GUILibrary.myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            isWriteDiagnostic = true;

            isDeveloperOnly = false;
            requiresDeviceObject = true;
            approximateDurationSeconds = 121;
        }
        #endregion

        protected override void Execute()
        {
            // Single acknowledgment (doubleAck left false) of a confirmed NOTIFY_ALARM from an
            // Analog Input.
            ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_INPUT, true, NOTIFY_TYPE.NOTIFY_ALARM);
        }

        /// <summary>
        /// Sends one AcknowledgeAlarm for toState. It then requires exactly three confirmed event
        /// notifications, Acked_Transitions all TRUE, and that each collected notification passes
        /// CheckEventAth as an ACK_NOTIFICATION from NORMAL to toState. Every false return marks
        /// the diagnostic failed first, so callers only need to stop.
        /// </summary>
        bool AckAndCheckAlarm(BACnetObject testObject, bool firstPass, EVENT_STATE toState, EventParameters eparms, int requiredCount, bool confirmed, EVENT_TYPE eventType, AlarmTestHelper ath)
        {
            // Send ACK-1
            BACnetOutPacket outOgPkt = new BACnetOutPacket(bacnetNode);
            // eparms.timestamp is the time stamp taken from the notification received in
            // ExecuteHelper, which ties this acknowledgment to that transition.
            outOgPkt.messageAPDU = new APDUconfirmedServiceRequestAcknowledgeAlarm(outOgPkt, testObject.propObjectID.objectID, 88, toState, eparms.timestamp);  // eParams

            byte invokeID = outOgPkt.EncodeAndSendConfirmedServicePacket();
            // Captured right after sending, this device-clock time is the reference CheckEventAth
            // uses for the notifications the acknowledgment triggers.
            BACnetDateTime secondNotificationTime = new BACnetDateTime(device.realTimeClockTime);

            Diagnostic.Log("9. RECEIVE BACnet-Simple-ACK-PDU", true);
            // Waits with a 5000 timeout for the reply matching invokeID; only a RespTypeError
            // result counts as failure here.
            RespType response = WaitForResponse(5000, true, false, false, invokeID);
            if (response is RespTypeError)
            {
                Reporters.Reports.MessageTodoBecauseSomeoneInTheFieldGotHere("m1668 - " + response);
                MarkDiagnosticFailed("tpde01256 - Error waiting for simple ACK from our ACKnowledge Alarm: " + response);
                return false;
            }

            // Check for other messages
            Diagnostic.Log($"Wait for Confirmed Notification Requests. We expect at least {requiredCount}", true);
            int count = 0;
            requiredCount = 3;
            // The first argument is 0 here, while ExecuteHelper passes Time_Delay; the loop below
            // keeps polling until StillLingeringEvents(count) returns false.
            LingerTimer timer = new LingerTimer(0, notificationFailTime, requiredCount);
            List<ReqType> reqs = new List<ReqType>();
            while (timer.StillLingeringEvents(count))
            {
                // Polls in 100-unit slices for confirmed event notifications only; a timeout just
                // goes round the loop again, so the timer decides when to stop.
                ReqType resp2 = WaitForRequest(100, 
                    true, false, false, 
                    null,
                    APDUConfirmedService.CONFIRMED_SERVICE.CONFIRMED_EVENT_NOTIFICATION);
                if (resp2 is ReqTypeTimeout) continue; // OK
                if (resp2 is ReqTypeError)
                {
                    MarkDiagnosticFailed("tpde01257 - Error waiting for Confirmed Event Ack Notification: " + resp2);
                    return false;
                }

                // All received Notifications produce Simple Acks
                ((ReqTypeConfirmedRequest)resp2).RespondSimpleAck();
                reqs.Add(resp2);
                count += 1;
            }

            // The response to the Simple-ACK-PDU?
            if (count != requiredCount)
            {
                // ExecuteHelper accepts count >= requiredCount, but this check needs an exact
                // match.
                MarkDiagnosticFailed($"Insufficient Notifications received, expecting {requiredCount} but received {count}");
                return false;
            }

            Diagnostic.Log($"VERIFY (the 'Event Object Identifier' from the event notification), Acked_Transitions = (TRUE, TRUE, TRUE) for {testObject}", true);
            BACnetProperty resp = testObject.ReadProperty(PROPERTY_ID.PROP_ACKED_TRANSITIONS, -1, false, 3, "tpde00227");
            // After acknowledgment every Acked_Transitions bit must be TRUE; ToBool(0), ToBool(1)
            // and ToBool(2) read the three bits.
            if (!(resp.ToBool(0) && resp.ToBool(1) && resp.ToBool(2)))
            {
                MarkDiagnosticFailed($"tpde01258 - 'Acked_Transitions' incorrect. [{resp}] but expecting [T,T,T]");
                return false;
            }

            Diagnostic.Log($"Check all incoming Notifications for validity", true);
            foreach(var req in reqs)
            {
                // Notifications are validated only after Acked_Transitions passes. Each is
                // expected as NOTIFY_ACK_NOTIFICATION with NORMAL and toState as the from and to
                // states.
                if (!CheckEventAth(req, testObject, ath, secondNotificationTime, confirmed, eventType, 
                    NOTIFY_TYPE.NOTIFY_ACK_NOTIFICATION, NOTIFY_TYPE.NOTIFY_EVENT, EVENT_STATE.NORMAL, toState))
                {
                    MarkDiagnosticFailed($"tpde01461 - Test failed due to incorrect event parameter(s).");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sends an already built confirmed packet and waits on its invoke ID. Returns false only
        /// for a RespTypeError and marks nothing, so the caller decides how to report.
        /// </summary>
        protected bool SendConfirmedPkt(BACnetOutPacket pkt)
        {
            byte invokeID = pkt.EncodeAndSendConfirmedServicePacket();
            RespType resp = WaitForResponse(5000, true, false, false, invokeID);
            if (resp is RespTypeError) return false;
            return true;
        }
        /// <summary>
        /// Acknowledges one transition by its state and original time stamp. Unlike
        /// AckAndCheckAlarm, it neither collects notifications nor rereads Acked_Transitions.
        /// </summary>
        protected bool ScriptAckAlarm(BACnetObject testObject, EVENT_STATE eventStateAcknowledged, BACnetTimeStampChoice originalTimestamp)
        {
            BACnetOutPacket outOgPkt = new BACnetOutPacket(device);
            new APDUconfirmedServiceRequestAcknowledgeAlarm(outOgPkt, testObject.propObjectID.objectID, 88, eventStateAcknowledged, originalTimestamp);
            return SendConfirmedPkt(outOgPkt);
        }
        protected bool ScriptAcknowledgeAll(BACnetObject testObject)
        {
            BACnetPropertyAckedTransitions ackedTransitions = testObject.ReadProperty(PROPERTY_ID.PROP_ACKED_TRANSITIONS, -1, false, 3, "tpde00227") as BACnetPropertyAckedTransitions;
            // Returns true without sending anything when all three transitions are already
            // acknowledged.
            if (!ackedTransitions.toOffNormal || !ackedTransitions.toFault || !ackedTransitions.toNormal)
            {
                // Event_Time_Stamps is read only when at least one transition is unacknowledged;
                // each acknowledgment reuses the stamp of its own transition.
                BACnetPropertyEventTimeStamps timeStamps = testObject.ReadProperty(PROPERTY_ID.PROP_EVENT_TIME_STAMPS, -1, false, 3, "tpde00227") as BACnetPropertyEventTimeStamps;

                bool success = true;
                if (!ackedTransitions.toOffNormal)
                    success &= ScriptAckAlarm(testObject, EVENT_STATE.OFFNORMAL, timeStamps.toOffNormal);
                if (!ackedTransitions.toFault)
                    success &= ScriptAckAlarm(testObject, EVENT_STATE.FAULT, timeStamps.toFault);
                if (!ackedTransitions.toNormal)
                    success &= ScriptAckAlarm(testObject, EVENT_STATE.NORMAL, timeStamps.toNormal);
                return success;
            }
            return true;
        }

        /// <summary>
        /// Drives the whole test: preconditions, object selection, alarm setup, collecting the
        /// alarm notifications, checks on the first one, then one AcknowledgeAlarm pass, or two
        /// when doubleAck is true.
        /// </summary>
        protected void ExecuteHelper(BACnetEnums.OBJECT_TYPE objectType, bool confirmed, NOTIFY_TYPE notifyType, bool doubleAck = false)
        {
            // A return from either support check happens before the try block, so nothing is
            // restored or written.
            if (!ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_ACKNOWLEDGE_ALARM, true)) return;
            if (!ConfirmObjectTypesSupported(BACnetEnums.OBJECT_TYPE.OBJECT_NOTIFICATION_CLASS, true)) return;    // Required to know the routing for notification, implicit

            uint protRev = ConfirmProtocolRevisionRead(false);
            // The device clock must be known, because the expected notification time below is
            // derived from device.realTimeClockTime.
            device.ConfirmRealTimeClockTimeEstablished();

            // Find a SUITABLE object, in case this instance doesn't qualify for this test
            BACnetObject testObject = BACnetObject.Factory(device,
                FindSuitableObjectIDtoTest(objectType));
            // Returns before the try block, so RestoreProperties is not called when no object was
            // found.
            if (testObject == null) { MarkDiagnosticSkippingTest($"tpde01586 - Could not find a suitable {objectType} to test with. Skipping test."); return; }

            try
            {
                ClearIncomingPacketQueue();
                // Event_Enable is the probe for intrinsic alarming. An error result leads to
                // MarkDiagnosticIgnore in the else branch; any other result goes on.
                if (!(testObject.ReadPropertyResp(PROPERTY_ID.PROP_EVENT_ENABLE, -1, true, false, 3, 5000) is RespTypeError))
                {

                    // Now write only the required values for this test.
                    AlarmTestHelper ath = AlarmTestHelper.Factory(this, testObject, confirmed, notifyType);
                    // A null helper ends the test here, and the finally block still runs.
                    if (ath == null) return;

                    string failure;
                    // Alarms are cleared before the destinations and the alarm setup are applied;
                    // a false result carries its reason out in failure.
                    if (!ath.ClearAllAlarms(out failure)) { MarkDiagnosticFailed(failure); return; }
                    ath.SetupDestinations(3);    // cause notification class to be DESTINATION

                    if (!ath.MacroSetupForAlarmTest(out failure)) { MarkDiagnosticFailed(failure); return; }

                    Diagnostic.Log("Confirm that there are no Unacknowledged Transitions. Cannot continue if so.", true);
                    BACnetPropertyAckedTransitions ack = testObject.ReadProperty(PROPERTY_ID.PROP_ACKED_TRANSITIONS, -1, false, 3, "tpde00227") as BACnetPropertyAckedTransitions;
                    // Only an object with all three transitions acknowledged can be used, because
                    // the check after the alarm expects exactly toOffNormal FALSE and the other
                    // two TRUE.
                    if (!ack.toOffNormal || !ack.toFault || !ack.toNormal)
                    {
                        MarkDiagnosticSkippingTest($"tpde01541 - 'Acked_Transitions' = [{ack}] but expecting [T,T,T]. Skipping test."); 
                        return;
                    }

                    // Both delays come back nullable; timeDelay.Value is read below, so Time_Delay
                    // must have been established.
                    testObject.MacroEstablishTimeDelays(out uint? timeDelay, out uint? timeDelayNormal);
                    Diagnostic.Log($"Established Time_Delay(={timeDelay}) and Time_Delay_Normal(={timeDelayNormal})", true);

                    // The queue is emptied just before PlaceInAlarm so that only notifications
                    // from this alarm are counted.
                    ClearIncomingPacketQueue();
                    ath.PlaceInAlarm();

                    // Check for notifications
                    Diagnostic.Log($"2. 3. 4. 5. 6. WAIT(Time_Delay={timeDelay.Value}s) + (Notification Fail time={notificationFailTime}s), expect 3 notifications, check for sanity", true);
                    int count = 0;
                    int requiredCount = 3;
                    // This wait starts from Time_Delay, since the object reports only after that
                    // delay; notificationFailTime is added as the margin.
                    LingerTimer timer = new LingerTimer(timeDelay.Value, notificationFailTime, requiredCount);

					List<ReqType> reqs = new List<ReqType>();
					BACnetDateTime secondNotificationTime = new BACnetDateTime(device.realTimeClockTime);
					// Expected event time is the device clock now plus Time_Delay. For example,
					// 12:00:00 with Time_Delay 5 gives 12:00:05, which CheckEvent uses as the
					// reference for the first notification.
					secondNotificationTime = secondNotificationTime.AddSeconds(timeDelay.Value);
					while (timer.StillLingeringEvents(count))
                    {
                        ReqType notification = pktQueueToDiagnosticApplication.WaitForRequest(100, true, false, false, null, null,
                            APDUConfirmedService.CONFIRMED_SERVICE.CONFIRMED_EVENT_NOTIFICATION);
                        if (notification is ReqTypeTimeout) continue; // OK
                        // Anything other than a timeout or a confirmed request fails the test,
                        // including an error result.
                        if (!(notification is ReqTypeConfirmedRequest))
                        {
                            MarkDiagnosticFailed("tpde01279 - Did not receive expected Confirmed Request message. Received : " + notification);
                            return;
                        }
                        ((ReqTypeConfirmedRequest)notification).RespondSimpleAck();
                        reqs.Add(notification);

                        count += 1;
                    }
                    // At least three are needed. Extra notifications are kept in reqs, but only
                    // reqs[0] is validated.
                    if (count < requiredCount)
                    {
                        MarkDiagnosticFailed($"Received {count} Notifications. Expecting {requiredCount}.");
                        return;
                    }

                    // Got all the data we expected in the subscription
                    bool doublePass = true;
                    // The first notification received is taken as the alarm notification, and its
                    // parameters are the ones acknowledged later.
                    ReqType resp0 = reqs[0];

                    EVENT_TYPE eventType;
                    EVENT_STATE toState;
                    // Binary objects are checked as CHANGE_OF_STATE to OFFNORMAL and analog ones
                    // as OUT_OF_RANGE to HIGH_LIMIT; toState is also the state acknowledged in
                    // AckAndCheckAlarm.
                    if (testObject.isBinary)
                    {
                        eventType = EVENT_TYPE.CHANGE_OF_STATE;
                        toState = EVENT_STATE.OFFNORMAL;
                    }
                    else
                    {
                        eventType = EVENT_TYPE.OUT_OF_RANGE;
                        toState = EVENT_STATE.HIGH_LIMIT;
                    }

                    // Validate 
                    if (testObject.isBinary)
                    {
                        // The binary check passes the helper's alarm value as the expected present
                        // value and no analog limits; the cast requires the helper to be an
                        // AlarmTestHelperBin.
                        if (!CheckEvent(resp0, testObject, ath.nc, secondNotificationTime, confirmed,
                            eventType, NOTIFY_TYPE.NOTIFY_ALARM, NOTIFY_TYPE.NOTIFY_EVENT,
                            EVENT_STATE.NORMAL, toState, true,
                            null, null, null,
                            new BACnetDatatypeBinaryPV((ath as AlarmTestHelperBin).alarmValue.ToBool()),
                            true, 5))
                        {
                            MarkDiagnosticFailed($"tpde01462 - Test failed due to incorrect event parameter(s).");
                            return;
                        }
                    }
                    else
                    {
                        // The analog check supplies the value, deadband and high limit the helper
                        // used, so CheckEvent can compare them with the notification.
                        if (!CheckEvent(resp0, testObject, ath.nc, secondNotificationTime, confirmed,
                            eventType, NOTIFY_TYPE.NOTIFY_ALARM, NOTIFY_TYPE.NOTIFY_EVENT,
                            EVENT_STATE.NORMAL, toState, true,
                            (ath as AlarmTestHelperAna).valueUsedForTest,
                            (ath as AlarmTestHelperAna).deadband,
                            (ath as AlarmTestHelperAna).hiLimit,
                            null,
                            true, 5))
                        {
                            MarkDiagnosticFailed($"tpde01463 - Test failed due to incorrect event parameter(s).");
                            return;
                        }
                    }

                    // Proving that EVENT_ENROLLMENT_MESSAGE_TYPE is valid
                    // And for getting the eParams/timestamp
                    APDUconfirmedServiceEventNotification evNot = ((resp0 as ReqTypeConfirmedRequest).bacnetInPacket.messageAPDU as APDUconfirmedServiceEventNotification);
                    // Guards against resp0 carrying an APDU that is not an event notification
                    // before eParams is read from it.
                    if (evNot == null)
                    {
                        MarkDiagnosticFailed("tpde01420 - Did not receive expected Event Notification. Received : " + (resp0 as ReqTypeConfirmedRequest).bacnetInPacket.messageAPDU);
                        return;
                    }
                    // eParams keeps the notification's time stamp, and every AcknowledgeAlarm pass
                    // sends it back.
                    EventParameters eParams = evNot.eParams;

                    // Check for NOTIFY_TYPE incorrect
                    if (eParams.notifyType != notifyType)
                    {
                        // The notification must carry the notify type the test was set up with,
                        // NOTIFY_ALARM for every caller shown.
                        MarkDiagnosticFailed($"Notification Type incorrect. {eParams.notifyType} but expecting {notifyType}");
                        return;
                    }

                    // Verify internal state has the stuff that was told in the Notification
                    Diagnostic.Log("7. VERIFY (the 'Event Object Identifier' from the event notification), Acked_Transitions = (FALSE, TRUE, TRUE) ", true);
                    BACnetProperty resp = testObject.ReadProperty(PROPERTY_ID.PROP_ACKED_TRANSITIONS, -1, false, 3, "tpde00227");
                    if (doublePass)
                    {
                        // doublePass is still true here, so toOffNormal must be FALSE and the
                        // other two TRUE. The same expectation is checked once through the typed
                        // property and once through the ToBool indices.
                        if (!((resp as BACnetPropertyAckedTransitions).toOffNormal == false && (resp as BACnetPropertyAckedTransitions).toFault == true && (resp as BACnetPropertyAckedTransitions).toNormal == true))
                        {
                            MarkDiagnosticFailed($"tpde01542 - 'Acked_Transitions' incorrect. [{resp}] but expecting [-,T,T]");
                            return;
                        }
                        if (!(resp.ToBool(0) == false && resp.ToBool(1) == true && resp.ToBool(2) == true))
                        {
                            MarkDiagnosticFailed($"tpde01543 - 'Acked_Transitions' incorrect. [{resp}] but expecting [-,T,T]");
                            return;
                        }
                    }
                    else
                    {
                        if (!(resp.ToBool(0) == true && resp.ToBool(1) == true && resp.ToBool(2) == true))
                        {
                            MarkDiagnosticFailed($"'Acked_Transitions' incorrect. [{resp}] but expecting [T,T,T]");
                            return;
                        }
                    }

                    // When this returns false, the cross-check is left out and the test goes
                    // straight on to acknowledge.
                    if (ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_GET_EVENT_INFORMATION, true))
                    {
                        Diagnostic.Log("Since GET_EVENT_INFORMATION is supported, validate GetEventParamters and related properties", true);

                        APDUComplexAckGetEventInformation evInforResp = ReadEvents(device) as APDUComplexAckGetEventInformation;
                        if (evInforResp == null)
                        {
                            MarkDiagnosticFailed("tpde01589 - Failed to read Event Information");
                            return;
                        }

                        Diagnostic.Log($"Confirm that the Acked_Transitions in the Event Summary message matches the Acked_Transitions in the associated object.", true);
                        // Every returned summary is compared, not only the test object's. Each
                        // listed object is read afresh, and its encoded Acked_Transitions must
                        // equal the summary's.
                        foreach (BACnetPDUEventSummary es in evInforResp.eventSummaries)
                        {
                            BACnetObject checkingObject = device.EstablishObject(es.objectId);
                            BACnetPropertyAckedTransitions ackedTrans = checkingObject.ReadProperty(PROPERTY_ID.PROP_ACKED_TRANSITIONS, -1, true, 3, "tpde00227") as BACnetPropertyAckedTransitions;
                            if (!es.ackedTransitions.Equals(ackedTrans.GetBACnetApplicationData()))
                            {
                                MarkDiagnosticFailed($"tpde01590 - Acked_Transitions in response {es.objectId}=[{es.ackedTransitions}] do not match the Acked_Transitions shown in the Object itself {Diagnostic.cm_ObjectPropertyValue(checkingObject, PROPERTY_ID.PROP_ACKED_TRANSITIONS, ackedTrans)}. Test fails.");
                                return;
                            }
                            Diagnostic.LogStepInOnce($"{Diagnostic.cm_ObjectPropertyValue(checkingObject, PROPERTY_ID.PROP_ACKED_TRANSITIONS, ackedTrans)} matches.");
                        }

                    }

                    // Main route: Acknowledge
                    ClearIncomingPacketQueue();

                    Diagnostic.Log("8. TRANSMIT AcknowledgeAlarm-Request for: " + resp0, true);
                    int acks = 1;
                    // With doubleAck, acks is 2, and the same eParams and toState are acknowledged
                    // again, so the second AcknowledgeAlarm repeats the first.
                    if (doubleAck) acks = 2;
                    for(int i=0; i < acks; i++)
                    {
                        if (i > 0) Diagnostic.LogStepInOnce($"This is a multipass ACK test. Second ACK about to be sent");
                        // A failed pass ends the test with the diagnostic already marked failed
                        // inside AckAndCheckAlarm, and no later pass is sent.
                        if (!AckAndCheckAlarm(testObject, doublePass, toState, eParams, requiredCount, confirmed, eventType, ath))
                        {
                            return; // Event is unacknowledged, burn it
                        }
                        doublePass = false;
                    }

                    // Cannot suppress notifications: ON PURPOSE (because we are testing notifications)
                    testObject.WriteProperty(PROPERTY_ID.PROP_EVENT_DETECTION_ENABLE, false, false, true);
                    // Limit_Enable is written only when the object may have it at the device's
                    // protocol revision.
                    if (testObject.isPropertyPossible(PROPERTY_ID.PROP_LIMIT_ENABLE, device.protocolRevisionUInt))
                        testObject.WriteProperty(new BACnetPropertyLimitEnable(false, true), true);
                    testObject.WriteProperty(new BACnetPropertyEventEnable(true, true, true), false);
                    // Success is marked only after all acknowledgment passes and the
                    // event-property writes have run.
                    MarkDiagnosticSuccess();
                    // Done

                }
                else
                {
                    // Reached only when the Event_Enable read returned an error; the object is
                    // treated as not supporting intrinsic alarming.
                    MarkDiagnosticIgnore("tpde01587 - Cannot read Event_Enable, assuming object does not support Intrinsic Alarming. Ignoring test.");
                }

            } finally
            {
                // Runs on every exit from the try, including the early failure returns, so
                // RestoreProperties is called whether or not the test passed.
                testObject.RestoreProperties();
            }
        }
    }
}
