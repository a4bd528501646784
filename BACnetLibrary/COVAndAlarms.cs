using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibrary;
using Reporters;
using static BACnetLibrary.BACnetEnums;

// Change of value and alarms / events: event states and types, time stamps, event notification parameters
namespace BACnetLibrary
{
    /// <summary>
    /// BACnetEventState (clause 21), with the spellings the alarm diagnostics use
    /// </summary>
    public enum EVENT_STATE
    {
        NORMAL = 0,
        FAULT = 1,
        OFFNORMAL = 2,
        HIGH_LIMIT = 3,
        LOW_LIMIT = 4,
        LIFE_SAFETY_ALARM = 5,
        UNKNOWN = 0xFF,
        EVENT_STATE_NORMAL = NORMAL,
        EVENT_STATE_FAULT = FAULT,
        EVENT_STATE_OFFNORMAL = OFFNORMAL,
        EVENT_STATE_HIGH_LIMIT = HIGH_LIMIT,
        EVENT_STATE_LOW_LIMIT = LOW_LIMIT,
        EV_STATE_NORMAL = NORMAL,
        EV_STATE_OFFNORMAL = OFFNORMAL,
    }

    /// <summary>
    /// BACnetEventType (clause 21)
    /// </summary>
    public enum EVENT_TYPE
    {
        CHANGE_OF_BITSTRING = 0,
        CHANGE_OF_STATE = 1,
        CHANGE_OF_VALUE = 2,
        COMMAND_FAILURE = 3,
        FLOATING_LIMIT = 4,
        OUT_OF_RANGE = 5,
        EVENT_TYPE_CHANGE_OF_STATE = CHANGE_OF_STATE,
        EVENT_TYPE_OUT_OF_RANGE = OUT_OF_RANGE,
    }

    /// <summary>
    /// The Event_Type of an event notification
    /// </summary>
    public class BACnetEventTypeValue
    {
        public EVENT_TYPE value;

        public BACnetEventTypeValue(EVENT_TYPE value)
        {
            this.value = value;
        }

        public override string ToString()
        {
            return value.ToString();
        }
    }

    /// <summary>
    /// A from-state or to-state of an event notification
    /// </summary>
    public class BACnetEventStateValue
    {
        public EVENT_STATE enumeratedValue;

        public BACnetEventStateValue(EVENT_STATE enumeratedValue)
        {
            this.enumeratedValue = enumeratedValue;
        }

        public override string ToString()
        {
            return enumeratedValue.ToString();
        }
    }

    /// <summary>
    /// BACnetTimeStamp (clause 21): [0] time, [1] sequence number, [2] date-time
    /// </summary>
    public partial class BACnetTimeStampChoice
    {
        public static BACnetTimeStampChoice Decode(BuildBufferBase bbuf)
        {
            if (BACnetTag.NextIsOpening(bbuf, 2))
            {
                BACnetTag.ExpectOpening(bbuf, 2);
                BACnetDatatypeDate date = BACnetDatatype.DecodeApplication<BACnetDatatypeDate>(bbuf);
                BACnetDatatypeTime time = BACnetDatatype.DecodeApplication<BACnetDatatypeTime>(bbuf);
                BACnetTag.ExpectClosing(bbuf, 2);
                return new BACnetTimeStampDateTime(new BACnetDateTime(date, time));
            }
            if (BACnetTag.NextIsContext(bbuf, 1))
            {
                return new BACnetTimeStampSequenceNumber(new BACnetDatatypeUnsigned(BACnetDatatype.DecodeContextUnsigned(bbuf, 1)));
            }
            BACnetTag tag = BACnetDatatype.DecodeContextTag(bbuf, 0);
            return new BACnetTimeStampTime(new BACnetDatatypeTime(BACnetTag.GetBytes(bbuf, (int)tag.lengthValueType)));
        }

        public void Encode(BuildBufferBase bbuf)
        {
            switch (choice)
            {
                case TIMESTAMP_CHOICE.TIME:
                    values[0].EncodeContext(bbuf, 0);
                    break;
                case TIMESTAMP_CHOICE.SEQUENCE_NUMBER:
                    values[0].EncodeContext(bbuf, 1);
                    break;
                default:
                    BACnetTag.EncodeOpening(bbuf, 2);
                    values[0].Encode(bbuf);
                    values[1].Encode(bbuf);
                    BACnetTag.EncodeClosing(bbuf, 2);
                    break;
            }
        }

        /// <summary>
        /// True if this is a time or date-time stamp within toleranceSeconds of t (a time stamp compares on the time of day only);
        /// a sequence number only if notDateTimeTolerated
        /// </summary>
        public bool WithinRange(BACnetDateTime expected, double toleranceSeconds = 5, bool notDateTimeTolerated = false)
        {
            DateTime? when = ToDateTime(expected.date, expected.time);
            if (when == null) return false;
            if (choice == TIMESTAMP_CHOICE.DATE_TIME)
            {
                DateTime? mine = ToDateTime((BACnetDatatypeDate)values[0], (BACnetDatatypeTime)values[1]);
                return mine != null && Math.Abs((mine.Value - when.Value).TotalSeconds) <= toleranceSeconds;
            }
            if (choice == TIMESTAMP_CHOICE.TIME)
            {
                BACnetDatatypeTime tm = (BACnetDatatypeTime)values[0];
                double diff = Math.Abs(new TimeSpan(0, tm.hour, tm.minute, tm.second, tm.hundredths * 10).TotalSeconds - when.Value.TimeOfDay.TotalSeconds);
                return Math.Min(diff, 86400 - diff) <= toleranceSeconds;
            }
            return notDateTimeTolerated;
        }

        internal static DateTime? ToDateTime(BACnetDatatypeDate d, BACnetDatatypeTime t)
        {
            if (d == null || t == null || d.year == 255 || d.month < 1 || d.month > 12 || d.day < 1 || d.day > 31 || t.hour > 23 || t.minute > 59 || t.second > 59)
            {
                return null;
            }
            try
            {
                return new DateTime(d.year, d.month, d.day, t.hour, t.minute, t.second, t.hundredths > 99 ? 0 : t.hundredths * 10);
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }

        public override bool Equals(object obj)
        {
            BACnetTimeStampChoice o = obj as BACnetTimeStampChoice;
            return o != null && o.choice == choice && o.values.Count == values.Count && o.values.Zip(values, (a, b) => a.Equals(b)).All(x => x);
        }

        public override int GetHashCode()
        {
            return choice.GetHashCode();
        }
    }

    public class BACnetTimeStampTime : BACnetTimeStampChoice
    {
        public BACnetTimeStampTime(BACnetDatatypeTime time)
        {
            choice = TIMESTAMP_CHOICE.TIME;
            values.Add(time);
        }

        public BACnetTimeStampTime(DateTime time) : this(new BACnetDatatypeTime(time))
        {
        }
    }

    public class BACnetTimeStampSequenceNumber : BACnetTimeStampChoice
    {
        public BACnetTimeStampSequenceNumber(BACnetDatatypeUnsigned sequenceNumber)
        {
            choice = TIMESTAMP_CHOICE.SEQUENCE_NUMBER;
            values.Add(sequenceNumber);
        }
    }

    public class BACnetTimeStampDateTime : BACnetTimeStampChoice
    {
        public BACnetTimeStampDateTime(BACnetDateTime dateTime)
        {
            choice = TIMESTAMP_CHOICE.DATE_TIME;
            values.Add(dateTime.date);
            values.Add(dateTime.time);
        }

        public BACnetDateTime dateTime
        {
            get { return new BACnetDateTime((BACnetDatatypeDate)values[0], (BACnetDatatypeTime)values[1]); }
        }
    }

    /// <summary>
    /// BACnetNotificationParameters (clause 13.3): the event values of an event notification, by algorithm. Change of state and
    /// out of range are decoded; any other algorithm keeps its encoding.
    /// </summary>
    public abstract class BACnetNotificationParameters
    {
        public abstract EVENT_TYPE eventType { get; }

        protected abstract void EncodeParameters(BuildBufferBase bbuf);

        public void Encode(BuildBufferBase bbuf)
        {
            BACnetTag.EncodeOpening(bbuf, (int)eventType);
            EncodeParameters(bbuf);
            BACnetTag.EncodeClosing(bbuf, (int)eventType);
        }

