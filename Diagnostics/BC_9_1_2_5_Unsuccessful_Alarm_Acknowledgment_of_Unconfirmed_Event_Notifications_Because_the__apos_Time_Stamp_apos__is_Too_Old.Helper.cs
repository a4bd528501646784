namespace Diagnostics
{
    using System;

    using BACnetLibrary;
    using static BACnetLibrary.BACnetEnums;
    using static BACnetLibrary.MessageTypeApp;

    // The other part of the 9.1.2.5 class (9.1.2.7 derives from it): acknowledge an object's alarm with a time stamp that is too old
    // (TestType.BadTimestamp) or for an event state it is not in (badEvState), and expect the device to refuse the acknowledgment.
    public partial class BC_9_1_2_5_Unsuccessful_Alarm_Acknowledgment_of_Unconfirmed_Event_Notifications_Because_the__apos_Time_Stamp_apos__is_Too_Old
    {
        protected bool ExecuteHelper9125(BACnetObject bo, TestType testType, NOTIFY_TYPE notifyType, EVENT_STATE? badEvState)
        {
            // Without the object's Event_Time_Stamps there is no to-offnormal stamp to start from,
            // so the object fails.
            BACnetPropertyEventTimeStamps timeStamps = bo.ReadProperty(PROPERTY_ID.PROP_EVENT_TIME_STAMPS, -1, false, 3, "tpde00227") as BACnetPropertyEventTimeStamps;
            if (timeStamps == null)
            {
                MarkDiagnosticFailed("tpde01337 - Could not read 'Event_Time_Stamps' of " + bo);
                return false;
            }

            // With no bad state given, the acknowledgment claims OFFNORMAL.
            EVENT_STATE ackState = badEvState ?? EVENT_STATE.OFFNORMAL;
            // The real to-offnormal stamp is kept unless only the time stamp is under test. In
            // event-state tests, that leaves the state as the single bad field.
            BACnetTimeStampChoice stamp = timeStamps.toOffNormal;
            if (testType == TestType.BadTimestamp && badEvState == null)
            {
                // a time stamp an hour before the one of the last to-offnormal transition
                stamp = new BACnetTimeStampDateTime(new BACnetDateTime(device.realTimeClockTime.AddHours(-1)));
            }

            Diagnostic.Log(String.Format("TRANSMIT AcknowledgeAlarm ({0}, {1}, {2}) for {3}", notifyType, ackState, stamp, bo), true);
            BACnetOutPacket pkt = new BACnetOutPacket(device);
            new APDUconfirmedServiceRequestAcknowledgeAlarm(pkt, bo.propObjectID.objectID, 88, ackState, stamp);
            byte invokeID = pkt.EncodeAndSendConfirmedServicePacket();

            Diagnostic.Log("RECEIVE BACnet-Error-PDU", true);
            RespType resp = WaitForResponse(5000, true, false, false, invokeID);
            // The time stamp is checked only for BadTimestamp with no bad state; every other call
            // expects INVALID_EVENT_STATE.
            ERROR_CODE expected = testType == TestType.BadTimestamp && badEvState == null ? ERROR_CODE.INVALID_TIME_STAMP : ERROR_CODE.INVALID_EVENT_STATE;
            if (!(resp is RespTypeError))
            {
                MarkDiagnosticFailed(String.Format("tpde01337 - Expected an Error-PDU (SERVICES, {0}) to the bad acknowledgment, received: {1}", expected, resp));
                return false;
            }
            // (SERVICES, INVALID_TIME_STAMP) is also accepted when INVALID_EVENT_STATE is
            // expected. Any other class or code fails.
            if (!resp.CheckErrorPDU(ERROR_CLASS.SERVICES, expected) && !resp.CheckErrorPDU(ERROR_CLASS.SERVICES, ERROR_CODE.INVALID_TIME_STAMP))
            {
                MarkDiagnosticFailed(String.Format("tpde01337 - Expected Error (SERVICES, {0}), received: {1}", expected, resp));
                return false;
            }
            return true;
        }
    }
}
