/*
 * Runs the BACnet intrinsic-alarm change-of-state test on a Binary Input object, with confirmed
 * event notifications sent to this tool. Execute builds the recipient and hands off to
 * ExecuteHelper, which picks a test object and a Notification Class, forces Out_Of_Service, and
 * drives Present_Value from normal to the alarm value and back. WaitEvent collects each
 * notification that follows a write, and CheckEvent checks its fields against the expected
 * transition. The shared list holds the original Present_Value and Event_Enable so they can be
 * written back once the checks pass. The real-time clock must be established before timestamps are
 * computed from it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BaseLibrary;
using BACnetLibrary;
using BACnet_GUILibrary;
using Reporters;
using Constants = DiagnosticSupport.Constants;
using static BACnetLibrary.BACnetEnums;
using GUILibrary;
using DiagnosticSupport;
using static DiagnosticSupport.Globals;
using DiagnosticActive;

namespace Diagnostics
{
    /// <summary>
    /// Diagnostic BC.8.4.1,2,3,4,5
    /// 
    /// Execute() controls the execution of the test.  Multiple objectType(s) of can be tested this
    /// way using the ExecuteHelper() subprocess.
    /// </summary>
    public class BC_8_4_2_A_Intrinsic_Alarm_ǂ_Change_of_State_ǂ_BI_ǂ_Confirmed : DiagnosticSupport.DiagnosticNew
    {
        public BC_8_4_2_A_Intrinsic_Alarm_ǂ_Change_of_State_ǂ_BI_ǂ_Confirmed(myTreeNode deviceTreeNode)
              : base(deviceTreeNode)
        {
            // The base class reads these settings: a rough run length for scheduling, and a flag
            // showing that the diagnostic writes to the device under test.
            approximateDurationSeconds = 30;
            isWriteDiagnostic = true;
        }

        // test Binary Input objects with confirmed notifications
        protected override void Execute()
        {
            // Builds the notification recipient from the node returned by the manager's
            // EstablishFirstUniqueTestNode, then runs the shared sequence for Binary Input with
            // confirmed set to true.
            BACnetRecipient recipient = new BACnetRecipient(device.bacnetManager.EstablishFirstUniqueTestNode());
            ExecuteHelper(OBJECT_TYPE.OT_BINARY_INPUT, recipient, true);
        }

        // Wait for an event - there may be another, and we will loop.
        // Returns the timeout request if we time out, otherwise the event notification request received
        protected ReqType WaitEvent(uint timeout, bool confirmed)
        {
            // The linger timer sets the total wait, in milliseconds. Each WaitForRequest(10) poll
            // that times out only ends the loop once this timer has run out.
            DiagnosticSupport.LingerTimer lingerTimer = new DiagnosticSupport.LingerTimer((int)timeout);
            ReqType request;
            while (true)
            {
                // Non-matching requests are logged and the loop polls again, so unrelated traffic
                // such as a Who-Is does not end the wait early.
                request = WaitForRequest(10);

                if (request is ReqTypeTimeout)
                {
                    // Timeouts inside the linger window are swallowed. The returned timeout
                    // request tells the caller that no notification arrived at all.
                    if (!lingerTimer.stillLingering)
                    {
                        break; // Found the good match
                    }
                }
                else if (confirmed && request is ReqTypeConfirmedRequest && (request.bacnetInPacket as BACnetPacket).bacnetMessage is APDUconfirmedServiceEventNotification)
                {
                    // A confirmed notification is only taken when confirmed is true. It is
                    // answered with a SimpleACK before returning so the device does not retry.
                    // When confirmed is false, a confirmed notification falls through to the FYI
                    // log.
                    Diagnostic.Log("TRANSMIT BACnet-SimpleACK-PDU", true );
                    ((ReqTypeConfirmedRequest)request).RespondSimpleAck();
                    break; // Found the good match
                }
                else if (request is ReqTypeUnconfirmedRequest && (request.bacnetInPacket as BACnetPacket).bacnetMessage is APDUunconfirmedServiceRequestEventNotification)
                {
                    // Unconfirmed notifications are accepted whatever the confirmed flag is, and
                    // no reply is sent.
                    break;  // Found the good match
                }
                else
                {
                    Diagnostic.Log("    FYI - received a " + request, true );
                }
            }
            // The result is either a ReqTypeTimeout or the matching notification request. Callers
            // test for the timeout type before handing it to CheckEvent.
            return request;
        }

        internal bool CheckEventAth(ReqType request, BACnetObject testObject, AlarmTestHelper ath, BACnetDateTime tEvent, bool confirmed, EVENT_TYPE eventType, NOTIFY_TYPE notifyType1, NOTIFY_TYPE notifyType2, EVENT_STATE fromState, EVENT_STATE toState, bool expectedAlarmState = false)
        {
            // For an analog helper, the Notification Class, the value used for the test, the
            // deadband and the high limit are taken from the helper and passed to the numeric
            // CheckEvent overload.
            if (ath is AlarmTestHelperAna)
            {
                return CheckEvent(request, testObject, ath.nc, tEvent, confirmed, eventType, notifyType1, notifyType2, fromState, toState, expectedAlarmState, (ath as AlarmTestHelperAna).valueUsedForTest, (ath as AlarmTestHelperAna).deadband, (ath as AlarmTestHelperAna).hiLimit);
            }
            else
            {
                throw new ProgrammingException("m2747 - Implement binary calls");
            }
        }

        /// <summary>
        /// CheckEvent for the out-of-range diagnostics (8.4.6, 8.5.6) that give the limits as numbers; 'Ack Required' is the notification
        /// class's Ack_Required for the transition, and fromFault, when given, says whether the notification's 'From State' must be FAULT
        /// </summary>
        internal bool CheckEvent(ReqType request, BACnetObject testObject, BO_NotificationClass notificationObject, BACnetDateTime tEvent, bool confirmed, EVENT_TYPE eventType, NOTIFY_TYPE notifyType1, NOTIFY_TYPE notifyType2, EVENT_STATE fromState, EVENT_STATE toState, bool expectedAlarmState,
            double exceedingValue, double deadband, double exceededLimit, BACnetDatatypeBinaryPV expectedBinaryPV = null, bool? fromFault = null)
        {
            // The event parameters come from whichever notification APDU the packet holds. If the
            // packet holds neither kind, eParams is null and the From State check below is
            // skipped.
            BACnetPacket pkt = request.bacnetInPacket as BACnetPacket;
            EventParameters eParams = (pkt.messageAPDU as APDUconfirmedServiceEventNotification)?.eParams ?? (pkt.messageAPDU as APDUunconfirmedServiceRequestEventNotification)?.eParams;
            // When fromFault is true, the received From State must be FAULT. When it is false, the
            // From State must be anything else. The check is skipped if fromFault is null or the
            // notification carries no From State.
            if (fromFault != null && eParams?.fromState != null && (eParams.fromState.enumeratedValue == EVENT_STATE.FAULT) != fromFault.Value)
            {
                MarkDiagnosticFailed(string.Format("tpde01137 - Notification Event 'From State' incorrect, received [{0}] but expected {1}FAULT", eParams.fromState, fromFault.Value ? "" : "not "));
                return false;
            }
            // Maps the expected To State to a bit of the Ack_Required bit string: to-offnormal 0,
            // to-fault 1, to-normal 2. For example, an OFFNORMAL toState uses bit 0, so the
            // expected Ack Required is the Notification Class's to-offnormal bit.
            int transition = toState == EVENT_STATE.NORMAL ? 2 : toState == EVENT_STATE.FAULT ? 1 : 0;
            bool ackRequired = notificationObject.ReadProperty(PROPERTY_ID.PROP_ACK_REQUIRED, -1, false, 3, "tpde00227").ToBool(transition);
            // The numbers are wrapped as BACnetDatatypeReal, so this resolves to the general
            // overload with the out-of-range parameters filled in and ackRequired read from the
            // device.
            return CheckEvent(request, testObject, notificationObject, tEvent, confirmed, eventType, notifyType1, notifyType2, fromState, toState, expectedAlarmState,
                new BACnetDatatypeReal(exceedingValue), new BACnetDatatypeReal(deadband), new BACnetDatatypeReal(exceededLimit), expectedBinaryPV, ackRequired);
        }

        // This may be used by other diagnostics, so being public helps
        // When and if it is public, it resides in a later diagnostic
        [Obsolete("Use CheckEvent that takes AlarmTestHelper ath as a parameter")]
        internal bool CheckEvent(ReqType request, BACnetObject testObject, BO_NotificationClass notificationObject, BACnetDateTime tEvent, bool confirmed, EVENT_TYPE eventType, NOTIFY_TYPE notifyType1, NOTIFY_TYPE notifyType2, EVENT_STATE fromState, EVENT_STATE toState, bool expectedAlarmState,
            /* Outofrange Parameters */ 
            BACnetDatatype exceedingValue = null, BACnetDatatype deadband = null, BACnetDatatype exceededLimit= null,
            /* Changeofstate Parameters */ 
            BACnetDatatypeBinaryPV expectedBinaryPV = null, bool? ackRequired = null,
            /* generally applicable */ 
            int toleranceSeconds = 5)
        {
            // Checks are ordered and stop at the first mismatch. Each one records its own failure
            // text through MarkDiagnosticFailed before returning false.
            EventParameters eParams;
            if ((request.bacnetInPacket as BACnetPacket).messageAPDU is APDUconfirmedServiceEventNotification)
            {
                eParams = ((request.bacnetInPacket as BACnetPacket).messageAPDU as APDUconfirmedServiceEventNotification).eParams;
            }
            else if ((request.bacnetInPacket as BACnetPacket).messageAPDU is APDUunconfirmedServiceRequestEventNotification)
            {
                eParams = ((request.bacnetInPacket as BACnetPacket).messageAPDU as APDUunconfirmedServiceRequestEventNotification).eParams;
            }
            else
            {
                // Callers must pass a request whose APDU is an event notification, as WaitEvent
                // returns. Anything else, including a timeout request, throws here.
                throw new ProgrammingException("m1337");
            }

            // Process identifiers 88, 89 and 90 are all accepted. The failure message reports 88
            // as the expected value.
            if (eParams.parentMessage.processID != 88 && eParams.parentMessage.processID != 89 && eParams.parentMessage.processID != 90)
            {
                MarkDiagnosticFailed(string.Format("tpde01122 - Notification Event Process Identifier incorrect, received [{0}] but expected [{1}]",
                    eParams.parentMessage.processID, 88));
                return false;
            }
            else if (!eParams.deviceID.Equals(device.bacnetDeviceObject.propObjectID))
            {
                MarkDiagnosticFailed(string.Format("tpde01123 - Notification Event Device Instance incorrect, received [{0}] but expected [{1}]",
                    eParams.deviceID, device.bacnetDeviceObject.propObjectID));
                return false;
            }
            else if (!eParams.parentMessage.objectID.Equals(testObject.propObjectID))
            {
                MarkDiagnosticFailed(string.Format("tpde01124 - Notification Event Object Identifier incorrect, received [{0}] but expected [{1}]",
                    eParams.parentMessage.objectID, testObject.propObjectID));
                return false;
            }
            else
            {
                // The timestamp is only checked when an expected time is given and the
                // notification uses the date-time timestamp form. Other timestamp forms pass
                // without a check. The allowed difference is toleranceSeconds, 5 by default.
                if (tEvent != null) {
                    if (eParams.timestamp is BACnetTimeStampDateTime)
                    {
                        if (!eParams.timestamp.WithinRange(tEvent, toleranceSeconds, true))
                        {
                            MarkDiagnosticFailed(string.Format("tpde01278 - Notification Timestamp incorrect, received [{0}] but expected [{1}]",
                                eParams.timestamp, tEvent));
                            return false;
                        }
                    }
                }

                // The notification must name the instance number of the Notification Class object
                // this test configured.
                if (!(eParams.notificationClass == notificationObject.propObjectID.objectInstance))
                {
                    MarkDiagnosticFailed(string.Format("tpde01126 - Notification Event 'Notification Class' incorrect, received [{0}] but expected [{1}]",
                        eParams.notificationClass, notificationObject.propObjectID.objectInstance));
                    return false;
                }
                else if (eParams.priority > 255)
                {
                    MarkDiagnosticFailed(string.Format("tpde01127 - Notification Event 'Event Type' incorrect, received [{0}] but expected [{1}]",
                        eParams.priority, 255));
                    return false;
                }
                else if (!(eParams.eventType.value == eventType))
                {
                    MarkDiagnosticFailed(string.Format("tpde01128 - Notification Event 'Event Type' incorrect, received [{0}] but expected [{1}]",
                        eParams.eventType, eventType));
                    return false;
                }
                else if (eParams.notifyType != notifyType1 && eParams.notifyType != notifyType2)
                {
                    MarkDiagnosticFailed(string.Format("tpde01129 - Notification Event 'Event Type' incorrect, received [{0}] but expected [{1}] or [{2}]",
                        eParams.notifyType, notifyType1, notifyType2));
                    return false;
                }

                // For alarm and event notifications, Ack Required must be present and match the
                // expected value. For an ack notification it must be absent.
                if (eParams.notifyType == NOTIFY_TYPE.NOTIFY_ALARM || eParams.notifyType == NOTIFY_TYPE.NOTIFY_EVENT)
                {
                    if (eParams.ackRequired == null)
                    {
                        MarkDiagnosticFailed(string.Format("tpde01130 - Notification Event 'Ack Required' is missing. It should be present, and set to true of false"));
                        return false;
                    }
                    else
                    {
                        if (ackRequired == null)
                        {
                            // Alarm and event notifications need an expected Ack Required. A
                            // caller that leaves ackRequired null hits this exception rather than
                            // a diagnostic failure.
                            throw new ProgrammingException("m1664 - Diagnostic needs to specify the required ack 'true' or 'false' state ");
                        }
                        if (ackRequired.Value != eParams.ackRequired.Value)
                        {
                            MarkDiagnosticFailed(string.Format("tpde01125 - Notification AckRequired incorrect, received [{0}] but expected [{1}]",
                                eParams.ackRequired.Value, ackRequired.Value));
                            return false;
                        }
                    }
                }
                else
                {
                    if (eParams.ackRequired != null)
                    {
                        MarkDiagnosticFailed(string.Format("Ack Required must not be present for ACK_NOTIFICATION event. Shows " +  eParams.ackRequired));
                        return false;
                    }
                }

                // From State is optional in the received parameters. It is compared only when
                // present.
                if (eParams.fromState != null)
                {
                    if (!(eParams.fromState.enumeratedValue == fromState))
                    {
                        MarkDiagnosticFailed(string.Format("tpde01131 - Notification Event 'From State' incorrect, received [{0}] but expected [{1}]",
                            eParams.fromState, fromState));
                        return false;
                    }
                }

                if (!(eParams.toState.enumeratedValue == toState))
                {
                    MarkDiagnosticFailed(string.Format("tpde01132 - Notification Event 'To State' incorrect, received [{0}] but expected [{1}]",
                        eParams.toState, toState));
                    return false;
                }
                else
                {
                    // The event-values check depends on the parameter type. Change-of-state checks
                    // the alarm and fault flags and the new state. Out-of-range checks the flags,
                    // the deadband, the limit, and an approximate exceeding value.
                    if (eParams.eventValues is BACnetNotificationParametersChangeOfState)
                    {
                        var cosNP = eParams.eventValues as BACnetNotificationParametersChangeOfState;
                        if (cosNP.statusFlags.inAlarm != expectedAlarmState)
                        {
                            MarkDiagnosticFailed(string.Format("tpde01134 - Notification Event 'statusFlags.inAlarm' incorrect, received [{0}] but expected [{1}]",
                                cosNP.statusFlags.inAlarm, expectedAlarmState));
                            return false;
                        }
                        else if (cosNP.statusFlags.fault)
                        {
                            MarkDiagnosticFailed("tpde01135 Fault flag is set");
                            return false;
                        }
                        else if (cosNP.newState.value != (long)expectedBinaryPV.value)
                        {
                            MarkDiagnosticFailed(string.Format("tpde01136 - Notification Event 'Event State' incorrect, received [{0}] but expected [{1}]",
                                cosNP.newState, expectedBinaryPV));
                            return false;
                        }
                    }
                    else if (eParams.eventValues is BACnetNotificationParametersOutOfRange)
                    {
                        var oorNP = eParams.eventValues as BACnetNotificationParametersOutOfRange;
                        if (oorNP.statusFlags.inAlarm != expectedAlarmState)
                        {
                            MarkDiagnosticFailed(string.Format("tpde01137 - Notification Event 'statusFlags.inAlarm' incorrect, received [{0}] but expected [{1}]",
                                oorNP.statusFlags.inAlarm, expectedAlarmState));
                            return false;
                        }
                        else if (oorNP.statusFlags.fault)
                        {
                            MarkDiagnosticFailed("tpde01138 Fault flag is set");
                            return false;
                        }
                        else if (oorNP.deadband != deadband.ToReal())
                        {
                            MarkDiagnosticFailed(string.Format("tpde01139 - Notification Event parameter 'deadband' incorrect, received [{0}] but expected [{1}]",
                                oorNP.deadband, deadband));
                            return false;
                        }
                        else if (oorNP.exceededLimit != exceededLimit.ToReal())
        {
                            MarkDiagnosticFailed(string.Format("tpde01140 - Notification Event parameter 'exceededLimit' incorrect, received [{0}] but expected [{1}]",
                                oorNP.exceededLimit, exceededLimit));
                            return false;
                        }
                        else if (exceedingValue != null) {
                            if (!CloseEnough((double)oorNP.exceedingValue, exceedingValue.ToReal()))
                            {
                                MarkDiagnosticFailed(string.Format("tpde01141 - Notification Event parameter 'exceedingValue' incorrect, received [{0}] but expected [{1}]",
                                    oorNP.exceedingValue, exceedingValue));
                                return false;
                            }
                        }
                    }
                    else if (eParams.eventValues == null)
                    {

                        // Missing event values are expected only for ack notifications. For any
                        // other notify type, the failure is recorded and a panic report is raised.
                        if (eParams.notifyType != NOTIFY_TYPE.NOTIFY_ACK_NOTIFICATION)
                        {
                            MarkDiagnosticFailed("tpde01248 - Could not decode this message: " + eParams);
                            // This is 'bad' - the message apparently is malformed?
                            Reports.MessagePanic("m1665 - " + eParams);
                        }

                    }
                    else
                    {
                        // An event-value type not handled above is a programming error, not a
                        // device failure.
                        throw new ProgrammingException("m1339 - Unknown Notification Event Parameters : " + eParams.eventValues);
                    }

                    // Reached when none of the checks above has returned false.
                    return true;
                }
            }
        }

        protected void ExecuteHelper(OBJECT_TYPE objectType, BACnetRecipient recipient, bool confirmed)
        {
            // Stops quietly when the device does not support the object type. The boolean argument
            // is passed through unchanged.
            if (!ConfirmObjectTypesSupported(objectType, true)) return;

            // The expected notification times below come from device.realTimeClockTime, so the
            // clock time is established before any of them are computed.
            device.ConfirmRealTimeClockTimeEstablished();

            // Collects the original property values. Later SaveOriginal calls add to it, and
            // RestoreOriginalValues writes them back during cleanup.
            List<BACnetProperty> list = new List<BACnetProperty>();


            string n = confirmed ? "Confirmed" : "Unconfirmed";
            Diagnostic.Log(String.Format("Executing Intrinsic Alarm test with {0} event notifications", n));
            Diagnostic.LogStepIn();

            CandidateBuilder candidateBuilder = new CandidateBuilder(device);
            // If no object of the type qualifies, the test is marked skipped rather than failed.
            BACnetDatatypeObjectIdentifier objectID = candidateBuilder.FindFirstSuitableObjectID(objectType, true, false, false);
            if (objectID == null)
            {
                MarkDiagnosticSkippingTest(string.Format(
                    "tpde01142 - Could not find suitable {0} for test. Skipping test.",
                    EnumToDescription(objectType)
                ));
                return;
            }
            BACnetObject testObject = BACnetObject.Factory(device, objectID);

            Diagnostic.Log(String.Format("Using {0} to test.", testObject));

            Diagnostic.Log("Reading Event_Time_Stamps property to confirm that the object does support Intrinsic Alarming");
            // A failed read of Event_Time_Stamps is taken to mean the object has no intrinsic
            // alarming, and the test is marked ignored.
            BACnetProperty bp1 = testObject.ReadProperty(PROPERTY_ID.PROP_EVENT_TIME_STAMPS, -1, true, 3);
            if (bp1 == null) {
                MarkDiagnosticIgnore(string.Format("Could not read EVENT_TIME_STAMPS from [{0}], assuming that this object does not support Intrinsic Alarming. Ignoring test.", testObject));
                return;
            }

            Diagnostic.Log("Finding a Notification Class to use");
            // The same candidate builder picks the Notification Class whose recipient list is
            // later pointed at this tool.
            BACnetDatatypeObjectIdentifier nc_objectID = candidateBuilder.FindFirstSuitableObjectID(OBJECT_TYPE.OT_NOTIFICATION_CLASS, true, false, false);
            if (nc_objectID == null)
            {
                MarkDiagnosticIgnore("tpde01192 - Could not find suitable NC for test. Ignoring.");
                return;
            }
            BO_NotificationClass notificationObject = BACnetObject.Factory(device, nc_objectID) as BO_NotificationClass;


            Diagnostic.Log("Making sure object is not Overridden");
            // An overridden object is skipped because its value cannot be driven by the writes
            // below.
            BACnetPropertyStatusFlags b = testObject.ReadProperty(PROPERTY_ID.PROP_STATUS_FLAGS, -1) as BACnetPropertyStatusFlags;
            if (b.Value.overridden)
            {
                MarkDiagnosticSkippingTest(string.Format("tpde01143 - {0} is Overridden, skipping test.", testObject));
                return;
            }

            Diagnostic.Log("Setting Out-of-Service to true");
            // With Out_Of_Service true, a Binary Input's Present_Value is detached from the
            // physical input and can be written. If that write fails, the rest of the sequence is
            // skipped and the test is marked ignored.
            if (!testObject.PushProperty(PROPERTY_ID.PROP_OUT_OF_SERVICE, true))
            {
                MarkDiagnosticIgnore("tpde01144 - Could not set Out_Of_Service, cannot complete this test. Ignoring.");
            }
            else
            {
                //
                /// Grab Present_Value and Alarm_Value (both properties are required)
                BACnetPropertyPresentValue bpv = testObject.ReadProperty(PROPERTY_ID.PROP_PRESENT_VALUE) as BACnetPropertyPresentValue;
                // Alarm_Value is the binary state that counts as off-normal. It supplies both the
                // write that triggers the alarm and, inverted, the normal value.
                BACnetProperty alarmValue = testObject.ReadProperty(PROPERTY_ID.PROP_ALARM_VALUE, -1, true, 3);
                if (alarmValue == null)
                {
                    MarkDiagnosticFailed("tpde01390 - Could not read Alarm_Value of the test object. Test fails.");
                    return;
                }

                //
                /// Establish initial state
                uint? time_delay;
                uint? time_delay_normal;
                // Reads Time_Delay and Time_Delay_Normal into these two values. Time_Delay is
                // later added to the expected to-offnormal time.
                testObject.MacroEstablishTimeDelays(out time_delay, out time_delay_normal);
                Diagnostic.Log(String.Format("Established Time_Delay(={0}) and Time_Delay_Normal(={1})", time_delay, time_delay_normal));

                BACnetProperty originalPresentValue = testObject.ReadProperty(PROPERTY_ID.PROP_PRESENT_VALUE, -1, true, 3);
                // Keeps the starting Present_Value so cleanup can write it back.
                SaveOriginalValue(list, originalPresentValue);

                Diagnostic.Log(String.Format("1. Ensuring Event State of {0} is Normal", testObject));
                // Here min is the alarm value. Inverting a copy gives the normal value: for
                // example, Alarm_Value ACTIVE gives INACTIVE as the normal value.
                BACnetDatatypeBinaryPV min = (BACnetDatatypeBinaryPV)alarmValue.GetBACnetApplicationData();
                // hi or low limit doesn't matter - we create a normal condition state by inverting the alarm
                BACnetDatatypeBinaryPV normal = new BACnetDatatypeBinaryPV(min);
                normal.Invert();

                BACnetPropertyEventState presentState;
                RespType t0;
                ReqType request;
                BACnetDateTime tOffNormal;
                BACnetProperty b2, b3;
                int eventStateValue;
                BACnetPropertyEventTimeStamps b4;


                // The device is only rewritten when it starts in the alarm value. The wait then
                // drains any notification caused by that change. The wait's result is not checked,
                // because the Event_State read below decides whether the test can go on.
                if (bpv.GetBACnetApplicationData().Equals(min))
                {
                    Diagnostic.Log(String.Format("Ensuring that the Object is in a Normal state by writing {0} to Present_Value", normal));
                    testObject.WritePresentValue(normal);
                    StartWait("Waiting Notification Fail Time = {0} seconds to ensure clear any notifications due to this change", notificationFailTime);
                    WaitEvent(notificationFailTime * 1000, confirmed);
                }

                // Every later expectation assumes a NORMAL starting state, so any other state
                // skips the test.
                presentState = testObject.ReadProperty(PROPERTY_ID.PROP_EVENT_STATE, -1, false, 3) as BACnetPropertyEventState;
                if (presentState.enumeratedValue != EVENT_STATE.EV_STATE_NORMAL)
                {
                    MarkDiagnosticSkippingTest(string.Format("tpde01193 - Event state of [{1}] is [{0}] (not NORMAL), cannot continue", presentState.value, testObject));
                    return;
                }

                // Clears old packets before the Notification Class is pointed here, so an earlier
                // notification cannot be taken for the ones this test triggers.
                ClearIncomingPacketQueue();

                Diagnostic.Log(String.Format("Setting Notification Class Object {0} to point to us", notificationObject));
                // Adds the recipient to the Notification Class with the chosen confirmed setting.
                // Without it no notifications would arrive, so failure fails the test.
                if (!NotifyUs(notificationObject, recipient, confirmed, false))
                {
                    MarkDiagnosticFailed("tpde01146 - Could not establish NC to send to us. Test fails");
                    return;
                }


                //
                /// Establish Event_Enable ToOffNormal = true, ToFault = true, ToNormal = true
                Diagnostic.Log("Writing Event_Enable: true false true");
                // The current Event_Enable is saved before it is overwritten so cleanup can put it
                // back.
                SaveOriginalPropertyValue(list, testObject, PROPERTY_ID.PROP_EVENT_ENABLE);
                // Enables all three transitions so both the to-offnormal and the to-normal
                // notifications are reported.
                t0 = testObject.WriteProperty(PROPERTY_ID.PROP_EVENT_ENABLE, new BACnetPropertyEventEnable(true, true, true));
                if (t0 is RespTypeError)
                {
                    MarkDiagnosticFailed(Diagnostic.cm_WriteErrorResponse("tpde01577", "Failed to write", testObject, PROPERTY_ID.PROP_EVENT_ENABLE, new BACnetPropertyEventEnable(true, true, true), t0));
                    return;
                }

                ///
                /// assign the NC to the user specifified
                Diagnostic.Log("Setting Notification Class to " + nc_objectID);
                // Links the test object to the chosen Notification Class, whose instance number
                // CheckEvent later expects in each notification.
                testObject.PushProperty(PROPERTY_ID.PROP_NOTIFICATION_CLASS, nc_objectID.objectInstance);

                //
                /// Send in Abnormal value (result: After Time Delay, OffNormal event will be sent), emitting a Change of State Notification
                Diagnostic.Log("Writing " + Diagnostic.cm_ObjectPropertyValueWrite(testObject, PROPERTY_ID.PROP_PRESENT_VALUE, alarmValue));
                // Drives Present_Value to the alarm state as a boolean. After Time_Delay this
                // should produce an OFFNORMAL transition and one notification.
                testObject.WritePresentValue(alarmValue.ToBool(), 1);

                ///
                /// Wait for Time_Delay
                Diagnostic.Log(String.Format("4. WAIT(Time_Delay) - Waiting for possible Who-is in order to validate recipient, or {0} Notification Request", confirmed ? "Confirmed" : "Unconfirmed"));
                StartWait("Waiting Notification Fail Time = {0} seconds for a Notification", notificationFailTime);

                // A timeout here fails the test. EndWait is only reached when a notification was
                // received.
                request = WaitEvent(notificationFailTime * 1000, confirmed);
                if (request is ReqTypeTimeout)
                {
                    MarkDiagnosticFailed("tpde01691 - Timeout waiting for a notification from " + testObject);
                    return;
                }
                EndWait();

                ///
                /// Calculate time in which the Notification is required to be sent
                tOffNormal = new BACnetDateTime(device.realTimeClockTime);
                // The expected transition time is the device clock value plus Time_Delay. For
                // example, a clock of 10:00:00 with Time_Delay 3 expects 10:00:03, and CheckEvent
                // accepts a timestamp within its 5-second default tolerance.
                tOffNormal.AddSeconds((uint)time_delay);

                ///
                /// VERIFY A Notification was received  Event_State is OffNormal, Notification Class is correct, To_State = OFFNormal, Notification_Type = Alarm, Ack_Required = False
                if (!CheckEvent(request, testObject, notificationObject, tOffNormal, confirmed, EVENT_TYPE.CHANGE_OF_STATE, NOTIFY_TYPE.NOTIFY_ALARM, NOTIFY_TYPE.NOTIFY_EVENT, EVENT_STATE.EV_STATE_NORMAL, EVENT_STATE.EV_STATE_OFFNORMAL, true,
                    null, null, null, /* expectedBinaryPV */ min, /*ackRequired */ false))
                {
                    // CheckEvent has already recorded the specific mismatch. Here the expectations
                    // were NORMAL to OFFNORMAL, the in-alarm flag set, the new state equal to
                    // Alarm_Value, and Ack Required false.
                    MarkDiagnosticFailed("tpde01455 - Test failed due to incorrect event parameter(s).");
                    return;
                }


                //
                // Verify Status_Flags are 'T F   '
                Diagnostic.Log("7. Verifying status flags are TRUE, FALSE, ?, ?");
                // Status_Flags bit 0 is IN_ALARM and must be set. Bit 1 is FAULT and must be
                // clear. The other two bits are not checked.
                b2 = testObject.ReadProperty(PROPERTY_ID.PROP_STATUS_FLAGS, -1, true, 3);
                if (!b2.ToBool(0))
                {
                    MarkDiagnosticFailed(string.Format("tpde01147 - [{0}] property Status Flags[0], (In Alarm) is incorrect, received [{1}] but expected [{2}]", testObject, b2.ToBool(0), true));
                    return;
                }
                else if (b2.ToBool(1))
                {
                    MarkDiagnosticFailed(string.Format("tpde01148 - [{0}] property Status Flags[1], (Fault) is incorrect, received [{1}] but expected [{2}]", testObject, b2.ToBool(1), false));
                    return;
                }


                //
                /// Check Event_State is OFFNORMAL
                Diagnostic.Log("8. VERIFY Event_State = OFFNORMAL");
                // The object's own Event_State must agree with the notification just received.
                b3 = testObject.ReadProperty(PROPERTY_ID.PROP_EVENT_STATE, -1, true, 3);
                eventStateValue = b3.ToInt();
                if (b3.ToInt() != (int)EVENT_STATE.EV_STATE_OFFNORMAL)
                {
                    MarkDiagnosticFailed("tpde01149 - Event_State is not OffNormal");
                    return;
                }


                //
                /// Check Event Time Stamps (T1, *, *)
                Diagnostic.Log("9. IF(Protocol_Revision is present and Protocol_Revision>1) THEN VERIFY Event_Time_Stamps = (T1, *, *)");
                b4 = testObject.ReadProperty(PROPERTY_ID.PROP_EVENT_TIME_STAMPS, -1, true, 3) as BACnetPropertyEventTimeStamps;
                // The to-offnormal entry of Event_Time_Stamps must lie within 5 seconds of the
                // time computed above.
                if (!b4.toOffNormal.WithinRange(tOffNormal, 5, false))
                {
                    MarkDiagnosticFailed("tpde01150 - Event_Time_Stamp 'toOffNormal' not within acceptable range");
                    return;
                }


                ///
                /// Write Normal condition value, Change Of State to Normal
                Diagnostic.Log("10. IF(Present_Value is writable) THEN WRITE Present_Value = (a value x: x corresponds to a NORMAL state)");

                // The to-normal reference time is taken just before the write. Time_Delay_Normal
                // is not added to it.
                BACnetDateTime tNormal = new BACnetDateTime(device.realTimeClockTime);
                // Writes the inverse of Alarm_Value, which is the normal value, to trigger the
                // OFFNORMAL to NORMAL transition.
                testObject.WritePresentValue(!alarmValue.ToBool(), 1);


                ///
                /// Wait for Time_Delay_Normal
                Diagnostic.Log(String.Format("11, 12, 13. WAIT(Time_Delay) - Waiting for possible Who-is in order to validate recipient, or {0} Notification Request", confirmed ? "Confirmed" : "Unconfirmed"));
                StartWait("Waiting Notification Fail Time = {0} seconds for a Notification", notificationFailTime);
                // Uses the same fixed wait as the first transition. A timeout fails the test.
                request = WaitEvent(notificationFailTime * 1000, confirmed);
                if (request is ReqTypeTimeout)
                {
                    MarkDiagnosticFailed("Timeout waiting for a to-normal notification from " + testObject);
                    return;
                }
                EndWait();


                ///
                /// VERIFY A Notification was received with Event_Priorities, Notification Class is correct, To_State = Normal, Notification_Type = Alarm, Ack_Required = False
                if (!CheckEvent(request, testObject, notificationObject, tNormal, confirmed, EVENT_TYPE.CHANGE_OF_STATE, NOTIFY_TYPE.NOTIFY_ALARM, NOTIFY_TYPE.NOTIFY_EVENT, EVENT_STATE.EV_STATE_OFFNORMAL, EVENT_STATE.EV_STATE_NORMAL, false, null, null, null, normal, false))
                {
                    // CheckEvent expected OFFNORMAL to NORMAL with the in-alarm flag clear, the
                    // new state equal to the normal value, and Ack Required false.
                    MarkDiagnosticFailed("tpde01456 - Test failed due to incorrect event parameter(s).");
                    return;
                }


                //
                /// Check Event Time Stamps (T1, *, T2)
                Diagnostic.Log("16. IF(Protocol_Revision is present and Protocol_Revision > 1) THEN VERIFY Event_Time_Stamps = (T1, *, T2)");
                b4 = testObject.ReadProperty(PROPERTY_ID.PROP_EVENT_TIME_STAMPS, -1, true, 3) as BACnetPropertyEventTimeStamps;
                // The earlier to-offnormal timestamp must still hold, and the to-normal entry must
                // now lie within 5 seconds of tNormal.
                if (!b4.toOffNormal.WithinRange(tOffNormal, 5, false))
                {
                    MarkDiagnosticFailed("tpde01151 - Event_Time_Stamp 'toOffNormal' not within acceptable range after return to normal");
                    return;
                }
                else if (!b4.toNormal.WithinRange(tNormal, 5, false))
                {
                    MarkDiagnosticFailed("tpde01152 - Event_Time_Stamp 'toNormal' not within acceptable range");
                    return;
                }


                // Cleanup - restore original values, get rid of Event_Enable
                Diagnostic.Log("Test successful, restoring original values");
                // Turns off every transition before the saved values are restored. The extra
                // arguments after the value are passed as given.
                testObject.WriteProperty(PROPERTY_ID.PROP_EVENT_ENABLE, new BACnetPropertyEventEnable(false, false, false), null, -1, false);

                // Writes back each saved value, including the original Present_Value and
                // Event_Enable.
                RestoreOriginalValues(list);
                testObject.RestoreProperties();

                // Success is only recorded after every notification, flag, state and timestamp
                // check above has passed.
                MarkDiagnosticSuccess();
                return;
            }
        }
    }
}