        public static BACnetNotificationParameters Decode(BuildBufferBase bbuf)
        {
            BACnetTag open = BACnetTag.Decode(bbuf);
            if (!open.isOpening)
            {
                throw new ProtocolException("m3101 - Expected the opening tag of notification parameters, found " + open, null, ProtocolException.ExceptionType.Invalid);
            }
            BACnetNotificationParameters np;
            switch ((EVENT_TYPE)open.tagNumber)
            {
                case EVENT_TYPE.CHANGE_OF_STATE:
                    np = BACnetNotificationParametersChangeOfState.DecodeParameters(bbuf);
                    break;
                case EVENT_TYPE.OUT_OF_RANGE:
                    np = BACnetNotificationParametersOutOfRange.DecodeParameters(bbuf);
                    break;
                default:
                    np = new BACnetNotificationParametersOther((EVENT_TYPE)open.tagNumber, BACnetTag.GetBytesUntilClosing(bbuf, open.tagNumber));
                    return np;
            }
            BACnetTag.ExpectClosing(bbuf, open.tagNumber);
            return np;
        }

        internal static BACnetStatusFlags DecodeStatusFlags(BuildBufferBase bbuf, int tagNumber)
        {
            BACnetTag tag = BACnetDatatype.DecodeContextTag(bbuf, tagNumber);
            return new BACnetStatusFlags(BACnetTag.GetBytes(bbuf, (int)tag.lengthValueType));
        }

        internal static float DecodeContextReal(BuildBufferBase bbuf, int tagNumber)
        {
            BACnetTag tag = BACnetDatatype.DecodeContextTag(bbuf, tagNumber);
            return new BACnetDatatypeReal(BACnetTag.GetBytes(bbuf, (int)tag.lengthValueType)).value;
        }
    }

    /// <summary>
    /// change-of-state [1]: [0] new-state (BACnetPropertyStates, a choice kept as its tag number and enumerated value), [1] status-flags
    /// </summary>
    public class BACnetNotificationParametersChangeOfState : BACnetNotificationParameters
    {
        public int newStateChoice;
        public BACnetDatatypeEnumerated newState;
        public BACnetStatusFlags statusFlags;

        public BACnetNotificationParametersChangeOfState(int newStateChoice, BACnetDatatypeEnumerated newState, BACnetStatusFlags statusFlags)
        {
            this.newStateChoice = newStateChoice;
            this.newState = newState;
            this.statusFlags = statusFlags;
        }

        public override EVENT_TYPE eventType
        {
            get { return EVENT_TYPE.CHANGE_OF_STATE; }
        }

        protected override void EncodeParameters(BuildBufferBase bbuf)
        {
            BACnetTag.EncodeOpening(bbuf, 0);
            newState.EncodeContext(bbuf, newStateChoice);
            BACnetTag.EncodeClosing(bbuf, 0);
            statusFlags.EncodeContext(bbuf, 1);
        }

        internal static BACnetNotificationParametersChangeOfState DecodeParameters(BuildBufferBase bbuf)
        {
            BACnetTag.ExpectOpening(bbuf, 0);
            BACnetTag choice = BACnetTag.Decode(bbuf);
            uint value = (uint)BACnetDatatype.DecodeUnsigned(BACnetTag.GetBytes(bbuf, (int)choice.lengthValueType));
            BACnetTag.ExpectClosing(bbuf, 0);
            BACnetStatusFlags sf = DecodeStatusFlags(bbuf, 1);
            return new BACnetNotificationParametersChangeOfState(choice.tagNumber, new BACnetDatatypeEnumerated(value), sf);
        }

        public override string ToString()
        {
            return "change of state to " + newState + ", status flags " + statusFlags;
        }
    }

    /// <summary>
    /// out-of-range [5]: [0] exceeding-value, [1] status-flags, [2] deadband, [3] exceeded-limit
    /// </summary>
    public class BACnetNotificationParametersOutOfRange : BACnetNotificationParameters
    {
        public float exceedingValue;
        public BACnetStatusFlags statusFlags;
        public float deadband;
        public float exceededLimit;

        public BACnetNotificationParametersOutOfRange(float exceedingValue, BACnetStatusFlags statusFlags, float deadband, float exceededLimit)
        {
            this.exceedingValue = exceedingValue;
            this.statusFlags = statusFlags;
            this.deadband = deadband;
            this.exceededLimit = exceededLimit;
        }

        public override EVENT_TYPE eventType
        {
            get { return EVENT_TYPE.OUT_OF_RANGE; }
        }

        protected override void EncodeParameters(BuildBufferBase bbuf)
        {
            new BACnetDatatypeReal(exceedingValue).EncodeContext(bbuf, 0);
            statusFlags.EncodeContext(bbuf, 1);
            new BACnetDatatypeReal(deadband).EncodeContext(bbuf, 2);
            new BACnetDatatypeReal(exceededLimit).EncodeContext(bbuf, 3);
        }

        internal static BACnetNotificationParametersOutOfRange DecodeParameters(BuildBufferBase bbuf)
        {
            float exceeding = DecodeContextReal(bbuf, 0);
            BACnetStatusFlags sf = DecodeStatusFlags(bbuf, 1);
            float deadband = DecodeContextReal(bbuf, 2);
            float limit = DecodeContextReal(bbuf, 3);
            return new BACnetNotificationParametersOutOfRange(exceeding, sf, deadband, limit);
        }

        public override string ToString()
        {
            return string.Format("out of range: {0} exceeded limit {1} (deadband {2}), status flags {3}", exceedingValue, exceededLimit, deadband, statusFlags);
        }
    }

    /// <summary>
    /// The parameters of any other algorithm, kept encoded
    /// </summary>
    public class BACnetNotificationParametersOther : BACnetNotificationParameters
    {
        readonly EVENT_TYPE type;
        public byte[] encoded;

        public BACnetNotificationParametersOther(EVENT_TYPE type, byte[] encoded)
        {
            this.type = type;
            this.encoded = encoded;
        }

        public override EVENT_TYPE eventType
        {
            get { return type; }
        }

        protected override void EncodeParameters(BuildBufferBase bbuf)
        {
            bbuf.AddBytes(encoded);
        }
    }
}

// Change of value: SubscribeCOV on an out packet, COV notifications confirmed and unconfirmed, answering a confirmed request
namespace BACnetLibrary
{
    /// <summary>
    /// What confirmed and unconfirmed COV notifications have in common: the subscriber process, the initiating device, the
    /// monitored object, the time remaining and the values, with the present value and status flags picked out
    /// </summary>
    public class COVcommon
    {
        public uint subscriberProcessIdentifier;
        public BACnetDatatypeObjectIdentifier initiatingDeviceIdentifier;
        public BACnetDatatypeObjectIdentifier monitoredObjectIdentifier;
        public uint timeRemaining;
        public List<BACnetProperty> listOfValues;

        public COVcommon(uint subscriberProcessIdentifier, BACnetDatatypeObjectIdentifier initiatingDeviceIdentifier, BACnetDatatypeObjectIdentifier monitoredObjectIdentifier,
            uint timeRemaining, List<BACnetProperty> listOfValues)
        {
            this.subscriberProcessIdentifier = subscriberProcessIdentifier;
            this.initiatingDeviceIdentifier = initiatingDeviceIdentifier;
            this.monitoredObjectIdentifier = monitoredObjectIdentifier;
            this.timeRemaining = timeRemaining;
            this.listOfValues = listOfValues ?? new List<BACnetProperty>();
        }

        public BACnetProperty FindProperty(PROPERTY_ID propertyID)
        {
            return listOfValues.FirstOrDefault(p => p.propertyID == propertyID);
        }

        /// <summary>
        /// The Present_Value reported (null if the notification has none)
        /// </summary>
        public BACnetDatatype presentValue
        {
            get { return FindProperty(PROPERTY_ID.PROP_PRESENT_VALUE)?.GetBACnetApplicationData(); }
        }

        /// <summary>
        /// The Status_Flags reported (all false if the notification has none)
        /// </summary>
        public BACnetStatusFlags statusFlags
        {
            get
            {
                BACnetDatatypeBitString bits = FindProperty(PROPERTY_ID.PROP_STATUS_FLAGS)?.GetBACnetApplicationData() as BACnetDatatypeBitString;
                return bits == null ? new BACnetStatusFlags(false, false, false, false) : bits as BACnetStatusFlags ?? new BACnetStatusFlags(bits.ContentBytes());
            }
        }

