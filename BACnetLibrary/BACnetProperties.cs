// BACnetProperty family: a property identifier with its value(s) (a list of BACnetDatatype) and optional array index.
// BACnetPropertyWithSingleValue holds one value (.value); BACnetPropertyObjectIdentifier, BACnetPropertySegmentation and
// BACnetPropertyVendorIdentifier are the typed ones. BACnetProperty.Factory(propertyID, arrayIndex, values) picks the right
// class for decoded data (e.g. a ReadProperty ack); Encode(bbuf) writes the values as application-tagged data.
// Also typed: ObjectList (values as an array), StatusFlags, ObjectTypesSupported, ProtocolServicesSupported, AlarmValue, and the
// Notification Class ones the alarm diagnostics write (EventEnable, ACKrequired, NotificationClass, Priority, RecipientList).
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibrary;
using static BACnetLibrary.BACnetEnums;

namespace BACnetLibrary
{
    public partial class BACnetProperty
    {
        /// <summary>
        /// Nullable because the diagnostics build properties before they know which one (callers use propertyID.Value)
        /// </summary>
        public PROPERTY_ID? propertyID;
        /// <summary>
        /// The object the property was read from or is to be written to (null if not known)
        /// </summary>
        public BACnetObject parentBACnetObject;
        public uint? arrayIndex;
        public List<BACnetDatatype> values = new List<BACnetDatatype>();
        /// <summary>
        /// Optional priority (as in BACnetPropertyValue of a COV notification or WriteProperty)
        /// </summary>
        public uint? priority;

        public BACnetProperty(PROPERTY_ID propertyID)
        {
            this.propertyID = propertyID;
        }

        public BACnetProperty(PROPERTY_ID propertyID, IEnumerable<BACnetDatatype> values)
        {
            this.propertyID = propertyID;
            this.values = new List<BACnetDatatype>(values);
        }

