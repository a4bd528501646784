using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibrary;
using static BACnetLibrary.BACnetEnums;

// What the WriteProperty / WritePropertyMultiple support diagnostics (7.2.2, 9.22.x, 9.23.x) and the loopback BITS (00201-00232)
// ask of the stack: copies of values, whole arrays as one value, writes that must be acknowledged and read back, and the
// analog / binary input and output objects.
namespace BACnetLibrary
{
    public static partial class BACnetEnums
    {
        /// <summary>
        /// Object types as int constants, for comparing with (int)objectType
        /// </summary>
        public static class OBJECT_TYPE_INTEGER
        {
            public const int EVENT_ENROLLMENT = (int)OBJECT_TYPE.OBJECT_EVENT_ENROLLMENT;
            public const int TREND_LOG_MULTIPLE = (int)OBJECT_TYPE.OBJECT_TREND_LOG_MULTIPLE;
            public const int LOAD_CONTROL = (int)OBJECT_TYPE.OBJECT_LOAD_CONTROL;
        }
    }

    /// <summary>
    /// A whole BACnetARRAY (or list) as one value: its elements, each application tagged when encoded (the inside of a [3]
    /// propertyValue). BACnetPropertyTypeArray.GetBACnetApplicationData gives the whole array as one.
    /// </summary>
    public class BACnetDatatypeArray : BACnetDatatype
    {
        public BACnetDatatype[] values;

        public BACnetDatatypeArray(IEnumerable<BACnetDatatype> values)
        {
            this.values = values.ToArray();
        }

        /// <summary>
        /// The tag of the first element (Null for an empty array)
        /// </summary>
        public override BACNET_APPLICATION_TAG applicationTag
        {
            get { return values.Length > 0 ? values[0].applicationTag : BACNET_APPLICATION_TAG.NULL; }
        }

        public override byte[] ContentBytes()
        {
            BuildBufferBase b = new BuildBufferBase();
            Encode(b);
            return b.ToArray();
        }

        public override void Encode(BuildBufferBase bbuf)
        {
            foreach (BACnetDatatype v in values)
            {
                v.Encode(bbuf);
            }
        }

        public override string ToString()
        {
            return "{" + string.Join(", ", values.Select(v => v.ToString())) + "}";
        }

        /// <summary>
        /// Equal to an array with equal elements in the same order
        /// </summary>
        public override bool Equals(object obj)
        {
            BACnetDatatypeArray o = obj as BACnetDatatypeArray;
            return o != null && o.values.Length == values.Length && values.Zip(o.values, (a, b) => a.Equals(b)).All(e => e);
        }

        public override int GetHashCode()
        {
            return values.Aggregate(values.Length, (h, v) => h * 31 + v.GetHashCode());
        }
    }

    public abstract partial class BACnetDatatype
    {
        /// <summary>
        /// A copy of this value (changing the copy leaves this one as it is)
        /// </summary>
        public BACnetDatatype Clone()
        {
            return (BACnetDatatype)MemberwiseClone();
        }

        /// <summary>
        /// A copy that differs from this value (as CloneUnique)
        /// </summary>
        public BACnetDatatype CloneDifferent()
        {
            return CloneUnique();
        }

        /// <summary>
        /// Sets a number value (Unsigned, Signed, Enumerated, Real, Double) to value; ProgrammingException for any other datatype
        /// </summary>
        public void SaveValue(double value)
        {
            switch (this)
            {
                case BACnetDatatypeUnsigned un:
                    un.value = (ulong)Math.Max(0, Math.Round(value));
                    break;
                case BACnetDatatypeSigned si:
                    si.value = (long)Math.Round(value);
                    break;
                case BACnetDatatypeEnumerated en:
                    en.value = (uint)Math.Max(0, Math.Round(value));
                    break;
                case BACnetDatatypeReal r:
                    r.value = (float)value;
                    break;
                case BACnetDatatypeDouble d:
                    d.value = value;
                    break;
                default:
                    throw new ProgrammingException("m3010 - Cannot save a number in a " + GetType().Name, this);
            }
        }
    }

    public partial class BACnetTime
    {
        public BACnetTime(byte[] content) : base(content)
        {
        }

        /// <summary>
        /// Whether the time is within toleranceSeconds of other (false if other is null)
        /// </summary>
        public bool Equals(BACnetTime other, int toleranceSeconds)
        {
            return other != null && Math.Abs(SecondsOfDay - other.SecondsOfDay) <= toleranceSeconds;
        }
    }

    public partial class BACnetProperty
    {
        /// <summary>
        /// The index'th value (0 the first), or null if there is none
        /// </summary>
        public BACnetDatatype GetBACnetApplicationData(int index)
        {
            return index >= 0 && index < values.Count ? values[index] : null;
        }

        /// <summary>
        /// The value becomes this one
        /// </summary>
        public void SetValue(BACnetDatatype value)
        {
            values = new List<BACnetDatatype> { value };
        }