        internal void Encode(BuildBufferBase bbuf)
        {
            BACnetDatatype.EncodeContextUnsigned(bbuf, 0, subscriberProcessIdentifier);
            initiatingDeviceIdentifier.EncodeContext(bbuf, 1);
            monitoredObjectIdentifier.EncodeContext(bbuf, 2);
            BACnetDatatype.EncodeContextUnsigned(bbuf, 3, timeRemaining);
            BACnetTag.EncodeOpening(bbuf, 4);
            foreach (BACnetProperty p in listOfValues)
            {
                APDUunconfirmedServiceRequestCOVnotification.EncodePropertyValue(bbuf, p);
            }
            BACnetTag.EncodeClosing(bbuf, 4);
        }

        internal static COVcommon Decode(BuildBufferBase bbuf)
        {
            uint spi = BACnetDatatype.DecodeContextUnsigned(bbuf, 0);
            BACnetDatatypeObjectIdentifier dev = BACnetDatatype.DecodeContextObjectIdentifier(bbuf, 1);
            BACnetDatatypeObjectIdentifier obj = BACnetDatatype.DecodeContextObjectIdentifier(bbuf, 2);
            uint tr = BACnetDatatype.DecodeContextUnsigned(bbuf, 3);
            BACnetTag.ExpectOpening(bbuf, 4);
            List<BACnetProperty> list = new List<BACnetProperty>();
            while (!BACnetTag.NextIsClosing(bbuf, 4))
            {
                list.Add(APDUunconfirmedServiceRequestCOVnotification.DecodePropertyValue(bbuf));
            }
            BACnetTag.ExpectClosing(bbuf, 4);
            return new COVcommon(spi, dev, obj, tr, list);
        }

        public override string ToString()
        {
            return monitoredObjectIdentifier + " from " + initiatingDeviceIdentifier + ", process " + subscriberProcessIdentifier + ", " + timeRemaining + " s left: "
                + string.Join("; ", listOfValues.Select(p => p.ToStringWithName()));
        }
    }

    public partial class APDUunconfirmedServiceRequestCOVnotification
    {
        public COVcommon commonCOV
        {
            get { return new COVcommon(subscriberProcessIdentifier, initiatingDeviceIdentifier, objectID, timeRemaining, listOfValues); }
        }
    }

    /// <summary>
    /// ConfirmedCOVNotification-Request (13.14.1... 13.15): the same parameters as the unconfirmed one
    /// </summary>
    public class APDUconfirmedServiceRequestCOVnotification : APDUConfirmedService
    {
        public COVcommon commonCOV;

        public APDUconfirmedServiceRequestCOVnotification(COVcommon commonCOV)
        {
            this.commonCOV = commonCOV;
            objectID = commonCOV.monitoredObjectIdentifier;
        }

        public override CONFIRMED_SERVICE serviceChoice
        {
            get { return CONFIRMED_SERVICE.CONFIRMED_COV_NOTIFICATION; }
        }

        protected override void EncodeServiceRequest(BuildBufferBase bbuf)
        {
            commonCOV.Encode(bbuf);
        }

        internal static APDUconfirmedServiceRequestCOVnotification DecodeRequest(BuildBufferBase bbuf)
        {
            APDUconfirmedServiceRequestCOVnotification n = new APDUconfirmedServiceRequestCOVnotification(COVcommon.Decode(bbuf));
            ExpectEnd(bbuf, "ConfirmedCOVNotification");
            return n;
        }

        public override string ToString()
        {
            return "Confirmed COV " + commonCOV + ", invoke " + invokeID;
        }
    }

    /// <summary>
    /// ConfirmedEventNotification-Request (13.8.1.1): the same parameters as the unconfirmed one
    /// </summary>
    public class APDUconfirmedServiceEventNotification : APDUConfirmedService
    {
        public EventParameters eParams;

        public APDUconfirmedServiceEventNotification(EventParameters eParams)
        {
            this.eParams = eParams;
            eParams.parentMessage = this;
            objectID = eParams.eventObjectID;
        }

        public override CONFIRMED_SERVICE serviceChoice
        {
            get { return CONFIRMED_SERVICE.CONFIRMED_EVENT_NOTIFICATION; }
        }

        protected override void EncodeServiceRequest(BuildBufferBase bbuf)
        {
            eParams.Encode(bbuf);
        }

        internal static APDUconfirmedServiceEventNotification DecodeRequest(BuildBufferBase bbuf)
        {
            APDUconfirmedServiceEventNotification en = new APDUconfirmedServiceEventNotification(EventParameters.Decode(bbuf));
            ExpectEnd(bbuf, "ConfirmedEventNotification");
            return en;
        }

        public override string ToString()
        {
            return "Confirmed Event Notification " + eParams + ", invoke " + invokeID;
        }
    }

    public abstract partial class MessageTypeApp
    {
        /// <summary>
        /// The process identifier of an event or COV notification (0 for other messages)
        /// </summary>
        public uint processID
        {
            get
            {
                if (this is APDUconfirmedServiceEventNotification cen) return cen.eParams.processIdentifier;
                if (this is APDUunconfirmedServiceRequestEventNotification uen) return uen.eParams.processIdentifier;
                if (this is APDUconfirmedServiceRequestCOVnotification ccov) return ccov.commonCOV.subscriberProcessIdentifier;
                if (this is APDUunconfirmedServiceRequestCOVnotification ucov) return ucov.subscriberProcessIdentifier;
                return 0;
            }
        }
    }

    /// <summary>
    /// The fields of SubscribeCOV and AcknowledgeAlarm requests that diagnostics set on an out packet one by one
    /// </summary>
    public partial class BACnetOutPacket
    {
        public uint? ackProcessID;
        public bool? confirmedNotifications;
        public uint? lifetimeSeconds;
        public EVENT_STATE? eventStateAcknowledged;
        public BACnetTimeStampChoice eventTimeStamp;
        public string ackSource;
        public BACnetTimeStampChoice ackTimeStamp;

        /// <summary>
        /// The subscriber process identifier (SubscribeCOV) or acknowledging process identifier (AcknowledgeAlarm)
        /// </summary>
        public void SetAckProcessID(uint processID)
        {
            ackProcessID = processID;
        }

        public void SetConfirmedNotifications(bool confirmed)
        {
            confirmedNotifications = confirmed;
        }

        /// <summary>
        /// The lifetime of a subscription; 0 is indefinite
        /// </summary>
        public void SetLifetimeSeconds(uint seconds)
        {
            lifetimeSeconds = seconds;
        }

        public void SetObjectID(OBJECT_TYPE objectType, uint instance)
        {
            objectID = new BACnetDatatypeObjectIdentifier(objectType, instance);
        }

        public void SetEventStateAcknowledged(EVENT_STATE state)
        {
            eventStateAcknowledged = state;
        }

        /// <summary>
        /// The time stamp of the event acknowledged (now, as a date-time, if none is given)
        /// </summary>
        public void SetTimestamp(BACnetTimeStampChoice timeStamp = null)
        {
            eventTimeStamp = timeStamp ?? new BACnetTimeStampDateTime(new BACnetDateTime(DateTime.Now));
        }

        public void SetAckSource(string source)
        {
            ackSource = source;
        }

        /// <summary>
        /// The time of the acknowledgment (now, as a date-time, if none is given)
        /// </summary>
        public void SetAckTimeStamp(BACnetTimeStampChoice timeStamp = null)
        {
            ackTimeStamp = timeStamp ?? new BACnetTimeStampDateTime(new BACnetDateTime(DateTime.Now));
        }

        /// <summary>
        /// The SubscribeCOV or AcknowledgeAlarm request the fields describe; null for other services
        /// </summary>
        internal APDUConfirmedService BuildCOVAndAlarmRequest(APDUConfirmedService.CONFIRMED_SERVICE svc)
        {
            if (svc == APDUConfirmedService.CONFIRMED_SERVICE.SUBSCRIBE_COV)
            {
                // no confirmed flag and no lifetime: a cancellation
                return new APDUconfirmedServiceRequestSubscribeCOV(ackProcessID ?? 0, objectID, confirmedNotifications, confirmedNotifications == null ? null : lifetimeSeconds);
            }
            if (svc == APDUConfirmedService.CONFIRMED_SERVICE.ACKNOWLEDGE_ALARM)
            {
                return new APDUconfirmedServiceRequestAcknowledgeAlarm(null, objectID, ackProcessID ?? 0, eventStateAcknowledged ?? EVENT_STATE.NORMAL,
                    eventTimeStamp ?? new BACnetTimeStampDateTime(new BACnetDateTime(DateTime.Now)), ackSource, ackTimeStamp);
            }
            return null;
        }
    }

