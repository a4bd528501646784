using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibrary;
using static BACnetLibrary.BACnetEnums;

// The object-level requests of the object-model diagnostics: reads that give a value, shelving and restoring
// properties, list element services, ReadRange, and the device's time synchronization.
namespace BACnetLibrary
{
    public partial class BACnetObject
    {
        /// <summary>
        /// Properties written with PushProperty and not yet put back with RestoreProperties (the original values are shelved)
        /// </summary>
        readonly List<PROPERTY_ID> pushedProperties = new List<PROPERTY_ID>();

        /// <summary>
        /// ReadProperty of this object (index -1: the whole value); log / sendLogMessage: whether the diagnostics log it
        /// (the library logs nothing itself); responseTimeoutMs: how long to wait for the reply
        /// </summary>
        public RespType ReadPropertyResp(PROPERTY_ID propertyID, int index = -1, bool timeoutsTolerated = false, bool log = false, bool sendLogMessage = true,
            uint responseTimeoutMs = BACnetNode.defaultTimeoutMs, bool alsoLogResult = false, bool isPDUerrorExpected = false)
        {
            return ReadPropertyResp(propertyID, index, timeoutsTolerated, true, 3, responseTimeoutMs, null);
        }

        /// <summary>
        /// The value of the property (whole value), ExceptionDiagFail with the tag if the device did not give one
        /// </summary>
        public BACnetProperty ReadProperty(PROPERTY_ID propertyID, string errorTag)
        {
            return ReadProperty(propertyID, -1, true, 3, errorTag);
        }

        /// <summary>
        /// The Present_Value as read now; ExceptionDiagFail if it cannot be read
        /// </summary>
        public BACnetDatatype ReadPresentValue()
        {
            return ReadProperty(PROPERTY_ID.PROP_PRESENT_VALUE, -1, true, 3, "m2994").GetBACnetApplicationData();
        }

        /// <summary>
        /// The first value of the property as read now; ExceptionDiagFail if it cannot be read
        /// </summary>
        public BACnetDatatype ReadBACnetData(PROPERTY_ID propertyID)
        {
            BACnetDatatype d = ReadProperty(propertyID, -1, true, 3, "m2996").GetBACnetApplicationData();
            // Status_Flags is rewrapped so callers get its four flags by name; any other value
            // comes back as read.
            if (propertyID == PROPERTY_ID.PROP_STATUS_FLAGS && d is BACnetDatatypeBitString bits)
            {
                return new BACnetStatusFlags(bits.ContentBytes());
            }
            return d;
        }

        /// <summary>
        /// A Boolean property as read now; ExceptionDiagFail if it cannot be read or is not a Boolean
        /// </summary>
        public bool ReadPropertyBool(PROPERTY_ID propertyID)
        {
            // A value of another type gives null here and so the exception below.
            BACnetDatatypeBoolean b = ReadProperty(propertyID, -1, true, 3, "m2997").GetBACnetApplicationData() as BACnetDatatypeBoolean;
            if (b == null)
            {
                throw new ExceptionDiagFail("m2997 - " + this + "." + propertyID + " is not a Boolean");
            }
            return b.value;
        }

        /// <summary>
        /// Reads the property, keeps the value to put back with RestoreProperties, and returns it (as its own property class where
        /// there is one); ExceptionDiagFail with the tag if it cannot be read
        /// </summary>
        public BACnetProperty ShelveProperty(PROPERTY_ID propertyID, bool timeoutsTolerated, string errorTag)
        {
            BACnetProperty bp = ReadProperty(propertyID, -1, timeoutsTolerated, 3, errorTag);
            lock (shelvedProperties)
            {
                // Only the first shelving of a property is kept. After several pushes the restore
                // writes back the value from before the first one, not an intermediate one.
                if (!shelvedProperties.Any(p => p.propertyID == propertyID))
                {
                    shelvedProperties.Add(bp);
                }
            }
            return Typed(bp);
        }

        static BACnetProperty Typed(BACnetProperty bp)
        {
            BACnetDatatype v = bp.GetBACnetApplicationData();
            // Only these four properties get a class of their own; any other property comes back
            // as read. Priority_Array takes all values, the others only the first.
            switch (bp.propertyID)
            {
                case PROPERTY_ID.PROP_RELIABILITY:
                    return new BACnetPropertyReliability(v);
                case PROPERTY_ID.PROP_PRESENT_VALUE:
                    return new BACnetPropertyPresentValue(v);
                case PROPERTY_ID.PROP_OUT_OF_SERVICE:
                    return new BACnetPropertyOutOfService(v);
                case PROPERTY_ID.PROP_PRIORITY_ARRAY:
                    return new BACnetPropertyPriorityArray(bp.values);
            }
            return bp;
        }

        /// <summary>
        /// Shelves the property's value, then writes the new one (priority 0: none). The original goes back with RestoreProperties.
        /// </summary>
        public RespType PushPropertyResponse(BACnetProperty property, int priority = 0)
        {
            PROPERTY_ID pid = property.propertyID.Value;
            // If the read gives no property, nothing is shelved but the write below still goes,
            // and RestoreProperties then has nothing to put back for it.
            if (ReadPropertyResp(pid, -1, true, true).GetBACnetProperty() is BACnetProperty original)
            {
                lock (shelvedProperties)
                {
                    // Same rule as in ShelveProperty: an earlier shelved value wins over this
                    // read.
                    if (!shelvedProperties.Any(p => p.propertyID == pid))
                    {
                        shelvedProperties.Add(original);
                    }
                }
            }
            RespType rt = WritePropertyResp(property, priority);
            // Only an accepted write is recorded, and a property appears at most once however
            // often it is pushed.
            if (rt is RespTypeSimpleAck && !pushedProperties.Contains(pid))
            {
                pushedProperties.Add(pid);
            }
            return rt;
        }