        /// <summary>
        /// Builds the most specific property class for decoded values
        /// </summary>
        public static BACnetProperty Factory(PROPERTY_ID propertyID, uint? arrayIndex, List<BACnetDatatype> values)
        {
            BACnetProperty prop;
            BACnetProperty eventOrCOV = EventAndCOVFactory(propertyID, arrayIndex, values);
            if (eventOrCOV != null)
            {
                return eventOrCOV;
            }
            if (arrayIndex != 0 && propertyID == PROPERTY_ID.PROP_OBJECT_LIST)
            {
                prop = new BACnetPropertyObjectList(values);
            }
            else if (arrayIndex == null && propertyID == PROPERTY_ID.PROP_STRUCTURED_OBJECT_LIST)
            {
                prop = new BACnetPropertyStructuredObjectList(values);
            }
            else if (values.Count == 1 && arrayIndex == null && values[0] is BACnetDatatypeBitString bits && propertyID == PROPERTY_ID.PROP_STATUS_FLAGS)
            {
                prop = new BACnetPropertyStatusFlags(bits);
            }
            else if (values.Count == 1 && arrayIndex == null && values[0] is BACnetDatatypeBitString bits2 && propertyID == PROPERTY_ID.PROP_PROTOCOL_OBJECT_TYPES_SUPPORTED)
            {
                prop = new BACnetPropertyObjectTypesSupported(bits2);
            }
            else if (values.Count == 1 && arrayIndex == null && values[0] is BACnetDatatypeBitString bits3 && propertyID == PROPERTY_ID.PROP_PROTOCOL_SERVICES_SUPPORTED)
            {
                prop = new BACnetPropertyProtocolServicesSupported(bits3);
            }
            else if (arrayIndex == null && propertyID == PROPERTY_ID.PROP_PROPERTY_LIST)
            {
                prop = new BACnetPropertyPropertyList(values);
            }
            else if (values.Count == 1 && arrayIndex == null && propertyID == PROPERTY_ID.PROP_ALARM_VALUE)
            {
                prop = new BACnetPropertyAlarmValue(values[0]);
            }
            else if (propertyID == PROPERTY_ID.PROP_PRIORITY_ARRAY && arrayIndex != 0)
            {
                // the whole Priority_Array, or one slot of it
                prop = new BACnetPropertyPriorityArray(values);
            }
            else if ((arrayIndex == null || arrayIndex == 0) && IsArrayProperty(propertyID))
            {
                // a whole BACnetARRAY, or its size (element 0)
                prop = new BACnetPropertyTypeArray(propertyID, values);
            }
            else if (values.Count == 1 && arrayIndex == null)
            {
                BACnetDatatype v = values[0];
                if (propertyID == PROPERTY_ID.PROP_OBJECT_IDENTIFIER && v is BACnetDatatypeObjectIdentifier)
                {
                    prop = new BACnetPropertyObjectIdentifier((BACnetDatatypeObjectIdentifier)v);
                }
                else if (propertyID == PROPERTY_ID.PROP_SEGMENTATION_SUPPORTED && v is BACnetDatatypeEnumerated)
                {
                    prop = new BACnetPropertySegmentation((BACnetPropertySegmentation.SEGMENTATION)((BACnetDatatypeEnumerated)v).value);
                }
                else if (propertyID == PROPERTY_ID.PROP_VENDOR_IDENTIFIER && v.ToUInt() != null)
                {
                    prop = new BACnetPropertyVendorIdentifier((VendorID)v.ToUInt().Value);
                }
                else if (propertyID == PROPERTY_ID.PROP_OBJECT_NAME)
                {
                    prop = new BACnetPropertyObjectName(v);
                }
                else if (propertyID == PROPERTY_ID.PROP_UNITS && v is BACnetDatatypeEnumerated)
                {
                    prop = new BACnetPropertyUnits(v);
                }
                else if (propertyID == PROPERTY_ID.PROP_OBJECT_TYPE)
                {
                    prop = new BACnetPropertyObjectType(v);
                }
                else if (propertyID == PROPERTY_ID.PROP_MODEL_NAME)
                {
                    prop = new BACnetPropertyModelName(v);
                }
                else if (propertyID == PROPERTY_ID.PROP_DESCRIPTION)
                {
                    prop = new BACnetPropertyDescription(v);
                }
                else if (propertyID == PROPERTY_ID.PROP_FIRMWARE_REVISION)
                {
                    prop = new BACnetPropertyFirmwareRevision(v);
                }
                else if (propertyID == PROPERTY_ID.PROP_SYSTEM_STATUS)
                {
                    prop = new BACnetPropertySystemStatus(v);
                }
                else if (propertyID == PROPERTY_ID.PROP_PROTOCOL_VERSION)
                {
                    prop = new BACnetPropertyProtocolVersion(v);
                }
                else if (propertyID == PROPERTY_ID.PROP_PROTOCOL_REVISION)
                {
                    prop = new BACnetPropertyProtocolRevision(v);
                }
                else
                {
                    prop = new BACnetPropertyWithSingleValue(propertyID, v);
                }
            }
            else
            {
                prop = new BACnetProperty(propertyID, values);
            }
            prop.arrayIndex = arrayIndex;
            return prop;
        }

        /// <summary>
        /// The value as application data: the single value, or the first of a list (null if none)
        /// </summary>
        public virtual BACnetDatatype GetBACnetApplicationData()
        {
            return values.Count > 0 ? values[0] : null;
        }

        /// <summary>
        /// The value as a number, if it is a single unsigned, enumerated, non-negative signed or boolean value; else null
        /// </summary>
        public virtual uint? ToUInt()
        {
            if (values.Count != 1) return null;
            return values[0].ToUInt();
        }

        /// <summary>
        /// Writes the values, application-tagged (the inside of a [3] propertyValue)
        /// </summary>
        public virtual void Encode(BuildBufferBase bbuf)
        {
            foreach (BACnetDatatype v in values)
            {
                v.Encode(bbuf);
            }
        }

        /// <summary>
        /// The value(s) as text; a name for the property itself is EnumToDescription(propertyID)
        /// </summary>
        public override string ToString()
        {
            if (values.Count == 1) return values[0].ToString();
            return string.Join(", ", values.Select(v => v.ToString()));
        }

        public string ToStringWithName()
        {
            return (propertyID == null ? "?" : EnumToDescription(propertyID.Value)) + (arrayIndex != null ? "[" + arrayIndex + "]" : "") + ": " + ToString();
        }