    /// <summary>
    /// Answers to the requests a diagnostic receives
    /// </summary>
    public static class RequestResponses
    {
        /// <summary>
        /// Sends the SimpleACK of a confirmed request (e.g. a ConfirmedCOVNotification) back to its sender
        /// </summary>
        public static void RespondSimpleAck(this ReqTypeConfirmedRequest request)
        {
            BACnetInPacket pkt = request.bacnetInPacket;
            APDUConfirmedService apdu = pkt?.bacnetMessage as APDUConfirmedService;
            BACnetManager mgr = pkt?.route?.commChannel?.bacnetManager;
            if (apdu == null || mgr == null)
            {
                throw new ProgrammingException("m3102 - Not a confirmed request that can be answered: " + request);
            }
            mgr.Send(pkt.route, OutgoingMessages.Build(new APDUSimpleAck(apdu.invokeID, apdu.serviceChoice), pkt.npci?.sourceAdr, false));
        }

        /// <summary>
        /// The property a request carries: the Present_Value of a COV notification (else its first value), else null
        /// </summary>
        public static BACnetProperty GetProperty(this ReqType request)
        {
            MessageType m = request?.bacnetInPacket?.bacnetMessage;
            COVcommon cov = (m as APDUconfirmedServiceRequestCOVnotification)?.commonCOV ?? (m as APDUunconfirmedServiceRequestCOVnotification)?.commonCOV;
            if (cov != null)
            {
                return cov.FindProperty(PROPERTY_ID.PROP_PRESENT_VALUE) ?? cov.listOfValues.FirstOrDefault();
            }
            return request?.GetBACnetProperty();
        }
    }

    /// <summary>
    /// AcknowledgeAlarm-Request (13.5.1.1): [0] acknowledgingProcessIdentifier, [1] eventObjectIdentifier, [2] eventStateAcknowledged,
    /// [3] timeStamp, [4] acknowledgmentSource, [5] timeOfAcknowledgment. Built on an out packet (if given), whose message it becomes.
    /// </summary>
    public class APDUconfirmedServiceRequestAcknowledgeAlarm : APDUConfirmedService
    {
        public uint acknowledgingProcessIdentifier;
        public EVENT_STATE eventStateAcknowledged;
        public BACnetTimeStampChoice timeStamp;
        public string acknowledgmentSource;
        public BACnetTimeStampChoice timeOfAcknowledgment;

        public APDUconfirmedServiceRequestAcknowledgeAlarm(BACnetOutPacket opkt, BACnetDatatypeObjectIdentifier eventObjectIdentifier, uint acknowledgingProcessIdentifier,
            EVENT_STATE eventStateAcknowledged, BACnetTimeStampChoice timeStamp, string acknowledgmentSource = null, BACnetTimeStampChoice timeOfAcknowledgment = null)
        {
            objectID = eventObjectIdentifier;
            this.acknowledgingProcessIdentifier = acknowledgingProcessIdentifier;
            this.eventStateAcknowledged = eventStateAcknowledged;
            this.timeStamp = timeStamp;
            this.acknowledgmentSource = acknowledgmentSource ?? Environment.MachineName;
            this.timeOfAcknowledgment = timeOfAcknowledgment ?? new BACnetTimeStampDateTime(new BACnetDateTime(DateTime.Now));
            if (opkt != null)
            {
                opkt.bacnetMessage = this;
                opkt.confirmedService = CONFIRMED_SERVICE.ACKNOWLEDGE_ALARM;
            }
        }

        public override CONFIRMED_SERVICE serviceChoice
        {
            get { return CONFIRMED_SERVICE.ACKNOWLEDGE_ALARM; }
        }

        protected override void EncodeServiceRequest(BuildBufferBase bbuf)
        {
            BACnetDatatype.EncodeContextUnsigned(bbuf, 0, acknowledgingProcessIdentifier);
            objectID.EncodeContext(bbuf, 1);
            BACnetDatatype.EncodeContextEnumerated(bbuf, 2, (uint)eventStateAcknowledged);
            BACnetTag.EncodeOpening(bbuf, 3);
            timeStamp.Encode(bbuf);
            BACnetTag.EncodeClosing(bbuf, 3);
            new BACnetDatatypeCharacterString(acknowledgmentSource).EncodeContext(bbuf, 4);
            BACnetTag.EncodeOpening(bbuf, 5);
            timeOfAcknowledgment.Encode(bbuf);
            BACnetTag.EncodeClosing(bbuf, 5);
        }

        public override string ToString()
        {
            return "AcknowledgeAlarm " + objectID + " " + eventStateAcknowledged + " of " + timeStamp + ", process " + acknowledgingProcessIdentifier + ", invoke " + invokeID;
        }
    }
}

// Alarm and event information: GetEventInformation, GetAlarmSummary, GetEnrollmentSummary; event properties of objects
namespace BACnetLibrary
{
    /// <summary>
    /// The maximum APDU a request says its sender accepts
    /// </summary>
    public enum MAX_APDU
    {
        MAX_APDU50 = 50,
        MAX_APDU128 = 128,
        MAX_APDU206 = 206,
        MAX_APDU480 = 480,
        MAX_APDU1024 = 1024,
        MAX_APDU1476 = 1476,
    }

    /// <summary>
    /// One event summary of a GetEventInformation-ACK: [0] objectIdentifier, [1] eventState, [2] acknowledgedTransitions,
    /// [3] eventTimeStamps (3), [4] notifyType, [5] eventEnable, [6] eventPriorities (3)
    /// </summary>
    public class BACnetPDUEventSummary
    {
        public BACnetDatatypeObjectIdentifier objectId;
        public EVENT_STATE eventState;
        public BACnetDatatypeBitString ackedTransitions;
        public List<BACnetTimeStampChoice> eventTimeStamps = new List<BACnetTimeStampChoice>();
        public NOTIFY_TYPE notifyType;
        public BACnetDatatypeBitString eventEnable;
        public List<uint> eventPriorities = new List<uint>();

        internal static BACnetPDUEventSummary Decode(BuildBufferBase bbuf)
        {
            BACnetPDUEventSummary es = new BACnetPDUEventSummary();
            es.objectId = BACnetDatatype.DecodeContextObjectIdentifier(bbuf, 0);
            es.eventState = (EVENT_STATE)BACnetDatatype.DecodeContextEnumerated(bbuf, 1);
            BACnetTag t2 = BACnetDatatype.DecodeContextTag(bbuf, 2);
            es.ackedTransitions = new BACnetDatatypeBitString(BACnetTag.GetBytes(bbuf, (int)t2.lengthValueType));
            BACnetTag.ExpectOpening(bbuf, 3);
            while (!BACnetTag.NextIsClosing(bbuf, 3))
            {
                es.eventTimeStamps.Add(BACnetTimeStampChoice.Decode(bbuf));
            }
            BACnetTag.ExpectClosing(bbuf, 3);
            es.notifyType = (NOTIFY_TYPE)BACnetDatatype.DecodeContextEnumerated(bbuf, 4);
            BACnetTag t5 = BACnetDatatype.DecodeContextTag(bbuf, 5);
            es.eventEnable = new BACnetDatatypeBitString(BACnetTag.GetBytes(bbuf, (int)t5.lengthValueType));
            BACnetTag.ExpectOpening(bbuf, 6);
            while (!BACnetTag.NextIsClosing(bbuf, 6))
            {
                es.eventPriorities.Add(BACnetDatatype.DecodeApplication<BACnetDatatypeUnsigned>(bbuf).ToUInt() ?? 0);
            }
            BACnetTag.ExpectClosing(bbuf, 6);
            return es;
        }

        internal void Encode(BuildBufferBase bbuf)
        {
            objectId.EncodeContext(bbuf, 0);
            BACnetDatatype.EncodeContextEnumerated(bbuf, 1, (uint)eventState);
            ackedTransitions.EncodeContext(bbuf, 2);
            BACnetTag.EncodeOpening(bbuf, 3);
            foreach (BACnetTimeStampChoice ts in eventTimeStamps)
            {
                ts.Encode(bbuf);
            }
            BACnetTag.EncodeClosing(bbuf, 3);
            BACnetDatatype.EncodeContextEnumerated(bbuf, 4, (uint)notifyType);
            eventEnable.EncodeContext(bbuf, 5);
            BACnetTag.EncodeOpening(bbuf, 6);
            foreach (uint p in eventPriorities)
            {
                BACnetDatatype.EncodeApplicationUnsigned(bbuf, p);
            }
            BACnetTag.EncodeClosing(bbuf, 6);
        }

        public override string ToString()
        {
            return objectId + " " + eventState + ", acked " + ackedTransitions + ", " + notifyType;
        }
    }