        /// <summary>
        /// PushPropertyResponse; true if the device accepted the write
        /// </summary>
        public bool PushProperty(BACnetProperty property)
        {
            return PushPropertyResponse(property) is RespTypeSimpleAck;
        }

        /// <summary>
        /// PushProperty of a Boolean (Out_Of_Service ...); timeoutsTolerated: a timeout is not worth a log line
        /// </summary>
        public bool PushProperty(PROPERTY_ID propertyID, bool value, bool timeoutsTolerated)
        {
            return PushProperty(new BACnetPropertyWithSingleValue(propertyID, new BACnetDatatypeBoolean(value)));
        }

        /// <summary>
        /// Writes back every shelved value, the last shelved first (a commandable Present_Value is relinquished instead: its
        /// priority array holds the original); the shelf is empty afterwards. False if a write was refused.
        /// </summary>
        public bool RestoreProperties()
        {
            List<BACnetProperty> shelf;
            lock (shelvedProperties)
            {
                // The shelf is copied and emptied under the lock, and the device writes then run
                // outside it. A property shelved from another thread during the writes lands in
                // the emptied shelf and waits for the next restore.
                shelf = new List<BACnetProperty>(shelvedProperties);
                shelvedProperties.Clear();
            }
            bool ok = true;
            // Values go back in the reverse order of shelving, so a property shelved after another
            // (say Present_Value after Out_Of_Service) is put back while the earlier one still has
            // its changed value.
            shelf.Reverse();
            foreach (BACnetProperty bp in shelf)
            {
                PROPERTY_ID pid = bp.propertyID.Value;
                // A Present_Value is not written back when FindProperty finds a Priority_Array. A
                // write without a priority would be a command of its own on such an object.
                if (pid == PROPERTY_ID.PROP_PRESENT_VALUE && FindProperty(PROPERTY_ID.PROP_PRIORITY_ARRAY) != null)
                {
                    continue;
                }
                // The value goes back whole (no array index), on a fresh list so the written
                // property does not share the shelved one's list.
                BACnetProperty back = BACnetProperty.Factory(pid, null, new List<BACnetDatatype>(bp.values));
                // The loop does not stop at a refused write, so every other shelved value still
                // gets its write; one refusal is enough to make the result false.
                ok &= WritePropertyResp(back) is RespTypeSimpleAck;
            }
            // The pushed list is emptied even when a write was refused, as the shelf was above.
            pushedProperties.Clear();
            return ok;
        }

        /// <summary>
        /// WriteProperty of the Present_Value; priority null: none; the value is not stored
        /// </summary>
        public RespType WritePresentValue(BACnetDatatype value, int? priority, bool timeoutsTolerated, bool errorsTolerated = false, uint retries = 3)
        {
            // A null priority is sent as 0, which means no priority.
            return WriteProperty(PROPERTY_ID.PROP_PRESENT_VALUE, value, priority ?? 0, -1, timeoutsTolerated, errorsTolerated, retries, false);
        }

        /// <summary>
        /// Relinquishes the command at priority (writes Null there)
        /// </summary>
        public RespType Relinquish(int priority)
        {
            // Timeouts and error replies are both tolerated here.
            return WritePresentValue(new BACnetDatatypeNull(), priority, true, true);
        }

        /// <summary>
        /// The Priority_Array as read now, null if it cannot be read
        /// </summary>
        public BACnetPropertyPriorityArray ReadPriorityArray()
        {
            BACnetProperty bp = ReadProperty(PROPERTY_ID.PROP_PRIORITY_ARRAY, -1, true);
            // A failed read gives null here rather than an exception.
            return bp == null ? null : new BACnetPropertyPriorityArray(bp.values);
        }

        /// <summary>
        /// AddListElement-Request (clause 15.1): objectIdentifier [0], propertyIdentifier [1], listOfElements [3]
        /// </summary>
        public RespType AddListElement(PROPERTY_ID propertyID, params BACnetDatatype[] elements)
        {
            return SendToDevice(APDUConfirmedService.CONFIRMED_SERVICE.ADD_LIST_ELEMENT, ListElementRequest(propertyID, elements));
        }

        /// <summary>
        /// RemoveListElement-Request (clause 15.2), the same parameters as AddListElement
        /// </summary>
        public RespType RemoveListElement(PROPERTY_ID propertyID, params BACnetDatatype[] elements)
        {
            return SendToDevice(APDUConfirmedService.CONFIRMED_SERVICE.REMOVE_LIST_ELEMENT, ListElementRequest(propertyID, elements));
        }

        public BuildBufferBase ListElementRequest(PROPERTY_ID propertyID, BACnetDatatype[] elements)
        {
            BuildBufferBase b = new BuildBufferBase();
            propObjectID.objectID.EncodeContext(b, 0);
            BACnetDatatype.EncodeContextEnumerated(b, 1, (uint)propertyID);
            // Elements go application tagged between the [3] opening and closing tags. An empty
            // elements array still sends the empty brackets.
            BACnetTag.EncodeOpening(b, 3);
            foreach (BACnetDatatype e in elements)
            {
                e.Encode(b);
            }
            BACnetTag.EncodeClosing(b, 3);
            return b;
        }

        /// <summary>
        /// ReadRange without a range (all items), of an array element if arrayIndex is given
        /// </summary>
        public RespType ReadRange(PROPERTY_ID propertyID, uint? arrayIndex, bool timeoutsTolerated = false, bool errorsTolerated = false, bool alsoLogResult = false)
        {
            // With no reference time, no range is encoded and the device returns all items.
            return SendToDevice(APDUConfirmedService.CONFIRMED_SERVICE.READ_RANGE, ReadRangeRequest(propertyID, arrayIndex, null, 0));
        }