        /// <summary>
        /// True for a list or array value, which the device tree shows element by element (GetSubitems)
        /// </summary>
        public bool hasSubitems
        {
            get { return values.Count > 1; }
        }

        /// <summary>
        /// The elements of a list or array value as text, each after its 1-based index when withIndex is set
        /// </summary>
        public List<string> GetSubitems(bool withIndex = true)
        {
            List<string> res = new List<string>();
            for (int i = 0; i < values.Count; i++)
            {
                res.Add(withIndex ? "[" + (i + 1) + "] " + values[i] : "" + values[i]);
            }
            return res;
        }

        /// <summary>
        /// True while no value has been read (or written) for the property
        /// </summary>
        public bool neverRead
        {
            get { return values.Count == 0; }
        }

        /// <summary>
        /// True for an element of an array, or a property known to be an array (BACnetPropertyTypeArray)
        /// </summary>
        public virtual bool isArrayType
        {
            get { return this is BACnetPropertyTypeArray || arrayIndex != null; }
        }

        /// <summary>
        /// Takes the value (and array index and priority) of a newer reading of the same property
        /// </summary>
        public void SetProperty(BACnetProperty newer)
        {
            if (newer == null || ReferenceEquals(newer, this)) return;
            if (propertyID == null) propertyID = newer.propertyID;
            values = new List<BACnetDatatype>(newer.values);
            arrayIndex = newer.arrayIndex;
            priority = newer.priority;
        }

        /// <summary>
        /// An I-Am's vendor ID where a property is wanted (the device tree stores the I-Am's fields as properties)
        /// </summary>
        public static implicit operator BACnetProperty(VendorID vendorID)
        {
            return new BACnetPropertyVendorIdentifier(vendorID);
        }
    }

    public class BACnetPropertyWithSingleValue : BACnetProperty
    {
        public BACnetPropertyWithSingleValue(PROPERTY_ID propertyID, BACnetDatatype value) : base(propertyID)
        {
            this.value = value;
        }

        public BACnetDatatype value
        {
            get { return values.Count > 0 ? values[0] : null; }
            set
            {
                values.Clear();
                if (value != null) values.Add(value);
            }
        }