    /// <summary>
    /// GetEventInformation-ACK (13.12.1.2): [0] listOfEventSummaries, [1] moreEvents, decoded from the service ACK
    /// </summary>
    public partial class APDUComplexAckGetEventInformation
    {
        List<BACnetPDUEventSummary> summaries;
        bool more;

        public List<BACnetPDUEventSummary> eventSummaries
        {
            get
            {
                DecodeSummaries();
                return summaries;
            }
        }

        public bool moreEvents
        {
            get
            {
                DecodeSummaries();
                return more;
            }
        }

        void DecodeSummaries()
        {
            if (summaries != null) return;
            BuildBufferBase bbuf = new BuildBufferBase(serviceAck ?? new byte[0], 0);
            List<BACnetPDUEventSummary> list = new List<BACnetPDUEventSummary>();
            BACnetTag.ExpectOpening(bbuf, 0);
            while (!BACnetTag.NextIsClosing(bbuf, 0))
            {
                list.Add(BACnetPDUEventSummary.Decode(bbuf));
            }
            BACnetTag.ExpectClosing(bbuf, 0);
            more = BACnetDatatype.DecodeContextUnsigned(bbuf, 1) != 0;
            summaries = list;
        }

        /// <summary>
        /// The service ACK of a list of summaries
        /// </summary>
        public static byte[] EncodeServiceAck(IEnumerable<BACnetPDUEventSummary> summaries, bool moreEvents)
        {
            BuildBufferBase b = new BuildBufferBase();
            BACnetTag.EncodeOpening(b, 0);
            foreach (BACnetPDUEventSummary es in summaries)
            {
                es.Encode(b);
            }
            BACnetTag.EncodeClosing(b, 0);
            new BACnetDatatypeBoolean(moreEvents).EncodeContext(b, 1);
            return b.ToArray();
        }
    }

    /// <summary>
    /// GetAlarmSummary-Request (13.10.1.1): no parameters. Built on an out packet, whose message it becomes.
    /// </summary>
    public class APDUconfirmedServiceGetAlarmSummary : APDUConfirmedService
    {
        public APDUconfirmedServiceGetAlarmSummary(BACnetOutPacket opkt)
        {
            if (opkt != null)
            {
                opkt.bacnetMessage = this;
                opkt.confirmedService = CONFIRMED_SERVICE.GET_ALARM_SUMMARY;
            }
        }

        public override CONFIRMED_SERVICE serviceChoice
        {
            get { return CONFIRMED_SERVICE.GET_ALARM_SUMMARY; }
        }

        protected override void EncodeServiceRequest(BuildBufferBase bbuf)
        {
        }
    }

    /// <summary>
    /// GetAlarmSummary-ACK (13.10.1.2): a list of (objectIdentifier, alarmState, acknowledgedTransitions), application tagged
    /// </summary>
    public class APDUComplexAckInGetAlarmSummary : APDUConfirmedServiceComplexAck
    {
        public List<BACnetDatatypeObjectIdentifier> objectIds = new List<BACnetDatatypeObjectIdentifier>();
        public List<EVENT_STATE> alarmStates = new List<EVENT_STATE>();
        public List<BACnetDatatypeBitString> acknowledgedTransitions = new List<BACnetDatatypeBitString>();

        public APDUComplexAckInGetAlarmSummary(byte invokeID, byte[] serviceAck)
            : base(invokeID, APDUConfirmedService.CONFIRMED_SERVICE.GET_ALARM_SUMMARY, serviceAck)
        {
            BuildBufferBase bbuf = new BuildBufferBase(serviceAck ?? new byte[0], 0);
            while (bbuf.ptr < bbuf.bbuflen)
            {
                objectIds.Add(BACnetDatatype.DecodeApplication<BACnetDatatypeObjectIdentifier>(bbuf));
                alarmStates.Add((EVENT_STATE)(BACnetDatatype.DecodeApplication<BACnetDatatypeEnumerated>(bbuf).value));
                acknowledgedTransitions.Add(BACnetDatatype.DecodeApplication<BACnetDatatypeBitString>(bbuf));
            }
        }

        public override string ToString()
        {
            return "GetAlarmSummary-ACK, " + objectIds.Count + " alarm(s), invoke " + invokeID;
        }
    }

    /// <summary>
    /// GetEnrollmentSummary-Request (13.11.1.1): [0] acknowledgmentFilter (all by default); the optional filters are not sent.
    /// Built on an out packet, whose message it becomes.
    /// </summary>
    public class APDUconfirmedServiceGetEnrollmentSummary : APDUConfirmedService
    {
        public enum ACKNOWLEDGMENT_FILTER
        {
            ALL = 0,
            ACKED = 1,
            NOT_ACKED = 2,
        }

        public ACKNOWLEDGMENT_FILTER acknowledgmentFilter = ACKNOWLEDGMENT_FILTER.ALL;

        public APDUconfirmedServiceGetEnrollmentSummary(BACnetOutPacket opkt)
        {
            if (opkt != null)
            {
                opkt.bacnetMessage = this;
                opkt.confirmedService = CONFIRMED_SERVICE.GET_ENROLLMENT_SUMMARY;
            }
        }

        public override CONFIRMED_SERVICE serviceChoice
        {
            get { return CONFIRMED_SERVICE.GET_ENROLLMENT_SUMMARY; }
        }

        protected override void EncodeServiceRequest(BuildBufferBase bbuf)
        {
            BACnetDatatype.EncodeContextEnumerated(bbuf, 0, (uint)acknowledgmentFilter);
        }
    }

    public partial class BACnetDevice
    {
        /// <summary>
        /// GetEventInformation, after lastReceived (null: from the start), saying we accept APDUs of maxApdu: the ComplexACK
        /// (APDUComplexAckGetEventInformation), an error or a timeout
        /// </summary>
        public RespType GetEventInformation(BACnetDatatypeObjectIdentifier lastReceived, MAX_APDU maxApdu)
        {
            BACnetManager mgr = bacnetManager;
            if (mgr == null)
            {
                return new RespTypeTimeout(bacnetRoute, "no route");
            }
            BACnetAddress dadr = bacnetRoute.destinationAddressForNPCI;
            ExchangeType res = mgr.SendAndWait(bacnetRoute, true, id =>
            {
                APDUconfirmedServiceGetEventInformation req = new APDUconfirmedServiceGetEventInformation(null);
                req.lastReceivedObjectIdentifier = lastReceived;
                req.maxAPDU = (int)maxApdu;
                req.invokeID = id;
                return OutgoingMessages.Build(req, dadr, false);
            }, null, defaultTimeoutMs, 3, null);
            return res as RespType ?? new RespTypeTimeout(bacnetRoute, "unexpected " + res);
        }

        /// <summary>
        /// How far the device's clock is ahead of ours, as ConfirmRealTimeClockTimeEstablished found it (none until then)
        /// </summary>
        TimeSpan clockDifference;

        /// <summary>
        /// The device's time now, as far as we know it: our clock plus the difference found when the device's clock was established
        /// </summary>
        public DateTime realTimeClockTime
        {
            get { return DateTime.Now + clockDifference; }
        }

        /// <summary>
        /// Reads the device's Local_Date and Local_Time, if it has them, and keeps how far its clock is from ours
        /// </summary>
        public void ConfirmRealTimeClockTimeEstablished()
        {
            RespType date = ReadPropertyResp(PROPERTY_ID.PROP_LOCAL_DATE, -1, true, true, defaultTimeoutMs, 1, null);
            RespType time = ReadPropertyResp(PROPERTY_ID.PROP_LOCAL_TIME, -1, true, true, defaultTimeoutMs, 1, null);
            BACnetDatatypeDate d = date.GetBACnetProperty()?.GetBACnetApplicationData() as BACnetDatatypeDate;
            BACnetDatatypeTime t = time.GetBACnetProperty()?.GetBACnetApplicationData() as BACnetDatatypeTime;
            DateTime? deviceTime = BACnetTimeStampChoice.ToDateTime(d, t);
            clockDifference = deviceTime == null ? TimeSpan.Zero : deviceTime.Value - DateTime.Now;
            if (deviceTime == null)
            {
                Reports.MessageLog("The device does not tell its Local_Date and Local_Time; time stamps are checked against our clock", true);
                return;
            }
            Reports.MessageLog(string.Format("The device's clock shows {0} {1}; ours {2:yyyy-MM-dd HH:mm:ss}", d, t, DateTime.Now), true);
        }