        /// <summary>
        /// ReadRange by time: count items from referenceTime (a negative count reads backwards)
        /// </summary>
        public RespType ReadRange(PROPERTY_ID propertyID, BACnetDateTime referenceTime, int count, bool timeoutsTolerated = false)
        {
            return SendToDevice(APDUConfirmedService.CONFIRMED_SERVICE.READ_RANGE, ReadRangeRequest(propertyID, null, referenceTime, count));
        }

        /// <summary>
        /// ReadRange-Request (clause 15.8): objectIdentifier [0], propertyIdentifier [1], propertyArrayIndex [2] OPTIONAL,
        /// range: byTime [7] { referenceTime, count } OPTIONAL
        /// </summary>
        public BuildBufferBase ReadRangeRequest(PROPERTY_ID propertyID, uint? arrayIndex, BACnetDateTime referenceTime, int count)
        {
            BuildBufferBase b = new BuildBufferBase();
            propObjectID.objectID.EncodeContext(b, 0);
            BACnetDatatype.EncodeContextEnumerated(b, 1, (uint)propertyID);
            // Optional parameters are sent only when given; tags must stay in the order 0, 1, 2,
            // 7.
            if (arrayIndex != null)
            {
                BACnetDatatype.EncodeContextUnsigned(b, 2, arrayIndex.Value);
            }
            if (referenceTime != null)
            {
                // byTime holds the reference Date and Time, then the count as a Signed.
                BACnetTag.EncodeOpening(b, 7);
                referenceTime.Encode(b);
                new BACnetDatatypeSigned(count).Encode(b);
                BACnetTag.EncodeClosing(b, 7);
            }
            return b;
        }
    }

    public partial class BACnetDevice
    {
        /// <summary>
        /// The property of the Device object as read now, null if the device did not give it
        /// </summary>
        public BACnetProperty ReadProperty(PROPERTY_ID propertyID, bool timeoutsTolerated = false)
        {
            // Null as well when the device has no Device object.
            return bacnetDeviceObject?.ReadProperty(propertyID, -1, timeoutsTolerated);
        }

        /// <summary>
        /// TimeSynchronization-Request (clause 16.10) to the device, with the local date and time given
        /// </summary>
        public void SetTimeLocal(DateTime localTime)
        {
            BACnetManager mgr = bacnetManager;
            // Without a manager nothing is sent and nothing is reported.
            if (mgr == null) return;
            BuildBufferBase b = new BuildBufferBase();
            // Date before Time, both application tagged, as the request defines.
            new BACnetDate(localTime).Encode(b);
            new BACnetTime(localTime).Encode(b);
            APDUUnconfirmedServiceRequestOther req = new APDUUnconfirmedServiceRequestOther(APDUUnconfirmedService.UNCONFIRMED_SERVICE.TIME_SYNCHRONIZATION, b.ToArray());
            mgr.Send(bacnetRoute, OutgoingMessages.Build(req, bacnetRoute.destinationAddressForNPCI, false));
        }

        /// <summary>
        /// DeviceCommunicationControl-Request (clause 16.1): timeDuration [0] minutes OPTIONAL, enable-disable [1], password [2] OPTIONAL
        /// </summary>
        public RespType DeviceCommunicationControl(COMMUNICATION_ENABLE_DISABLE enableDisable, int? durationMinutes = null, string password = null)
        {
            BuildBufferBase b = new BuildBufferBase();
            // A null duration is left out; the tags must stay in the order 0, 1, 2.
            if (durationMinutes != null)
            {
                BACnetDatatype.EncodeContextUnsigned(b, 0, (uint)durationMinutes.Value);
            }
            BACnetDatatype.EncodeContextEnumerated(b, 1, (uint)enableDisable);
            // Only a null password is left out; an empty string is sent.
            if (password != null)
            {
                new BACnetDatatypeCharacterString(password).EncodeContext(b, 2);
            }
            return SendConfirmedRequestResp(APDUConfirmedService.CONFIRMED_SERVICE.DEVICE_COMMUNICATION_CONTROL, b.ToArray());
        }

        /// <summary>
        /// ReinitializeDevice-Request (clause 16.4): reinitializedStateOfDevice [0], password [1] OPTIONAL
        /// </summary>
        public RespType ReinitializeDevice(REINITIALIZED_STATE state, string password = null)
        {
            BuildBufferBase b = new BuildBufferBase();
            BACnetDatatype.EncodeContextEnumerated(b, 0, (uint)state);
            if (password != null)
            {
                new BACnetDatatypeCharacterString(password).EncodeContext(b, 1);
            }
            return SendConfirmedRequestResp(APDUConfirmedService.CONFIRMED_SERVICE.REINITIALIZE_DEVICE, b.ToArray());
        }
    }

    /// <summary>
    /// Present_Value as a property of its own (what ShelveProperty gives for it)
    /// </summary>
    public class BACnetPropertyPresentValue : BACnetPropertyWithSingleValue
    {
        public BACnetPropertyPresentValue(BACnetDatatype value) : base(PROPERTY_ID.PROP_PRESENT_VALUE, value)
        {
        }
    }

    /// <summary>
    /// Out_Of_Service as a property of its own
    /// </summary>
    public class BACnetPropertyOutOfService : BACnetPropertyWithSingleValue
    {
        public BACnetPropertyOutOfService(bool value) : base(PROPERTY_ID.PROP_OUT_OF_SERVICE, new BACnetDatatypeBoolean(value))
        {
        }

        public BACnetPropertyOutOfService(BACnetDatatype value) : base(PROPERTY_ID.PROP_OUT_OF_SERVICE, value)
        {
        }
    }

    /// <summary>
    /// The Status_Flags bit string with its four flags by name
    /// </summary>
    public class BACnetStatusFlags : BACnetDatatypeBitString
    {
        public BACnetStatusFlags(byte[] content) : base(content)
        {
        }

