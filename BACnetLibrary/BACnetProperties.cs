// BACnetProperty family: a property identifier with its value(s) (a list of BACnetDatatype) and optional array index.
// BACnetPropertyWithSingleValue holds one value (.value); BACnetPropertyObjectIdentifier, BACnetPropertySegmentation and
// BACnetPropertyVendorIdentifier are the typed ones. BACnetProperty.Factory(propertyID, arrayIndex, values) picks the right
// class for decoded data (e.g. a ReadProperty ack); Encode(bbuf) writes the values as application-tagged data.
using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibrary;
using static BACnetLibrary.BACnetEnums;

namespace BACnetLibrary
{
    public class BACnetProperty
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
            if (arrayIndex == null && propertyID == PROPERTY_ID.PROP_OBJECT_LIST)
            {
                prop = new BACnetPropertyObjectList(values);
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

        public override bool Equals(object obj)
        {
            BACnetPropertyObjectIdentifier o = obj as BACnetPropertyObjectIdentifier;
            return o != null && objectID.Equals(o.objectID);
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
    public class BACnetPropertyObjectTypesSupported : BACnetPropertyWithSingleValue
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
    /// BACnetPropertyValue (clause 21): a property identifier, optional array index, value and optional priority, as written
    /// by WritePropertyMultiple
    /// </summary>
    public class BACnetPropertyValue : BACnetProperty
    {
        public BACnetPropertyValue(PROPERTY_ID propertyID, IEnumerable<BACnetDatatype> values) : base(propertyID, values)
        {
        }
    }
}