        /// <summary>
        /// Equal to a property with the same identifier and value, to an equal datatype, to a number or enum member (e.g. a
        /// VendorID) equal to the value's number, or to a string equal to the value's text
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, this)) return true;
            BACnetProperty p = obj as BACnetProperty;
            if (p != null)
            {
                return p.propertyID == propertyID && p.arrayIndex == arrayIndex && p.values.Count == values.Count && Equals(value, p.GetBACnetApplicationData());
            }
            if (obj is BACnetDatatype)
            {
                return Equals(value, obj);
            }
            if (obj is Enum || obj is int || obj is uint || obj is long || obj is ushort || obj is byte)
            {
                uint? mine = value?.ToUInt();
                return mine != null && Convert.ToInt64(obj) == mine.Value;
            }
            if (obj is string)
            {
                return ToString() == (string)obj;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (propertyID == null ? 0 : propertyID.Value.GetHashCode()) ^ (value == null ? 0 : value.GetHashCode());
        }
    }

    /// <summary>
    /// The Object_Identifier property
    /// </summary>
    public class BACnetPropertyObjectIdentifier : BACnetPropertyWithSingleValue, IComparable<BACnetPropertyObjectIdentifier>, IComparable
    {
        public BACnetPropertyObjectIdentifier(OBJECT_TYPE objectType, uint objectInstance)
            : base(PROPERTY_ID.PROP_OBJECT_IDENTIFIER, new BACnetDatatypeObjectIdentifier(objectType, objectInstance, false))
        {
        }

        public BACnetPropertyObjectIdentifier(BACnetDatatypeObjectIdentifier objectID) : base(PROPERTY_ID.PROP_OBJECT_IDENTIFIER, objectID)
        {
        }

        public BACnetDatatypeObjectIdentifier objectID
        {
            get { return (BACnetDatatypeObjectIdentifier)value; }
        }

        public uint objectInstance
        {
            get { return objectID.objectInstance; }
        }

        public OBJECT_TYPE objectType
        {
            get { return objectID.objectType; }
        }

        public int CompareTo(BACnetPropertyObjectIdentifier other)
        {
            if (other == null) return 1;
            return objectID.CompareTo(other.objectID);
        }

        public int CompareTo(object obj)
        {
            return CompareTo(obj as BACnetPropertyObjectIdentifier);
        }

        /// <summary>
        /// Equal to an Object_Identifier property, or to an identifier, of the same type and instance
        /// </summary>
        public override bool Equals(object obj)
        {
            return objectID.Equals(obj);
        }

        public override int GetHashCode()
        {
            return objectID.GetHashCode();
        }
    }

    /// <summary>
    /// The Segmentation_Supported property
    /// </summary>
    public class BACnetPropertySegmentation : BACnetPropertyWithSingleValue
    {
        public enum SEGMENTATION
        {
            SEGMENTED_BOTH = 0,
            SEGMENTED_TRANSMIT = 1,
            SEGMENTED_RECEIVE = 2,
            NO_SEGMENTATION = 3,
            NoSegmentation = NO_SEGMENTATION,
        }

        public BACnetPropertySegmentation(SEGMENTATION segmentation) : base(PROPERTY_ID.PROP_SEGMENTATION_SUPPORTED, new BACnetDatatypeEnumerated((uint)segmentation))
        {
        }

        public SEGMENTATION segmentation
        {
            get { return (SEGMENTATION)((BACnetDatatypeEnumerated)value).value; }
        }

        public override string ToString()
        {
            return segmentation.ToString();
        }
    }

    /// <summary>
    /// The Vendor_Identifier property
    /// </summary>
    public class BACnetPropertyVendorIdentifier : BACnetPropertyWithSingleValue
    {
        public BACnetPropertyVendorIdentifier(VendorID vendorID) : base(PROPERTY_ID.PROP_VENDOR_IDENTIFIER, new BACnetDatatypeUnsigned((uint)vendorID))
        {
        }

        public VendorID vendorID
        {
            get { return (VendorID)value.ToUInt().Value; }
        }

        /// <summary>
        /// A 4-letter (at most) abbreviation of the vendor's name
        /// </summary>
        public string ToString4LA()
        {
            try
            {
                return DeviceKnowledgebase.Vendors.ToString4LAmax((uint)vendorID);
            }
            catch (ArgumentOutOfRangeException)
            {
                // a vendor name shorter than 3 letters
                return DeviceKnowledgebase.Vendors.ToStringNoID((uint)vendorID);
            }
        }

        /// <summary>
        /// The vendor's name without its identifier
        /// </summary>
        public string ToStringNoID()
        {
            return DeviceKnowledgebase.Vendors.ToStringNoID((uint)vendorID);
        }

        public override string ToString()
        {
            uint id = (uint)vendorID;
            if (DeviceKnowledgebase.Vendors.vendorDict.ContainsKey(id))
            {
                return DeviceKnowledgebase.Vendors.vendorDict[id] + " [" + id + "]";
            }
            return id.ToString();
        }
    }

    /// <summary>
    /// A property whose value is a BACnetARRAY; arrayIndex (in BACnetProperty) is the element, null for the whole array
    /// </summary>
    public class BACnetPropertyTypeArray : BACnetProperty
    {
        public BACnetPropertyTypeArray(PROPERTY_ID propertyID, IEnumerable<BACnetDatatype> values) : base(propertyID, values)
        {
        }

        /// <summary>
        /// The number of elements: the value of element 0 if that was read, the elements held if the whole array was read,
        /// null for a single element (other than 0)
        /// </summary>
        public int? size
        {
            get
            {
                if (arrayIndex == 0)
                {
                    uint? n = values.Count == 1 ? values[0].ToUInt() : null;
                    return n == null ? (int?)null : (int)n.Value;
                }
                return arrayIndex == null ? values.Count : (int?)null;
            }
        }

        /// <summary>
        /// The whole array as one BACnetDatatypeArray; for an element (or the size, element 0) the value read
        /// </summary>
        public override BACnetDatatype GetBACnetApplicationData()
        {
            return arrayIndex == null ? new BACnetDatatypeArray(values) : base.GetBACnetApplicationData();
        }
    }

    /// <summary>
    /// The Object_List property (the whole array): the object identifiers of the device
    /// </summary>
    public class BACnetPropertyObjectList : BACnetPropertyTypeArray
    {
        public BACnetPropertyObjectList(IEnumerable<BACnetDatatype> values) : base(PROPERTY_ID.PROP_OBJECT_LIST, values)
        {
        }

        /// <summary>
        /// The entries as an array (callers index it and use Length)
        /// </summary>
        public new BACnetDatatype[] values
        {
            get { return base.values.ToArray(); }
        }

        /// <summary>
        /// The entries that are object identifiers
        /// </summary>
        public List<BACnetDatatypeObjectIdentifier> Values
        {
            get { return base.values.OfType<BACnetDatatypeObjectIdentifier>().ToList(); }
        }
    }

    /// <summary>
    /// Status_Flags: in-alarm, fault, overridden, out-of-service (clause 12)
    /// </summary>
    public class BACnetPropertyStatusFlags : BACnetPropertyWithSingleValue
    {
        public struct StatusFlags
        {
            public bool inAlarm;
            public bool fault;
            public bool overridden;
            public bool outOfService;

            public override string ToString()
            {
                return "{" + (inAlarm ? "T" : "F") + "," + (fault ? "T" : "F") + "," + (overridden ? "T" : "F") + "," + (outOfService ? "T" : "F") + "}";
            }
        }

        public BACnetPropertyStatusFlags(BACnetDatatypeBitString bits) : base(PROPERTY_ID.PROP_STATUS_FLAGS, bits)
        {
        }

        public StatusFlags Value
        {
            get
            {
                BACnetDatatypeBitString b = (BACnetDatatypeBitString)value;
                StatusFlags f = new StatusFlags();
                f.inAlarm = b.bits.Length > 0 && b.bits[0];
                f.fault = b.bits.Length > 1 && b.bits[1];
                f.overridden = b.bits.Length > 2 && b.bits[2];
                f.outOfService = b.bits.Length > 3 && b.bits[3];
                return f;
            }
        }
    }

    /// <summary>
    /// Protocol_Object_Types_Supported: one bit per OBJECT_TYPE
    /// </summary>
    public partial class BACnetPropertyObjectTypesSupported : BACnetPropertyWithSingleValue
    {
        public BACnetPropertyObjectTypesSupported(BACnetDatatypeBitString bits) : base(PROPERTY_ID.PROP_PROTOCOL_OBJECT_TYPES_SUPPORTED, bits)
        {
        }

        public bool GetObjectType(OBJECT_TYPE ot)
        {
            BACnetDatatypeBitString b = (BACnetDatatypeBitString)value;
            return (int)ot < b.bits.Length && b.bits[(int)ot];
        }

        public bool isSupported(OBJECT_TYPE ot)
        {
            return GetObjectType(ot);
        }

        /// <summary>
        /// The object types whose bit is set
        /// </summary>
        public List<OBJECT_TYPE> objectTypesSupportedList
        {
            get
            {
                BACnetDatatypeBitString b = (BACnetDatatypeBitString)value;
                List<OBJECT_TYPE> res = new List<OBJECT_TYPE>();
                for (int i = 0; i < b.bits.Length; i++)
                {
                    if (b.bits[i]) res.Add((OBJECT_TYPE)i);
                }
                return res;
            }
        }
    }

    /// <summary>
    /// Protocol_Services_Supported: one bit per SERVICES_SUPPORTED
    /// </summary>
    public class BACnetPropertyProtocolServicesSupported : BACnetPropertyWithSingleValue
    {
        public BACnetPropertyProtocolServicesSupported(BACnetDatatypeBitString bits) : base(PROPERTY_ID.PROP_PROTOCOL_SERVICES_SUPPORTED, bits)
        {
        }

        public bool GetService(SERVICES_SUPPORTED svc)
        {
            BACnetDatatypeBitString b = (BACnetDatatypeBitString)value;
            return (int)svc < b.bits.Length && b.bits[(int)svc];
        }
    }

    /// <summary>
    /// Alarm_Value of a binary object (the value that means alarm)
    /// </summary>
    public class BACnetPropertyAlarmValue : BACnetPropertyWithSingleValue
    {
        public BACnetPropertyAlarmValue(BACnetDatatype value) : base(PROPERTY_ID.PROP_ALARM_VALUE, value)
        {
        }
    }

    /// <summary>
    /// BACnetPropertyValue (clause 21): a property identifier, optional array index, value and optional priority, as written
    /// by WritePropertyMultiple
    /// </summary>
    public class BACnetPropertyValue : BACnetProperty
    {
        public BACnetPropertyValue(PROPERTY_ID propertyID, IEnumerable<BACnetDatatype> values) : base(propertyID, values)
        {
        }
    }

    /// <summary>
    /// The Model_Name property
    /// </summary>
    public class BACnetPropertyModelName : BACnetPropertyWithSingleValue
    {
        public BACnetPropertyModelName(BACnetDatatype value) : base(PROPERTY_ID.PROP_MODEL_NAME, value)
        {
        }
    }

    /// <summary>
    /// The Description property
    /// </summary>
    public class BACnetPropertyDescription : BACnetPropertyWithSingleValue
    {
        public BACnetPropertyDescription(BACnetDatatype value) : base(PROPERTY_ID.PROP_DESCRIPTION, value)
        {
        }
    }

    /// <summary>
    /// The Firmware_Revision property
    /// </summary>
    public class BACnetPropertyFirmwareRevision : BACnetPropertyWithSingleValue
    {
        public BACnetPropertyFirmwareRevision(BACnetDatatype value) : base(PROPERTY_ID.PROP_FIRMWARE_REVISION, value)
        {
        }
    }

    /// <summary>
    /// Event_Enable: TO_OFFNORMAL, TO_FAULT, TO_NORMAL
    /// </summary>
    public class BACnetPropertyEventEnable : BACnetPropertyWithSingleValue
    {
        public BACnetPropertyEventEnable(bool toOffnormal, bool toFault, bool toNormal)
            : base(PROPERTY_ID.PROP_EVENT_ENABLE, new BACnetDatatypeBitString(new[] { toOffnormal, toFault, toNormal }))
        {
        }

        public BACnetPropertyEventEnable(BACnetObject parent, bool toOffnormal, bool toFault, bool toNormal) : this(toOffnormal, toFault, toNormal)
        {
            parentBACnetObject = parent;
        }
    }

    /// <summary>
    /// Ack_Required (of a Notification Class): TO_OFFNORMAL, TO_FAULT, TO_NORMAL
    /// </summary>
    public class BACnetPropertyACKrequired : BACnetPropertyWithSingleValue
    {
        public BACnetPropertyACKrequired(bool toOffnormal, bool toFault, bool toNormal)
            : base(PROPERTY_ID.PROP_ACK_REQUIRED, new BACnetDatatypeBitString(new[] { toOffnormal, toFault, toNormal }))
        {
        }
    }

    /// <summary>
    /// Notification_Class (the number of the Notification Class object an object reports through)
    /// </summary>
    public class BACnetPropertyNotificationClass : BACnetPropertyWithSingleValue
    {
        public BACnetPropertyNotificationClass(BACnetObject parent, uint notificationClass)
            : base(PROPERTY_ID.PROP_NOTIFICATION_CLASS, new BACnetDatatypeUnsigned(notificationClass))
        {
            parentBACnetObject = parent;
        }
    }

    /// <summary>
    /// Priority (of a Notification Class): the priorities of TO_OFFNORMAL, TO_FAULT and TO_NORMAL notifications
    /// </summary>
    public class BACnetPropertyPriority : BACnetPropertyTypeArray
    {
        public BACnetPropertyPriority(uint toOffnormal, uint toFault, uint toNormal)
            : base(PROPERTY_ID.PROP_PRIORITY, new BACnetDatatype[] { new BACnetDatatypeUnsigned(toOffnormal), new BACnetDatatypeUnsigned(toFault), new BACnetDatatypeUnsigned(toNormal) })
        {
        }
    }

    /// <summary>
    /// Recipient_List (of a Notification Class): a list of BACnetDestination
    /// </summary>
    public partial class BACnetPropertyRecipientList : BACnetProperty
    {
        public BACnetPropertyRecipientList() : base(PROPERTY_ID.PROP_RECIPIENT_LIST)
        {
        }
    }

    /// <summary>
    /// What the diagnostics build before they read or write a property of an object
    /// </summary>
    public partial class BACnetProperty
    {
        /// <summary>
        /// The properties whose value is a BACnetARRAY (as far as the diagnostics ask)
        /// </summary>
        static readonly PROPERTY_ID[] arrayProperties = { PROPERTY_ID.PROP_OBJECT_LIST, PROPERTY_ID.PROP_STRUCTURED_OBJECT_LIST, PROPERTY_ID.PROP_PRIORITY_ARRAY,
            PROPERTY_ID.PROP_STATE_TEXT, PROPERTY_ID.PROP_EVENT_TIME_STAMPS, PROPERTY_ID.PROP_PROPERTY_LIST, PROPERTY_ID.PROP_PRIORITY,
            PROPERTY_ID.PROP_WEEKLY_SCHEDULE,
            PROPERTY_ID.PROP_CONFIGURATION_FILES, PROPERTY_ID.PROP_ALARM_VALUES, PROPERTY_ID.PROP_FAULT_VALUES };

        public static bool IsArrayProperty(PROPERTY_ID propertyID)
        {
            return arrayProperties.Contains(propertyID);
        }

        /// <summary>
        /// An empty property of obj (a BACnetPropertyTypeArray for an array property), holding the value obj already has, if any
        /// </summary>
        public static BACnetProperty Factory(BACnetObject obj, PROPERTY_ID propertyID)
        {
            BACnetProperty known = obj?.FindProperty(propertyID);
            IEnumerable<BACnetDatatype> values = known == null ? new List<BACnetDatatype>() : known.values;
            BACnetProperty prop = IsArrayProperty(propertyID) ? new BACnetPropertyTypeArray(propertyID, values) : new BACnetProperty(propertyID, values);
            prop.parentBACnetObject = obj;
            return prop;
        }

        /// <summary>
        /// A value to send in a write whose outcome does not depend on the value: the value known, else Null
        /// </summary>
        public BACnetDatatype GetDummyDatatypeForWrite()
        {
            return GetBACnetApplicationData() ?? new BACnetDatatypeNull();
        }
    }

    /// <summary>
    /// The System_Status property of a Device object
    /// </summary>
    public class BACnetPropertySystemStatus : BACnetPropertyWithSingleValue
    {
        public enum DEVICE_STATUS
        {
            DEVICE_STATUS_OPERATIONAL = 0,
            DEVICE_STATUS_OPERATIONAL_READ_ONLY = 1,
            DEVICE_STATUS_DOWNLOAD_REQUIRED = 2,
            DEVICE_STATUS_DOWNLOAD_IN_PROGRESS = 3,
            DEVICE_STATUS_NON_OPERATIONAL = 4,
            DEVICE_STATUS_BACKUP_IN_PROGRESS = 5,
        }

        public BACnetPropertySystemStatus(BACnetDatatype value) : base(PROPERTY_ID.PROP_SYSTEM_STATUS, value)
        {
        }

        public override string ToString()
        {
            uint? v = value?.ToUInt();
            return v == null ? "?" : ((DEVICE_STATUS)v.Value).ToString();
        }
    }

    public class BACnetPropertyProtocolVersion : BACnetPropertyWithSingleValue
    {
        public BACnetPropertyProtocolVersion(BACnetDatatype value) : base(PROPERTY_ID.PROP_PROTOCOL_VERSION, value)
        {
        }
    }

    public class BACnetPropertyProtocolRevision : BACnetPropertyWithSingleValue
    {
        public BACnetPropertyProtocolRevision(BACnetDatatype value) : base(PROPERTY_ID.PROP_PROTOCOL_REVISION, value)
        {
        }
    }

    /// <summary>
    /// The Structured_Object_List property (the whole array) of a Structured View object
    /// </summary>
    public class BACnetPropertyStructuredObjectList : BACnetPropertyTypeArray
    {
        public BACnetPropertyStructuredObjectList(IEnumerable<BACnetDatatype> values) : base(PROPERTY_ID.PROP_STRUCTURED_OBJECT_LIST, values)
        {
        }
    }
}