        /// <summary>
        /// The bit order is in_alarm, fault, overridden, out_of_service, as in BACnetStatusFlags.
        /// </summary>
        public BACnetStatusFlags(bool inAlarm, bool fault, bool overridden, bool outOfService) : base(new[] { inAlarm, fault, overridden, outOfService })
        {
        }

        public bool inAlarm
        {
            get { return Bit(0); }
        }

        public bool fault
        {
            get { return Bit(1); }
        }

        public bool overridden
        {
            get { return Bit(2); }
        }

        public bool outOfService
        {
            get { return Bit(3); }
        }

        bool Bit(int n)
        {
            byte[] c = ContentBytes();
            // Content octet 0 holds the count of unused bits, so flag n sits in octet 1 + n / 8
            // with the most significant bit first. For outOfService (n = 3) that is octet 1 and
            // mask 0x10. A string too short for the flag reads as false.
            return c.Length > 1 + n / 8 && (c[1 + n / 8] & (0x80 >> (n % 8))) != 0;
        }
    }
}

namespace BACnetLibrary
{
    /// <summary>
    /// TimeSynchronization-Request (clause 16.10): time (Date then Time, application tagged)
    /// </summary>
    public class APDUUnconfirmedServiceRequestTimeSynch : APDUUnconfirmedServiceRequest
    {
        public BACnetDatatypeDate date;
        public BACnetDatatypeTime time;

        public APDUUnconfirmedServiceRequestTimeSynch()
        {
        }

        public APDUUnconfirmedServiceRequestTimeSynch(DateTime localTime)
        {
            date = new BACnetDate(localTime);
            time = new BACnetTime(localTime);
        }

        public override APDUUnconfirmedService.UNCONFIRMED_SERVICE serviceChoice
        {
            get { return APDUUnconfirmedService.UNCONFIRMED_SERVICE.TIME_SYNCHRONIZATION; }
        }

        protected override void EncodeServiceRequest(BuildBufferBase bbuf)
        {
            // Date must come before Time.
            date.Encode(bbuf);
            time.Encode(bbuf);
        }
    }

    public partial class BACnetOutPacket
    {
        /// <summary>
        /// A packet along route that carries the message as it is (an unconfirmed request such as a TimeSynchronization)
        /// </summary>
        public BACnetOutPacket(BACnetRoute route, MessageTypeApp message) : this(route)
        {
            bacnetMessage = message;
        }
    }

    public partial class BACnetTime
    {
        /// <summary>
        /// Moves this time on by the seconds (wrapping at midnight)
        /// </summary>
        public void AddSeconds(int seconds)
        {
            // hundredths * 10 turns hundredths into milliseconds. Whole seconds never change the
            // hundredths, so they are not written back.
            TimeSpan t = new TimeSpan(0, hour, minute, second, hundredths * 10).Add(TimeSpan.FromSeconds(seconds));
            // TimeSpan.Hours leaves out whole days, so 23:59:50 plus 20 s gives 00:00:10. The
            // outer modulo keeps the hour in 0..23.
            hour = (byte)(((t.Hours % 24) + 24) % 24);
            minute = (byte)t.Minutes;
            second = (byte)t.Seconds;
        }

        /// <summary>
        /// Seconds from midnight (hundredths as a fraction)
        /// </summary>
        public double SecondsOfDay
        {
            // For example, 01:02:03.45 gives 3723.45.
            get { return hour * 3600 + minute * 60 + second + hundredths / 100.0; }
        }
    }

    /// <summary>
    /// Local_Time of a Device object
    /// </summary>
    public class BACnetPropertyLocalTime : BACnetPropertyWithSingleValue
    {
        public BACnetPropertyLocalTime(BACnetDatatype value) : base(PROPERTY_ID.PROP_LOCAL_TIME, value)
        {
        }

        /// <summary>
        /// Whether the time is within toleranceSeconds of other
        /// </summary>
        public bool Equals(BACnetDatatypeTime other, int toleranceSeconds)
        {
            BACnetDatatypeTime mine = GetBACnetApplicationData() as BACnetDatatypeTime;
            if (mine == null || other == null) return false;
            // The difference is taken within one day: 23:59:59 and 00:00:01 are 86398 s apart
            // here, not 2.
            double a = mine.hour * 3600 + mine.minute * 60 + mine.second + mine.hundredths / 100.0;
            double b = other.hour * 3600 + other.minute * 60 + other.second + other.hundredths / 100.0;
            // The tolerance is inclusive: 5 s apart with toleranceSeconds 5 counts as equal.
            return Math.Abs(a - b) <= toleranceSeconds;
        }
    }

    /// <summary>
    /// Enable of a Trend Log
    /// </summary>
    public class BACnetPropertyEnable : BACnetPropertyWithSingleValue
    {
        public BACnetPropertyEnable(bool value) : base(PROPERTY_ID.PROP_ENABLE, new BACnetDatatypeBoolean(value))
        {
        }
    }

    /// <summary>
    /// Property_List of an object: the property identifiers (Enumerated) it has
    /// </summary>
    public class BACnetPropertyPropertyList : BACnetPropertyTypeArray
    {
        public BACnetPropertyPropertyList(IEnumerable<BACnetDatatype> values) : base(PROPERTY_ID.PROP_PROPERTY_LIST, values)
        {
        }

        public List<PROPERTY_ID> propertyIDs
        {
            // Values with no unsigned form are dropped from the list.
            get { return values.Select(v => v.ToUInt()).Where(u => u != null).Select(u => (PROPERTY_ID)u.Value).ToList(); }
        }

        /// <summary>
        /// The property identifiers (as propertyIDs)
        /// </summary>
        public List<PROPERTY_ID> Values
        {
            get { return propertyIDs; }
        }
    }

    public partial class RespTypeErrorPDU
    {
        public bool Equals(MessageTypeApp.ERROR_CLASS errorClass, MessageTypeApp.ERROR_CODE errorCode)
        {
            return this.errorClass == errorClass && this.errorCode == errorCode;
        }
    }