        /// <summary>
        /// The Protocol_Revision read, or 0 if not known
        /// </summary>
        public uint protocolRevisionUInt
        {
            get { return protocolRevision?.value?.ToUInt() ?? 0; }
        }

        /// <summary>
        /// ReadProperty of the Device object with retries; the property, or null if none came
        /// </summary>
        public BACnetProperty ReadProperty(PROPERTY_ID propertyID, bool timeoutsTolerated, uint retries)
        {
            return ReadPropertyResp(propertyID, -1, timeoutsTolerated, true, defaultTimeoutMs, retries, null).GetBACnetProperty();
        }

        /// <summary>
        /// ReadProperty of the Device object, as the COV diagnostics ask for it (augmentErrorDetails: errors go to the protocol log)
        /// </summary>
        public RespType ReadPropertyResp(PROPERTY_ID propertyID, int index, bool timeoutsTolerated = false, bool errorsTolerated = false, uint timeoutMs = defaultTimeoutMs,
            uint retries = 3, bool augmentErrorDetails = true)
        {
            return ReadPropertyResp(propertyID, index, timeoutsTolerated, errorsTolerated || !augmentErrorDetails, timeoutMs, retries, null);
        }

        public RespType ReadPropertyResp(PROPERTY_ID propertyID, uint retries)
        {
            return ReadPropertyResp(propertyID, -1, false, false, defaultTimeoutMs, retries, null);
        }
    }

    /// <summary>
    /// Event_State
    /// </summary>
    public class BACnetPropertyEventState : BACnetPropertyWithSingleValue
    {
        public BACnetPropertyEventState(BACnetDatatype value) : base(PROPERTY_ID.PROP_EVENT_STATE, value)
        {
        }

        public EVENT_STATE Value
        {
            get { return (EVENT_STATE)(value?.ToUInt() ?? (uint)EVENT_STATE.UNKNOWN); }
        }

        public EVENT_STATE enumeratedValue
        {
            get { return Value; }
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }

    /// <summary>
    /// Acked_Transitions: TO_OFFNORMAL, TO_FAULT, TO_NORMAL acknowledged
    /// </summary>
    public class BACnetPropertyAckedTransitions : BACnetPropertyWithSingleValue
    {
        public BACnetPropertyAckedTransitions(BACnetDatatype value) : base(PROPERTY_ID.PROP_ACKED_TRANSITIONS, value)
        {
        }

        bool Bit(int n)
        {
            BACnetDatatypeBitString b = value as BACnetDatatypeBitString;
            return b != null && n < b.bits.Length && b.bits[n];
        }

        public bool toOffNormal
        {
            get { return Bit(0); }
        }

        public bool toFault
        {
            get { return Bit(1); }
        }

        public bool toNormal
        {
            get { return Bit(2); }
        }
    }

    /// <summary>
    /// Event_Time_Stamps: the time stamps of the last TO_OFFNORMAL, TO_FAULT and TO_NORMAL transitions
    /// </summary>
    public class BACnetPropertyEventTimeStamps : BACnetPropertyTypeArray
    {
        public List<BACnetTimeStampChoice> timeStamps = new List<BACnetTimeStampChoice>();

        public BACnetPropertyEventTimeStamps(IEnumerable<BACnetDatatype> values) : base(PROPERTY_ID.PROP_EVENT_TIME_STAMPS, values)
        {
            foreach (BACnetDatatype v in values)
            {
                BACnetDatatypeRaw raw = v as BACnetDatatypeRaw;
                if (raw != null)
                {
                    BuildBufferBase b = new BuildBufferBase();
                    raw.Encode(b);
                    timeStamps.Add(BACnetTimeStampChoice.Decode(new BuildBufferBase(b.ToArray(), 0)));
                }
            }
        }

        public BACnetTimeStampChoice toOffNormal
        {
            get { return timeStamps.Count > 0 ? timeStamps[0] : null; }
        }

        public BACnetTimeStampChoice toFault
        {
            get { return timeStamps.Count > 1 ? timeStamps[1] : null; }
        }

        public BACnetTimeStampChoice toNormal
        {
            get { return timeStamps.Count > 2 ? timeStamps[2] : null; }
        }
    }

    /// <summary>
    /// COV_Increment
    /// </summary>
    public class BACnetPropertyCOVincrement : BACnetPropertyWithSingleValue
    {
        public BACnetPropertyCOVincrement(BACnetDatatype value) : base(PROPERTY_ID.PROP_COV_INCREMENT, value)
        {
        }

        public float ToReal()
        {
            return (value as BACnetDatatypeReal)?.value ?? (float)(value?.ToUInt() ?? 0);
        }
    }

    /// <summary>
    /// Active_COV_Subscriptions of the Device object: a list of BACnetCOVSubscription, kept as read
    /// </summary>
    public class BACnetPropertyActiveCOVsubscriptions : BACnetProperty
    {
        public BACnetPropertyActiveCOVsubscriptions(IEnumerable<BACnetDatatype> values) : base(PROPERTY_ID.PROP_ACTIVE_COV_SUBSCRIPTIONS, values)
        {
        }
    }

    public partial class BACnetProperty
    {
        /// <summary>
        /// The class of the event and COV properties (Event_State, Acked_Transitions, Event_Time_Stamps, COV_Increment,
        /// Active_COV_Subscriptions), or null for other properties
        /// </summary>
        internal static BACnetProperty EventAndCOVFactory(PROPERTY_ID propertyID, uint? arrayIndex, List<BACnetDatatype> values)
        {
            if (arrayIndex != null) return null;
            switch (propertyID)
            {
                case PROPERTY_ID.PROP_EVENT_STATE:
                    return values.Count == 1 ? new BACnetPropertyEventState(values[0]) : null;
                case PROPERTY_ID.PROP_ACKED_TRANSITIONS:
                    return values.Count == 1 ? new BACnetPropertyAckedTransitions(values[0]) : null;
                case PROPERTY_ID.PROP_EVENT_TIME_STAMPS:
                    return new BACnetPropertyEventTimeStamps(values);
                case PROPERTY_ID.PROP_COV_INCREMENT:
                    return values.Count == 1 ? new BACnetPropertyCOVincrement(values[0]) : null;
                case PROPERTY_ID.PROP_ACTIVE_COV_SUBSCRIPTIONS:
                    return new BACnetPropertyActiveCOVsubscriptions(values);
                default:
                    return null;
            }
        }

        public float ToReal()
        {
            BACnetDatatype v = GetBACnetApplicationData();
            return (v as BACnetDatatypeReal)?.value ?? (float)(v?.ToUInt() ?? 0);
        }
    }
}

// Objects as the COV and alarm diagnostics use them
namespace BACnetLibrary
{
    public partial class BACnetObjectWithPresentValue
    {
        static readonly OBJECT_TYPE[] withPresentValue =
        {
            OBJECT_TYPE.OBJECT_ANALOG_INPUT, OBJECT_TYPE.OBJECT_ANALOG_OUTPUT, OBJECT_TYPE.OBJECT_ANALOG_VALUE, OBJECT_TYPE.OBJECT_BINARY_INPUT,
            OBJECT_TYPE.OBJECT_BINARY_OUTPUT, OBJECT_TYPE.OBJECT_BINARY_VALUE, OBJECT_TYPE.OBJECT_MULTI_STATE_INPUT, OBJECT_TYPE.OBJECT_MULTI_STATE_OUTPUT,
            OBJECT_TYPE.OBJECT_MULTI_STATE_VALUE, OBJECT_TYPE.OBJECT_LOOP,
        };

        /// <summary>
        /// True for the object types with a Present_Value the diagnostics read and write (analog, binary, multi-state, loop)
        /// </summary>
        public static bool HasPresentValue(OBJECT_TYPE objectType)
        {
            return withPresentValue.Contains(objectType);
        }

        /// <summary>
        /// The device's object with this identifier (BACnetObject.Factory makes objects with a Present_Value of this class)
        /// </summary>
        public static new BACnetObjectWithPresentValue Factory(BACnetDevice device, BACnetDatatypeObjectIdentifier objectID)
        {
            BACnetObject bo = BACnetObject.Factory(device, objectID);
            BACnetObjectWithPresentValue pv = bo as BACnetObjectWithPresentValue;
            if (pv != null || bo == null) return pv;
            // an object made before it was known to have a Present_Value: replace it, keeping what was read
            pv = new BACnetObjectWithPresentValue(objectID);
            pv.propertyList = bo.propertyList;
            pv.parentDevice = device;
            if (device != null)
            {
                lock (device.listOfObjects)
                {
                    int i = device.listOfObjects.IndexOf(bo);
                    if (i >= 0) device.listOfObjects[i] = pv;
                }
            }
            return pv;
        }
    }