        /// <summary>
        /// A copy of the property with copies of its values (changing the copy leaves this one as it is)
        /// </summary>
        public virtual object Clone()
        {
            BACnetProperty copy = (BACnetProperty)MemberwiseClone();
            copy.values = values.Select(v => v.Clone()).ToList();
            return copy;
        }

        /// <summary>
        /// Changes the (first) value, in place, so that it differs from what it was
        /// </summary>
        public void MakeMeUnique()
        {
            if (values.Count > 0)
            {
                values[0].MakeMeUnique();
            }
        }

        /// <summary>
        /// A value of a datatype the property cannot take, for a write that must be refused: a Boolean for a character string
        /// property, else a character string
        /// </summary>
        public BACnetDatatype GetIllegalDummyDatatypeForWriteTest()
        {
            if (GetBACnetApplicationData() is BACnetDatatypeCharacterString)
            {
                return new BACnetDatatypeBoolean(true);
            }
            return new BACnetDatatypeCharacterString("Illegal datatype");
        }

        /// <summary>
        /// The value a write sends for the property: its single value, else all its values as one (an array or list)
        /// </summary>
        internal BACnetDatatype ValueToWrite()
        {
            return values.Count == 1 ? values[0] : new BACnetDatatypeArray(values);
        }
    }

    public partial class BACnetInPacket
    {
        /// <summary>
        /// The value of a ReadProperty-ACK (the whole array as one value), or null
        /// </summary>
        public BACnetDatatype GetBACnetApplicationDatatype()
        {
            return bacnetProperty?.GetBACnetApplicationData();
        }

        /// <summary>
        /// Whether the packet is a ReadProperty-ACK whose value (an array element read: the element) equals value
        /// </summary>
        public bool Equals(BACnetDatatype value)
        {
            BACnetDatatype mine = GetBACnetApplicationDatatype();
            if (mine is BACnetDatatypeArray array && array.values.Length == 1)
            {
                mine = array.values[0];
            }
            return mine != null && mine.Equals(value);
        }
    }

    public partial class BACnetObject
    {
        /// <summary>
        /// Comments (decode errors, warnings) on what the device sent when the object was read
        /// </summary>
        public MetaComment metacomments = new MetaComment();

        /// <summary>
        /// ReadProperty (arrayIndex -1: the whole value), sent up to retry more times when no reply comes; shelveReadFromReference:
        /// keep the value read to put back with RestoreProperties; useCache: the library keeps no earlier replies, so the device
        /// is always asked
        /// </summary>
        public RespType ReadPropertyResp(PROPERTY_ID propertyID, int arrayIndex, bool shelveReadFromReference, bool useCache, int retry)
        {
            RespType rt = ReadPropertyResp(propertyID, arrayIndex, true, true, (uint)Math.Max(0, retry), BACnetNode.defaultTimeoutMs, null);
            BACnetProperty bp = rt.GetBACnetProperty();
            if (shelveReadFromReference && bp != null)
            {
                ShelveProperty(bp);
            }
            return rt;
        }

        /// <summary>
        /// ReadProperty of the whole value, sent up to accessor more times when no reply comes, waiting backoff ms for each reply
        /// </summary>
        public RespType ReadPropertyResp(PROPERTY_ID propertyID, uint accessor, uint backoff)
        {
            return ReadPropertyResp(propertyID, -1, true, true, accessor, backoff, null);
        }

        /// <summary>
        /// WriteProperty of the property's value(s) without a priority, sent up to accessor more times when no reply comes;
        /// an accepted value is stored in the object
        /// </summary>
        public RespType WritePropertyResp(BACnetProperty property, uint accessor)
        {
            return WriteProperty(property.propertyID.Value, property.ValueToWrite(), 0, property.arrayIndex == null ? -1 : (int)property.arrayIndex.Value,
                false, false, accessor, true);
        }

        /// <summary>
        /// WriteProperty of the property's value(s) without a priority (index: the array element, null for the property's own
        /// index). requireConfirm: a reply other than a SimpleACK is reported; requireCompare: after a SimpleACK the value is read
        /// back, and a different one is reported. retry: how many more times the request goes out when no reply comes.
        /// </summary>
        public RespType WritePropertyResp(BACnetProperty property, bool requireConfirm, bool requireCompare, int? index, int retry)
        {
            return WriteAndCompare(false, property.propertyID.Value, property.ValueToWrite(), index ?? (int?)property.arrayIndex, requireConfirm, requireCompare, retry);
        }

        /// <summary>
        /// WriteProperty of one value, as WritePropertyResp(property, requireConfirm, requireCompare, index, retry)
        /// </summary>
        public RespType WritePropertyResp(PROPERTY_ID propertyID, BACnetDatatype value, int? index, bool requireConfirm, bool requireCompare, int retry)
        {
            return WriteAndCompare(false, propertyID, value, index, requireConfirm, requireCompare, retry);
        }

        /// <summary>
        /// WritePropertyMultiple of the property's value(s), as WritePropertyResp(property, requireConfirm, requireCompare, index, retry)
        /// </summary>
        public RespType WritePropertyMultipleResp(BACnetProperty property, bool requireConfirm, bool requireCompare, int? index, int retry)
        {
            return WriteAndCompare(true, property.propertyID.Value, property.ValueToWrite(), index ?? (int?)property.arrayIndex, requireConfirm, requireCompare, retry);
        }