    public abstract partial class BACnetDatatype
    {
        /// <summary>
        /// A Boolean's value, an Enumerated / Unsigned other than 0 (active), else false
        /// </summary>
        public bool ToBool()
        {
            // A Boolean gives its own value; anything else counts as true only if it has a number
            // other than 0.
            if (this is BACnetDatatypeBoolean b) return b.value;
            uint? u = ToUInt();
            return u != null && u.Value != 0;
        }

        /// <summary>
        /// A copy of this value that differs from it (a string with a suffix, a number one more, a Boolean negated ...)
        /// </summary>
        public virtual BACnetDatatype CloneUnique()
        {
            switch (this)
            {
                case BACnetDatatypeCharacterString cs:
                    // The string always grows, so the copy differs from the original whatever the
                    // suffix; the suffix is the current ticks modulo 100000.
                    return new BACnetDatatypeCharacterString(cs.value + " " + (DateTime.Now.Ticks % 100000));
                case BACnetDatatypeBoolean bo:
                    return new BACnetDatatypeBoolean(!bo.value);
                case BACnetDatatypeReal r:
                    return new BACnetDatatypeReal(r.value + 1);
                case BACnetDatatypeEnumerated en:
                    // Any non-zero Enumerated becomes 0, and 0 becomes 1.
                    return new BACnetDatatypeEnumerated(en.value == 0 ? 1u : 0u);
                case BACnetDatatypeUnsigned un:
                    return new BACnetDatatypeUnsigned(un.value + 1);
                case BACnetDatatypeSigned si:
                    return new BACnetDatatypeSigned(si.value + 1);
            }
            // Types not named above return this same instance, not a differing copy.
            return this;
        }

        /// <summary>
        /// Changes this value (in place, where it can) until it equals none of others
        /// </summary>
        public void MakeMeUnique(IEnumerable<BACnetDatatype> others = null)
        {
            // The others are listed once, so an enumerable is not evaluated again on each try.
            List<BACnetDatatype> list = others == null ? new List<BACnetDatatype>() : others.ToList();
            // The loop always runs once, so the value changes even with no others. After that it
            // changes again only while it still equals one of them, at most 100 times. For
            // example, "A" with others { "A#" } becomes "A#", then "A##".
            for (int tries = 0; tries < 100 && (tries == 0 || list.Any(o => o.Equals(this))); tries++)
            {
                switch (this)
                {
                    case BACnetDatatypeCharacterString cs:
                        cs.value = cs.value + "#";
                        break;
                    case BACnetDatatypeEnumerated en:
                        en.value = en.value + 1;
                        break;
                    case BACnetDatatypeUnsigned un:
                        un.value = un.value + 1;
                        break;
                    case BACnetDatatypeReal r:
                        r.value = r.value + 1;
                        break;
                    case BACnetDestination d:
                        d.processIdentifier++;
                        break;
                    default:
                        // Types not named above are left unchanged.
                        return;
                }
            }
        }

        public void MakeMeUnique(BACnetPropertyTypeList others)
        {
            MakeMeUnique(others?.values);
        }
    }

    public partial class BACnetProperty
    {
        /// <summary>
        /// The (first) value as a number; ProgrammingException if it has none
        /// </summary>
        public int ToInt()
        {
            BACnetDatatype v = GetBACnetApplicationData();
            if (v == null)
            {
                throw new ProgrammingException("m2998 - " + propertyID + " has no value");
            }
            return v.ToInt();
        }

        /// <summary>
        /// Whether the device accepted a write of this property (null: not tried)
        /// </summary>
        public bool? isWritable;

        /// <summary>
        /// A copy whose (first) value differs from this one's
        /// </summary>
        public BACnetProperty CloneUnique()
        {
            List<BACnetDatatype> vals = new List<BACnetDatatype>(values);
            // Only the first value is changed; with no values the copy has the same (empty)
            // values.
            if (vals.Count > 0)
            {
                vals[0] = vals[0].CloneUnique();
            }
            BACnetProperty copy = Factory(propertyID.Value, arrayIndex, vals);
            // The copy belongs to the same object as the original.
            copy.parentBACnetObject = parentBACnetObject;
            return copy;
        }
    }
}

namespace BACnetLibrary
{
    public partial class BACnetObject
    {
        static readonly OBJECT_TYPE[] commandableTypes = { OBJECT_TYPE.OBJECT_ANALOG_OUTPUT, OBJECT_TYPE.OBJECT_ANALOG_VALUE, OBJECT_TYPE.OBJECT_BINARY_OUTPUT,
            OBJECT_TYPE.OBJECT_BINARY_VALUE, OBJECT_TYPE.OBJECT_MULTI_STATE_OUTPUT, OBJECT_TYPE.OBJECT_MULTI_STATE_VALUE };

        /// <summary>
        /// Whether the object has a Priority_Array: an output, or a value object whose Priority_Array the device gives
        /// </summary>
        public bool isCommandable()
        {
            OBJECT_TYPE t = propObjectID.objectType;
            if (t == OBJECT_TYPE.OBJECT_ANALOG_OUTPUT || t == OBJECT_TYPE.OBJECT_BINARY_OUTPUT || t == OBJECT_TYPE.OBJECT_MULTI_STATE_OUTPUT) return true;
            // Output types count as commandable without asking the device. For the value types in
            // commandableTypes, each call reads Priority_Array and counts only a ComplexAck.
            return commandableTypes.Contains(t) && ReadPropertyResp(PROPERTY_ID.PROP_PRIORITY_ARRAY, -1, true, true) is RespTypeComplexAck;
        }

        public bool isPropertyRequired(PROPERTY_ID propertyID, uint protocolRevision)
        {
            return PropertiesRequired(propObjectID.objectType, protocolRevision).Contains(propertyID);
        }