    public partial class BACnetObject
    {
        /// <summary>
        /// Whether a SubscribeCOV for the object's Present_Value was accepted (null: not tried)
        /// </summary>
        public bool? supportsCOVforPV;

        /// <summary>
        /// Whether diagnostics put back the properties they changed (Settings)
        /// </summary>
        public static bool restoreParametersAfterTest = true;

        public static bool isBinaryType(BACnetDatatypeObjectIdentifier objectID)
        {
            switch (objectID?.objectType)
            {
                case OBJECT_TYPE.OBJECT_BINARY_INPUT:
                case OBJECT_TYPE.OBJECT_BINARY_OUTPUT:
                case OBJECT_TYPE.OBJECT_BINARY_VALUE:
                    return true;
                default:
                    return false;
            }
        }

        public OBJECT_TYPE GetTypeBACnet()
        {
            return propObjectID.objectID.objectType;
        }

        /// <summary>
        /// True if an object of this type can have the property at this protocol revision
        /// </summary>
        public bool isPropertyPossible(PROPERTY_ID propertyID, uint protocolRevision)
        {
            return isPropertyPossible(propObjectID.objectID.objectType, propertyID, protocolRevision);
        }

        public bool couldHaveProperty(PROPERTY_ID propertyID)
        {
            return couldHaveProperty(propObjectID.objectID.objectType, propertyID);
        }

        /// <summary>
        /// Reads Time_Delay and Time_Delay_Normal (null if the object has none)
        /// </summary>
        public void MacroEstablishTimeDelays(out uint? timeDelay, out uint? timeDelayNormal)
        {
            timeDelay = ReadProperty(PROPERTY_ID.PROP_TIME_DELAY, -1, true)?.ToUInt();
            timeDelayNormal = ReadProperty(PROPERTY_ID.PROP_TIME_DELAY_NORMAL, -1, true)?.ToUInt();
        }

        public BACnetDatatype GetHighLimit()
        {
            return ReadProperty(PROPERTY_ID.PROP_HIGH_LIMIT, -1, true)?.GetBACnetApplicationData();
        }

        public BACnetDatatype GetLowLimit()
        {
            return ReadProperty(PROPERTY_ID.PROP_LOW_LIMIT, -1, true)?.GetBACnetApplicationData();
        }

        public BACnetDatatype GetDeadband()
        {
            return ReadProperty(PROPERTY_ID.PROP_DEADBAND, -1, true)?.GetBACnetApplicationData();
        }

        /// <summary>
        /// Places the object in alarm by writing its Present_Value (out of service first if it is an input): to its Alarm_Value
        /// (binary) or above its High_Limit (analog). The values changed are shelved for RestoreProperties. False if the
        /// object cannot be placed in alarm (no Alarm_Value / High_Limit, or a write refused).
        /// </summary>
        public bool MacroSetInAlarm(bool commandable)
        {
            BACnetDatatype alarmValue;
            if (isBinaryType(propObjectID.objectID))
            {
                alarmValue = ReadProperty(PROPERTY_ID.PROP_ALARM_VALUE, -1, true)?.GetBACnetApplicationData();
            }
            else
            {
                BACnetDatatypeReal high = GetHighLimit() as BACnetDatatypeReal;
                BACnetDatatypeReal deadband = GetDeadband() as BACnetDatatypeReal;
                alarmValue = high == null ? null : new BACnetDatatypeReal(high.value + 1 + (deadband?.value ?? 0));
            }
            if (alarmValue == null) return false;
            OBJECT_TYPE t = propObjectID.objectID.objectType;
            if (!commandable || t == OBJECT_TYPE.OBJECT_ANALOG_INPUT || t == OBJECT_TYPE.OBJECT_BINARY_INPUT || t == OBJECT_TYPE.OBJECT_MULTI_STATE_INPUT)
            {
                if (!PushProperty(new BACnetPropertyOutOfService(true))) return false;
            }
            return PushProperty(new BACnetPropertyWithSingleValue(PROPERTY_ID.PROP_PRESENT_VALUE, alarmValue));
        }

        /// <summary>
        /// True if Acked_Transitions shows a transition not yet acknowledged
        /// </summary>
        public bool MacroHasUnackedEvent()
        {
            BACnetDatatypeBitString acked = ReadProperty(PROPERTY_ID.PROP_ACKED_TRANSITIONS, -1, true)?.GetBACnetApplicationData() as BACnetDatatypeBitString;
            return acked != null && acked.bits.Take(3).Any(b => !b);
        }
    }

    public partial class BACnetProperty
    {
        /// <summary>
        /// Bit n of a bit string value (false if there is no such bit)
        /// </summary>
        public bool ToBool(int bit)
        {
            BACnetDatatypeBitString b = GetBACnetApplicationData() as BACnetDatatypeBitString;
            return b != null && bit < b.bits.Length && b.bits[bit];
        }
    }
}

// Values, objects and waits as the COV and alarm diagnostics use them (continued)
namespace BACnetLibrary
{
    public partial class BACnetDatatypeBinaryPV
    {
        public BACnetDatatypeBinaryPV(BACnetDatatypeBinaryPV other) : base(other?.value ?? 0)
        {
        }

        /// <summary>
        /// Active becomes inactive and the other way round
        /// </summary>
        public void Invert()
        {
            value = value == 0 ? 1u : 0u;
        }
    }

    public abstract partial class BACnetDatatype
    {
        static double NumberOf(BACnetDatatype a)
        {
            if (a is BACnetDatatypeReal r) return r.value;
            if (a is BACnetDatatypeDouble d) return d.value;
            if (a is BACnetDatatypeSigned si) return si.value;
            if (a is BACnetDatatypeUnsigned u) return u.value;
            throw new ProgrammingException("m3103 - Not a number: " + a?.GetType().Name);
        }

        public static BACnetDatatype operator -(BACnetDatatype a, BACnetDatatype b)
        {
            return new BACnetDatatypeReal((float)(NumberOf(a) - NumberOf(b)));
        }

        public static BACnetDatatype operator +(BACnetDatatype a, BACnetDatatype b)
        {
            return new BACnetDatatypeReal((float)(NumberOf(a) + NumberOf(b)));
        }

        public static BACnetDatatype operator /(BACnetDatatype a, double b)
        {
            return new BACnetDatatypeReal((float)(NumberOf(a) / b));
        }

        public BACnetDatatype BACnetDatatypeDivide(double divisor)
        {
            return new BACnetDatatypeReal((float)(NumberOf(this) / divisor));
        }

        public BACnetDatatype BACnetDatatypeMultiply(double factor)
        {
            return new BACnetDatatypeReal((float)(NumberOf(this) * factor));
        }

        /// <summary>
        /// A number formatted (e.g. "F1"); other values as ToString()
        /// </summary>
        public string ToString(string format)
        {
            if (this is BACnetDatatypeReal || this is BACnetDatatypeDouble || this is BACnetDatatypeSigned || this is BACnetDatatypeUnsigned)
            {
                return NumberOf(this).ToString(format);
            }
            return ToString();
        }

        public float ToReal()
        {
            return (float)NumberOf(this);
        }

        /// <summary>
        /// A number that differs from this one by less than delta (half of it): a change a COV_Increment of delta must not report
        /// </summary>
        public BACnetDatatype CreateUniqueDataDeltaLess(float delta)
        {
            return new BACnetDatatypeReal((float)(NumberOf(this) + delta / 2));
        }

        /// <summary>
        /// A number that differs from this one by more than delta (one and a half of it): a change a COV_Increment of delta must report
        /// </summary>
        public BACnetDatatype CreateUniqueDataDeltaMore(float delta)
        {
            return new BACnetDatatypeReal((float)(NumberOf(this) + delta * 1.5 + 0.1));
        }
    }

    /// <summary>
    /// A Present_Value that is a REAL
    /// </summary>
    public class BACnetPropertyPresentValueReal : BACnetPropertyWithSingleValue
    {
        public BACnetPropertyPresentValueReal(BACnetDatatype value) : base(PROPERTY_ID.PROP_PRESENT_VALUE, value)
        {
        }
    }