        /// <summary>
        /// WritePropertyMultiple of one value, as WritePropertyResp(property, requireConfirm, requireCompare, index, retry)
        /// </summary>
        public RespType WritePropertyMultipleResp(PROPERTY_ID propertyID, BACnetDatatype value, int? index, bool requireConfirm, bool requireCompare, int retry)
        {
            return WriteAndCompare(true, propertyID, value, index, requireConfirm, requireCompare, retry);
        }

        RespType WriteAndCompare(bool multiple, PROPERTY_ID propertyID, BACnetDatatype value, int? index, bool requireConfirm, bool requireCompare, int retry)
        {
            uint retries = (uint)Math.Max(0, retry);
            int arrayIndex = index ?? -1;
            RespType rt;
            if (multiple)
            {
                rt = parentDevice == null ? new RespTypeTimeout(null, "object " + this + " belongs to no device")
                    : parentDevice.SendConfirmedRequestResp(APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROP_MULTIPLE,
                        WritePropertyMultipleRequest(propertyID, value, null, arrayIndex).ToArray(), BACnetNode.defaultTimeoutMs, retries);
                if (requireConfirm && !(rt is RespTypeSimpleAck))
                {
                    Reporters.Reports.MessageProtocol("m3011 - WritePropertyMultiple " + propertyID + " of " + this + ": " + rt);
                }
            }
            else
            {
                rt = WriteProperty(propertyID, value, 0, arrayIndex, !requireConfirm, !requireConfirm, retries, true);
            }
            if (requireCompare && rt is RespTypeSimpleAck)
            {
                BACnetDatatype back = ReadPropertyResp(propertyID, arrayIndex, true, true, retries, BACnetNode.defaultTimeoutMs, null).GetBACnetDatatype();
                if (back == null || !back.Equals(value))
                {
                    Reporters.Reports.MessageProtocol("m3012 - " + this + "." + propertyID + " reads back [" + back + "] after [" + value + "] was written");
                }
            }
            return rt;
        }

        /// <summary>
        /// WritePropertyMultiple of one value (priority null: none; arrayIndex -1: the whole value); nothing is stored
        /// </summary>
        public RespType WritePropertyMultiple(PROPERTY_ID propertyID, BACnetDatatype value, int? priority, int arrayIndex, bool timeoutsTolerated, bool errorsTolerated = false)
        {
            return WritePropertyMultipleResp(propertyID, value, timeoutsTolerated, errorsTolerated, priority, arrayIndex);
        }

        /// <summary>
        /// Up to count of the properties held that a write has been seen to accept (isWritable, e.g. found by BITS 00220)
        /// </summary>
        public List<BACnetProperty> FindPropertyWritablePropertyList(int count)
        {
            lock (propertyList)
            {
                return propertyList.Where(p => p.isWritable == true).Take(count).ToList();
            }
        }
    }

    public partial class BACnetObjectWithPresentValue
    {
        /// <summary>
        /// The Present_Value last read or written (null if neither yet)
        /// </summary>
        public BACnetDatatype presentValue
        {
            get { return FindProperty(PROPERTY_ID.PROP_PRESENT_VALUE)?.GetBACnetApplicationData(); }
        }
    }

    /// <summary>
    /// An Analog Input object of a device
    /// </summary>
    public class BO_AnalogInput : BACnetObjectWithPresentValue
    {
        public BO_AnalogInput(BACnetDevice device, BACnetDatatypeObjectIdentifier objectID) : base(objectID)
        {
            parentDevice = device;
        }

        public BO_AnalogInput(BACnetDevice device, uint instance) : this(device, new BACnetDatatypeObjectIdentifier(OBJECT_TYPE.OBJECT_ANALOG_INPUT, instance, false))
        {
        }
    }

    /// <summary>
    /// A Binary Input object of a device
    /// </summary>
    public class BO_BinaryInput : BACnetObjectWithPresentValue
    {
        public BO_BinaryInput(BACnetDevice device, BACnetDatatypeObjectIdentifier objectID) : base(objectID)
        {
            parentDevice = device;
        }

        public BO_BinaryInput(BACnetDevice device, uint instance) : this(device, new BACnetDatatypeObjectIdentifier(OBJECT_TYPE.OBJECT_BINARY_INPUT, instance, false))
        {
        }
    }

    /// <summary>
    /// A Binary Output object of a device
    /// </summary>
    public class BO_BinaryOutput : BACnetObjectWithPresentValue
    {
        public BO_BinaryOutput(BACnetDevice device, BACnetDatatypeObjectIdentifier objectID) : base(objectID)
        {
            parentDevice = device;
        }

        public BO_BinaryOutput(BACnetDevice device, uint instance) : this(device, new BACnetDatatypeObjectIdentifier(OBJECT_TYPE.OBJECT_BINARY_OUTPUT, instance, false))
        {
        }
    }
}