        /// <summary>
        /// The properties an object of the type may have beyond the required ones
        /// </summary>
        public static List<PROPERTY_ID> PropertiesOptional(OBJECT_TYPE objectType, uint? protocolRevision)
        {
            // No protocol revision is taken as revision 0.
            List<PROPERTY_ID> required = PropertiesRequired(objectType, protocolRevision ?? 0);
            // Distinct drops repeated values where enum names share a number. Enum.GetValues lists
            // such a value once per name.
            return Enum.GetValues(typeof(PROPERTY_ID)).Cast<PROPERTY_ID>().Distinct()
                .Where(p => couldHaveProperty(objectType, p) && !required.Contains(p)).ToList();
        }

        /// <summary>
        /// The Present_Value property as read now; ExceptionDiagFail if it cannot be read
        /// </summary>
        public BACnetProperty ReadPropertyPresentValue(bool timeoutsTolerated)
        {
            return Typed(ReadProperty(PROPERTY_ID.PROP_PRESENT_VALUE, -1, timeoutsTolerated, 3, "m2995"));
        }

        /// <summary>
        /// Keeps the property given (as read before) to put back with RestoreProperties
        /// </summary>
        public void ShelveProperty(BACnetProperty property)
        {
            lock (shelvedProperties)
            {
                // Only the first shelving of a property counts, so the property given must be the
                // one read before any change.
                if (!shelvedProperties.Any(p => p.propertyID == property.propertyID))
                {
                    shelvedProperties.Add(property);
                }
            }
        }

        /// <summary>
        /// WriteProperty of a value without priority; true if the device accepted it
        /// </summary>
        public bool WriteProperty(PROPERTY_ID propertyID, BACnetDatatype value)
        {
            // Timeouts and errors are tolerated; only acceptance is reported.
            return WriteProperty(propertyID, value, 0, -1, true, true, 3, true) is RespTypeSimpleAck;
        }

        public bool WriteProperty(PROPERTY_ID propertyID, bool value, bool timeoutsTolerated = false, bool errorsTolerated = false)
        {
            return WriteProperty(propertyID, new BACnetDatatypeBoolean(value), 0, -1, timeoutsTolerated, errorsTolerated, 3, true) is RespTypeSimpleAck;
        }

        public RespType WritePropertyResp(BACnetProperty property, bool timeoutsTolerated, bool errorsTolerated = false)
        {
            return WritePropertyResp(property);
        }

        /// <summary>
        /// Present_Value test values of a commandable object across its range: the lowest, two in between and the highest (a Real
        /// from 0 to 100, inactive / active, states 1 to Number_Of_States)
        /// </summary>
        public BACnetDatatype GetMinVal()
        {
            return RangeValue(0);
        }

        public BACnetDatatype GetLoMed()
        {
            return RangeValue(1);
        }

        public BACnetDatatype GetHiMed()
        {
            return RangeValue(2);
        }

        public BACnetDatatype GetMaxVal()
        {
            return RangeValue(3);
        }

        BACnetDatatype RangeValue(int step)
        {
            if (isBinary)
            {
                // Steps 0 and 1 give inactive (0); steps 2 and 3 give active (1).
                return new BACnetDatatypeEnumerated(step < 2 ? 0u : 1u);
            }
            OBJECT_TYPE t = propObjectID.objectType;
            if (t == OBJECT_TYPE.OBJECT_MULTI_STATE_INPUT || t == OBJECT_TYPE.OBJECT_MULTI_STATE_OUTPUT || t == OBJECT_TYPE.OBJECT_MULTI_STATE_VALUE)
            {
                uint states = ReadPropertyUint(PROPERTY_ID.PROP_NUMBER_OF_STATES) ?? 2;
                // Steps 0..3 give 1, 1 + (n-1)/3, 1 + 2(n-1)/3 and n, rounded. With 5 states that
                // is 1, 2, 4, 5. Without a Number_Of_States, 2 states are assumed.
                return new BACnetDatatypeUnsigned((ulong)Math.Max(1, Math.Round(1 + (states - 1) * step / 3.0)));
            }
            // Gives 0, 33.33, 66.67 and 100.
            return new BACnetDatatypeReal(step * 100f / 3);
        }
    }

    public partial class BACnetDevice
    {
        /// <summary>
        /// The objects of the device known so far (its Device object first)
        /// </summary>
        public List<BACnetObject> allObjects
        {
            get
            {
                List<BACnetObject> all = new List<BACnetObject>();
                if (bacnetDeviceObject != null) all.Add(bacnetDeviceObject);
                lock (listOfObjects)
                {
                    // The Device object is left out here because it was added first, so it is not
                    // listed twice. The list is a copy, so callers iterate it without the lock.
                    all.AddRange(listOfObjects.Where(o => o != bacnetDeviceObject));
                }
                return all;
            }
        }

        /// <summary>
        /// The Object_List as read now (null if the device did not give it)
        /// </summary>
        public BACnetProperty ReadObjectList()
        {
            RespType rt = ReadPropertyResp(PROPERTY_ID.PROP_OBJECT_LIST, -1);
            return rt.GetBACnetProperty();
        }

        /// <summary>
        /// ReadProperty of any object of the device (index -1: the whole value)
        /// </summary>
        public RespType ReadProperty(BACnetDatatypeObjectIdentifier objectID, PROPERTY_ID propertyID, int index, bool timeoutsTolerated, bool errorsTolerated)
        {
            // A negative index sends no array index, so the whole value is read.
            return ReadProperty(objectID, propertyID, index < 0 ? (uint?)null : (uint)index, timeoutsTolerated, errorsTolerated, defaultTimeoutMs, 3, null);
        }
    }