    /// <summary>
    /// Limit_Enable: LOW_LIMIT_ENABLE, HIGH_LIMIT_ENABLE
    /// </summary>
    public class BACnetPropertyLimitEnable : BACnetPropertyWithSingleValue
    {
        public BACnetPropertyLimitEnable(bool lowLimitEnable, bool highLimitEnable)
            : base(PROPERTY_ID.PROP_LIMIT_ENABLE, new BACnetDatatypeBitString(new[] { lowLimitEnable, highLimitEnable }))
        {
        }
    }

    public partial class BACnetDevice
    {
        /// <summary>
        /// Does Protocol_Object_Types_Supported claim the object type? false if it cannot be read
        /// </summary>
        public bool ConfirmObjectTypesSupported(OBJECT_TYPE objectType)
        {
            return ConfirmObjectTypesSupportedRead() && propertyObjectTypesSupported.GetObjectType(objectType);
        }
    }

    public partial class BACnetObject
    {
        public BACnetProperty ReadProperty(PROPERTY_ID propertyID, int index, bool timeoutsTolerated, uint retries)
        {
            return ReadPropertyResp(propertyID, index, timeoutsTolerated, true, retries, BACnetNode.defaultTimeoutMs, null).GetBACnetProperty();
        }

        public BACnetProperty ReadProperty(PROPERTY_ID propertyID, int index)
        {
            return ReadProperty(propertyID, index, true);
        }

        /// <summary>
        /// As ReadProperty(propertyID, index, timeoutsTolerated, retries, errorTag), the latency measured on the stopwatch if given
        /// </summary>
        public BACnetProperty ReadProperty(PROPERTY_ID propertyID, int index, bool timeoutsTolerated, uint retries, string errorTag, System.Diagnostics.Stopwatch latencyStopwatch)
        {
            if (latencyStopwatch == null)
            {
                return ReadProperty(propertyID, index, timeoutsTolerated, retries, errorTag);
            }
            return ReadPropertyResp(propertyID, index, timeoutsTolerated, true, retries, BACnetNode.defaultTimeoutMs, latencyStopwatch).GetBACnetProperty();
        }

        public RespType ReadPropertyResp(PROPERTY_ID propertyID, int index, bool timeoutsTolerated, bool errorsTolerated, uint retries, uint timeoutMs)
        {
            return ReadPropertyResp(propertyID, index, timeoutsTolerated, errorsTolerated, retries, timeoutMs, null);
        }

        /// <summary>
        /// The Present_Value read now (null if none came)
        /// </summary>
        public BACnetProperty ReadPropertyPresentValue()
        {
            return ReadProperty(PROPERTY_ID.PROP_PRESENT_VALUE, -1, true);
        }

        /// <summary>
        /// ShelveProperty without an error tag
        /// </summary>
        public BACnetProperty ShelveProperty(PROPERTY_ID propertyID, bool timeoutsTolerated)
        {
            return ShelveProperty(propertyID, timeoutsTolerated, "tpde03101");
        }

        public bool PushProperty(PROPERTY_ID propertyID, bool value)
        {
            return PushProperty(propertyID, value, false);
        }

        public bool PushProperty(PROPERTY_ID propertyID, uint value)
        {
            return PushProperty(new BACnetPropertyWithSingleValue(propertyID, new BACnetDatatypeUnsigned(value)));
        }

        /// <summary>
        /// Present_Value without priority (a non-commandable object)
        /// </summary>
        public RespType WritePresentValue(BACnetDatatype value)
        {
            return WritePresentValue(value, 0);
        }

        /// <summary>
        /// A binary Present_Value: active or inactive
        /// </summary>
        public RespType WritePresentValue(bool active, int priority = 0)
        {
            return WritePresentValue(new BACnetDatatypeBinaryPV(active), priority);
        }

        /// <summary>
        /// Writes the property; requireCommandable writes it at priority 8 (the diagnostics' priority for commandable properties)
        /// </summary>
        public RespType WriteProperty(PROPERTY_ID propertyID, BACnetProperty value, bool requireCommandable)
        {
            return WriteProperty(propertyID, value, requireCommandable ? (int?)8 : null, -1, false, true);
        }

        public RespType WriteProperty(PROPERTY_ID propertyID, BACnetProperty value, int? priority, int arrayIndex, bool timeoutsTolerated)
        {
            return WriteProperty(propertyID, value, priority, arrayIndex, timeoutsTolerated, true);
        }

        /// <summary>
        /// Writes the property (requireCommandable: at priority 8) and stores it in the object unless ignoreObjectMemory; true if
        /// the device accepted it. barfAtEnd: a refusal is reported to the protocol log.
        /// </summary>
        public bool WriteProperty(BACnetProperty property, bool requireCommandable = false, bool ignoreObjectMemory = false, uint invokeID = 0, bool barfAtEnd = true)
        {
            RespType rt = WritePropertyResp(property, requireCommandable ? 8 : 0);
            bool ok = rt is RespTypeSimpleAck;
            if (ok && !ignoreObjectMemory)
            {
                EstablishPropertyWithUpdate(property);
            }
            if (!ok && barfAtEnd)
            {
                Reporters.Reports.MessageProtocol("m3104 - Write of " + property.ToStringWithName() + " to " + this + ": " + rt);
            }
            return ok;
        }
    }

    public partial class PacketQueue
    {
        /// <summary>
        /// The next request of the kind expected (a confirmed or unconfirmed service) from filterNode (null: anyone); other
        /// requests stay queued. On timeout a ReqTypeTimeout (or TimeoutException if not tolerated).
        /// </summary>
        public ReqType WaitForRequest(uint timeout, bool timeoutTolerated, bool badDecodeTolerated, bool errorsTolerated, BACnetNode filterNode,
            APDUUnconfirmedService.UNCONFIRMED_SERVICE? expectedUnconfirmedService, APDUConfirmedService.CONFIRMED_SERVICE? expectedConfirmedService = null)
        {
            ExchangeType x = Take(timeout, e =>
            {
                if (!(e is ReqType) || !FromNode(e, filterNode)) return false;
                MessageType m = e.GetBACnetAPDU();
                if (expectedConfirmedService != null) return (m as APDUConfirmedService)?.serviceChoice == expectedConfirmedService;
                if (expectedUnconfirmedService != null) return (m as APDUUnconfirmedService)?.serviceChoice == expectedUnconfirmedService;
                return true;
            });
            if (x != null) return (ReqType)x;
            if (!timeoutTolerated) throw new TimeoutException(name + ": no request within " + timeout + " ms");
            return new ReqTypeTimeout();
        }
    }
}

// Recipient lists
namespace BACnetLibrary
{
    public partial class BACnetPropertyRecipientList
    {
        /// <summary>
        /// The destinations of the list
        /// </summary>
        public List<BACnetDestination> Values
        {
            get { return values.OfType<BACnetDestination>().ToList(); }
        }
    }

    public partial class BACnetAddress
    {
        /// <summary>
        /// A BACnet/IP address: the network number and the IP end point as the MAC
        /// </summary>
        public BACnetAddress(ushort networkNumber, myIPEndPoint ipEndPoint) : this(networkNumber, new BACnetMACaddressIPEP(ipEndPoint))
        {
        }
    }
}

// The services a device's settings say it executes
namespace BACnetLibrary
{
    /// <summary>
    /// A service of the device's BIBB profile (Device Settings): whether the device should execute it or initiate it
    /// </summary>
    public class BIBBservice
    {
        public SERVICES_SUPPORTED service;
        public bool execute;
        public bool initiate;
        public string comment;
        /// <summary>
        /// The last protocol revision that requires this service for its BIBB (null: all)
        /// </summary>
        public uint? lastRevision;

        public BIBBservice(SERVICES_SUPPORTED service, bool execute, bool initiate, string comment = null)
        {
            this.service = service;
            this.execute = execute;
            this.initiate = initiate;
            this.comment = comment;
        }

        public override string ToString()
        {
            return service + (execute ? " execute" : "") + (initiate ? " initiate" : "");
        }
    }

    public partial class BACnetNodeParameters
    {
        /// <summary>
        /// The services of the device profile the user configured for the device (Device Settings), less those its BIBBs no longer
        /// require at protocolRevision (0: unknown, all kept); empty if no profile is set
        /// </summary>
        public List<BIBBservice> MakeServicesConfiguredList(uint protocolRevision)
        {
            List<BIBBservice> services = new List<BIBBservice>();
            if (BACnetProfile == null)
            {
                return services;
            }
            foreach (BIBBitem b in BACnetProfile.bibbItemList)
            {
                services.AddRange(b.bibbServices.FindAll(s => s.lastRevision == null || protocolRevision == 0 || protocolRevision <= s.lastRevision));
            }
            return services;
        }
    }
}