    public partial class RespType
    {
        /// <summary>
        /// The (first) value of the property read, if it is an Enumerated; null otherwise
        /// </summary>
        public BACnetDatatypeEnumerated GetBACnetDatatypeEnumerated()
        {
            return GetBACnetDatatype() as BACnetDatatypeEnumerated;
        }
    }

    /// <summary>
    /// AddListElement / RemoveListElement request that an out packet builds up value by value (AddValueToWrite); the object and
    /// property come from the packet when it is sent
    /// </summary>
    public class APDUconfirmedServiceRequestListElement : APDUConfirmedService
    {
        readonly BACnetOutPacket packet;
        readonly APDUConfirmedService.CONFIRMED_SERVICE service;
        public List<BACnetDatatype> listOfElements = new List<BACnetDatatype>();

        public APDUconfirmedServiceRequestListElement(BACnetOutPacket packet, APDUConfirmedService.CONFIRMED_SERVICE service)
        {
            this.packet = packet;
            this.service = service;
        }

        public override APDUConfirmedService.CONFIRMED_SERVICE serviceChoice
        {
            get { return service; }
        }

        protected override void EncodeServiceRequest(BuildBufferBase bbuf)
        {
            // Object, property and array index are taken from the packet at encode time, so the
            // packet's propertyID must be set by then.
            packet.objectID.EncodeContext(bbuf, 0);
            BACnetDatatype.EncodeContextEnumerated(bbuf, 1, (uint)packet.propertyID.Value);
            if (packet.arrayIndex != null) BACnetDatatype.EncodeContextUnsigned(bbuf, 2, packet.arrayIndex.Value);
            // Elements are application tagged between the [3] opening and closing tags; with no
            // elements the list is sent empty.
            BACnetTag.EncodeOpening(bbuf, 3);
            foreach (BACnetDatatype v in listOfElements)
            {
                v.Encode(bbuf);
            }
            BACnetTag.EncodeClosing(bbuf, 3);
        }
    }

    public abstract partial class MessageTypeApp
    {
        /// <summary>
        /// Adds an element to an AddListElement / RemoveListElement request
        /// </summary>
        public void AddValueToWrite(BACnetDatatype value)
        {
            // Only list element requests take elements; any other message type throws.
            APDUconfirmedServiceRequestListElement le = this as APDUconfirmedServiceRequestListElement;
            if (le == null)
            {
                throw new ProgrammingException("m2999 - AddValueToWrite on a " + GetType().Name + ", not a list element request");
            }
            le.listOfElements.Add(value);
        }
    }
}

namespace BACnetLibrary
{
    /// <summary>
    /// An object with a Present_Value (BACnetObject.Factory makes one for the types HasPresentValue names)
    /// </summary>
    public partial class BACnetObjectWithPresentValue : BACnetObject
    {
        public BACnetObjectWithPresentValue(BACnetDatatypeObjectIdentifier objectID) : base(objectID)
        {
        }
    }

    /// <summary>
    /// A property read whose value the library has no class for
    /// </summary>
    public class BACnetPropertyGeneric : BACnetProperty
    {
        public BACnetPropertyGeneric(PROPERTY_ID propertyID, IEnumerable<BACnetDatatype> values) : base(propertyID, values)
        {
        }
    }

    /// <summary>
    /// Record_Count of a log object
    /// </summary>
    public class BACnetPropertyRecordCount : BACnetPropertyWithSingleValue
    {
        public BACnetPropertyRecordCount(uint count) : base(PROPERTY_ID.PROP_RECORD_COUNT, new BACnetDatatypeUnsigned(count))
        {
        }
    }

    /// <summary>
    /// BACnetAddressBinding: SEQUENCE { deviceIdentifier, deviceAddress BACnetAddress (network number, MAC octets) }
    /// </summary>
    public class BACnetAddressBinding : BACnetDatatype
    {
        public BACnetDatatypeObjectIdentifier deviceIdentifier;
        public ushort networkNumber;
        public byte[] macAddress;

        public BACnetAddressBinding(BACnetDatatypeObjectIdentifier deviceIdentifier, ushort networkNumber, byte[] macAddress)
        {
            this.deviceIdentifier = deviceIdentifier;
            this.networkNumber = networkNumber;
            this.macAddress = macAddress;
        }

        /// <summary>
        /// A binding of no device (instance 4194303) to no address (network 0, empty MAC)
        /// </summary>
        public BACnetAddressBinding() : this(new BACnetDatatypeObjectIdentifier(OBJECT_TYPE.OBJECT_DEVICE, BACNET_MAX_INSTANCE), 0, new byte[0])
        {
        }

        public override BACNET_APPLICATION_TAG applicationTag
        {
            get { return BACNET_APPLICATION_TAG.OBJECT_ID; }
        }

        public override byte[] ContentBytes()
        {
            BuildBufferBase b = new BuildBufferBase();
            Encode(b);
            return b.ToArray();
        }

        public override void Encode(BuildBufferBase bbuf)
        {
            deviceIdentifier.Encode(bbuf);
            // Network number and MAC go application tagged, as Unsigned and Octet String.
            new BACnetDatatypeUnsigned(networkNumber).Encode(bbuf);
            new BACnetDatatypeOctetString(macAddress).Encode(bbuf);
        }
    }

    /// <summary>
    /// A local broadcast (this network only) on the comm channel
    /// </summary>
    public class BACnetRouteBroadcastLocal : BACnetRoute
    {
        public BACnetRouteBroadcastLocal(CommChannelBACnet commChannel)
        {
            _commChannel = commChannel;
            // Network 0 keeps the broadcast on the local network; the broadcast MAC reaches every
            // device there.
            _bacnetAddress = new BACnetAddress(0, new BACnetMACAddressBroadcast());
        }

        /// <summary>
        /// The local broadcast on the channel of a node
        /// </summary>
        public BACnetRouteBroadcastLocal(BACnetNode node) : this(node?.bacnetRoute?.commChannel)
        {
        }
    }

    /// <summary>
    /// The SimpleACK of a request that changed something at the device (a DeviceCommunicationControl, a write)
    /// </summary>
    public class RespTypeWrite : RespTypeSimpleAck
    {
        public RespTypeWrite(BACnetInPacket pkt) : base(pkt)
        {
        }
    }

    /// <summary>
    /// DeviceCommunicationControl-Request (clause 16.1) that puts itself in the out packet: timeDuration [0] minutes OPTIONAL,
    /// enable-disable [1], password [2] OPTIONAL
    /// </summary>
    public class APDUconfirmedServiceRequestDeviceCommunicationControl : APDUConfirmedService
    {
        public BACnetEnums.COMMUNICATION_ENABLE_DISABLE enableDisable;
        public int? durationMinutes;
        public string password;

        public APDUconfirmedServiceRequestDeviceCommunicationControl(BACnetOutPacket packet, BACnetEnums.COMMUNICATION_ENABLE_DISABLE enableDisable, int? durationMinutes, string password)
        {
            this.enableDisable = enableDisable;
            this.durationMinutes = durationMinutes;
            this.password = password;
            // Without a packet the request is only built; with one it becomes that packet's
            // message.
            if (packet != null)
            {
                packet.bacnetMessage = this;
            }
        }

        public override APDUConfirmedService.CONFIRMED_SERVICE serviceChoice
        {
            get { return APDUConfirmedService.CONFIRMED_SERVICE.DEVICE_COMMUNICATION_CONTROL; }
        }

        protected override void EncodeServiceRequest(BuildBufferBase bbuf)
        {
            if (durationMinutes != null)
            {
                BACnetDatatype.EncodeContextUnsigned(bbuf, 0, (uint)durationMinutes.Value);
            }
            BACnetDatatype.EncodeContextEnumerated(bbuf, 1, (uint)enableDisable);
            // An empty password is left out here as well as a null one.
            if (!string.IsNullOrEmpty(password))
            {
                new BACnetDatatypeCharacterString(password).EncodeContext(bbuf, 2);
            }
        }
    }

    public partial class ReadAccessPropertyResult
    {
        public PROPERTY_ID propertyId
        {
            // The identifier of the request is used when no property was decoded.
            get { return property?.propertyID ?? propertyIdentifier; }
        }
    }

    /// <summary>
    /// The bits of a bit string as 'values'
    /// </summary>
    public class BACnetBits
    {
        public List<bool> values;
    }

    public partial class BACnetPropertyObjectTypesSupported
    {
        public BACnetBits Value
        {
            // A value that is not a bit string gives an empty list.
            get { return new BACnetBits { values = ((GetBACnetApplicationData() as BACnetDatatypeBitString)?.bits ?? new bool[0]).ToList() }; }
        }
    }

    public partial class RespType
    {
        /// <summary>
        /// The value at index of the property read, as a number
        /// </summary>
        public int ToInt(int index)
        {
            BACnetProperty bp = GetBACnetProperty();
            if (bp == null || index >= bp.values.Count)
            {
                throw new ExceptionDiagFail("m3000 - no value " + index + " in " + this);
            }
            return bp.values[index].ToInt();
        }
    }

    public partial class BACnetObject
    {
        /// <summary>
        /// ReadPropertyMultiple of one property (ALL, REQUIRED, OPTIONAL too) of this object
        /// </summary>
        public RespType ReadPropertyMultipleResp(PROPERTY_ID propertyID)
        {
            return ReadPropertyMultipleResp(propertyID, -1, true, true);
        }

        /// <summary>
        /// ReadRange by position; timeoutsTolerated: a timeout is not worth a log line
        /// </summary>
        public RespType ReadRangePosition(PROPERTY_ID propertyID, int referenceIndex, int count, bool timeoutsTolerated)
        {
            return ReadRangePosition(propertyID, referenceIndex, count);
        }

        /// <summary>
        /// Whether an object of the type can have the property at this protocol revision (required or optional);
        /// Event_Detection_Enable came in at revision 13
        /// </summary>
        public static bool isPropertyPossible(OBJECT_TYPE objectType, PROPERTY_ID propertyID, uint protocolRevision)
        {
            // The revision gate comes before the type test, so below revision 13
            // Event_Detection_Enable is never possible, whatever the type.
            if (propertyID == PROPERTY_ID.PROP_EVENT_DETECTION_ENABLE && protocolRevision < 13) return false;
            return PropertiesRequired(objectType, protocolRevision).Contains(propertyID) || couldHaveProperty(objectType, propertyID);
        }
    }
}

namespace BACnetLibrary
{
    public partial class BACnetAddress
    {
        /// <summary>
        /// An address from a network number and the MAC octets (a BACnet/IP MAC is the IP address and port)
        /// </summary>
        public BACnetAddress(int networkNumber, byte[] mac) : this(networkNumber, new BACnetMACaddressGeneric(mac))
        {
        }
    }
}

namespace BACnetLibrary
{
    public partial class BACnetRecipient
    {
        /// <summary>
        /// The address choice [1] of a recipient, null when it is the device choice
        /// </summary>
        public BACnetAddress address;

        public BACnetRecipient(BACnetAddress address)
        {
            this.address = address;
        }

        /// <summary>
        /// address [1] SEQUENCE { network-number Unsigned16, mac-address OCTET STRING }
        /// </summary>
        void EncodeAddress(BuildBufferBase bbuf)
        {
            BACnetTag.EncodeOpening(bbuf, 1);
            new BACnetDatatypeUnsigned(address.networkNumber).Encode(bbuf);
            // A null MAC is sent as an empty octet string.
            new BACnetDatatypeOctetString(address.mac?.ToByteArray() ?? new byte[0]).Encode(bbuf);
            BACnetTag.EncodeClosing(bbuf, 1);
        }
    }
}
