using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using static BACnetLibrary.BACnetEnums;

namespace BACnetLibrary
{
    /// <summary>
    /// What we have learned about one BACnet object: its identifier and the properties read so far
    /// </summary>
    public partial class BACnetObject
    {
        public BACnetPropertyObjectIdentifier propObjectID;
        public List<BACnetProperty> propertyList = new List<BACnetProperty>();
        /// <summary>
        /// The device that holds the object (null for objects not yet tied to a device); reads and writes go to it
        /// </summary>
        public BACnetDevice parentDevice;

        public BACnetObject(BACnetDatatypeObjectIdentifier objectID)
        {
            propObjectID = new BACnetPropertyObjectIdentifier(objectID);
            propertyList.Add(propObjectID);
        }

        /// <summary>
        /// The property (the whole value, not an array element, if both are known), or null if not read yet
        /// </summary>
        public BACnetProperty FindProperty(PROPERTY_ID propertyID)
        {
            lock (propertyList)
            {
                BACnetProperty whole = propertyList.Find(p => p.propertyID == propertyID && p.arrayIndex == null);
                return whole ?? propertyList.Find(p => p.propertyID == propertyID);
            }
        }

        /// <summary>
        /// Adds the property, or replaces the one with the same identifier and array index. A new Object_Identifier
        /// (e.g. the answer to a wildcard read) becomes propObjectID.
        /// </summary>
        public BACnetProperty EstablishPropertyWithUpdate(BACnetProperty property)
        {
            if (property == null) return null;
            lock (propertyList)
            {
                propertyList.RemoveAll(p => p.propertyID == property.propertyID && p.arrayIndex == property.arrayIndex);
                if (property.propertyID == PROPERTY_ID.PROP_OBJECT_IDENTIFIER && property.arrayIndex == null)
                {
                    BACnetPropertyObjectIdentifier poid = property as BACnetPropertyObjectIdentifier;
                    if (poid == null && property.GetBACnetApplicationData() is BACnetDatatypeObjectIdentifier doid)
                    {
                        poid = new BACnetPropertyObjectIdentifier(doid);
                    }
                    if (poid != null)
                    {
                        propertyList.Remove(propObjectID);
                        propObjectID = poid;
                        property = poid;
                    }
                }
                propertyList.Add(property);
            }
            property.parentBACnetObject = this;
            return property;
        }

        public void StoreProperty(PROPERTY_ID propertyID, BACnetProperty property)
        {
            if (property == null) return;
            if (property.propertyID == null) property.propertyID = propertyID;
            EstablishPropertyWithUpdate(property);
        }

        public void StoreProperty(BACnetProperty property)
        {
            EstablishPropertyWithUpdate(property);
        }

        /// <summary>
        /// The first property held of this class (e.g. typeof(BACnetPropertyModelName)), or null
        /// </summary>
        public BACnetProperty FindProperty(System.Type propertyClass)
        {
            lock (propertyList)
            {
                return propertyList.Find(p => propertyClass.IsInstanceOfType(p));
            }
        }

        /// <summary>
        /// WriteProperty of this object at its device. priority 1..16, or 0 for none; arrayIndex -1 writes the whole value.
        /// When the device accepts (SimpleACK) and storeIfAccepted is set, the value is stored in the object.
        /// Returns RespTypeSimpleAck, a RespTypeError, or a RespTypeTimeout; timeouts and errors that are not tolerated are logged.
        /// </summary>
        public RespType WriteProperty(PROPERTY_ID propertyID, BACnetDatatype value, int priority, int arrayIndex = -1, bool timeoutsTolerated = false,
            bool errorsTolerated = false, uint retries = 3, bool storeIfAccepted = true)
        {
            BACnetDevice dev = parentDevice;
            BACnetManager mgr = dev?.bacnetManager;
            if (mgr == null)
            {
                return new RespTypeTimeout(dev?.bacnetRoute, "object " + this + " has no device to write to");
            }
            APDUconfirmedServiceRequestWriteProperty wp = new APDUconfirmedServiceRequestWriteProperty(propObjectID.objectID, propertyID,
                arrayIndex < 0 ? (uint?)null : (uint)arrayIndex, value, priority <= 0 ? (uint?)null : (uint)priority);
            BACnetAddress dadr = dev.bacnetRoute.destinationAddressForNPCI;
            ExchangeType res = mgr.SendAndWait(dev.bacnetRoute, true, id =>
            {
                wp.invokeID = id;
                return OutgoingMessages.Build(wp, dadr, false);
            }, null, BACnetNode.defaultTimeoutMs, retries, null);
            RespType rt = res as RespType ?? new RespTypeTimeout(res?.bacnetRoute, "unexpected " + res);
            if (rt is RespTypeSimpleAck)
            {
                if (storeIfAccepted)
                {
                    BACnetProperty written = new BACnetPropertyWithSingleValue(propertyID, value);
                    written.arrayIndex = wp.arrayIndex;
                    EstablishPropertyWithUpdate(written);
                }
            }
            else if (rt is RespTypeTimeout && !timeoutsTolerated)
            {
                Reporters.Reports.MessageProtocol("m2992 - WriteProperty " + propertyID + " of " + this + " at " + dev.bacnetRoute + " timed out");
            }
            else if (!(rt is RespTypeTimeout) && !errorsTolerated)
            {
                Reporters.Reports.MessageProtocol("m2993 - WriteProperty " + propertyID + " of " + this + " at " + dev.bacnetRoute + ": " + rt);
            }
            return rt;
        }

        /// <summary>
        /// The object of device with this identifier: the one the device already holds, else a new one added to it
        /// (the device's own Device object for its identifier)
        /// </summary>
        public static BACnetObject Factory(BACnetDevice device, BACnetDatatypeObjectIdentifier objectID)
        {
            if (objectID == null) return null;
            if (device == null) return new BACnetObject(objectID);
            if (device.bacnetDeviceObject != null && device.bacnetDeviceObject.propObjectID.objectID.Equals(objectID))
            {
                device.bacnetDeviceObject.parentDevice = device;
                return device.bacnetDeviceObject;
            }
            lock (device.listOfObjects)
            {
                BACnetObject bo = device.listOfObjects.Find(o => o.propObjectID.objectID.Equals(objectID));
                if (bo == null)
                {
                    bo = objectID.objectType == OBJECT_TYPE.OBJECT_NOTIFICATION_CLASS ? new BO_NotificationClass(objectID)
                        : objectID.objectType == OBJECT_TYPE.OBJECT_ANALOG_INPUT ? new BO_AnalogInput(device, objectID)
                        : objectID.objectType == OBJECT_TYPE.OBJECT_ANALOG_OUTPUT ? new BO_AnalogOutput(device, objectID)
                        : objectID.objectType == OBJECT_TYPE.OBJECT_BINARY_INPUT ? new BO_BinaryInput(device, objectID)
                        : objectID.objectType == OBJECT_TYPE.OBJECT_BINARY_OUTPUT ? new BO_BinaryOutput(device, objectID)
                        : BACnetObjectWithPresentValue.HasPresentValue(objectID.objectType) ? new BACnetObjectWithPresentValue(objectID) : new BACnetObject(objectID);
                    device.listOfObjects.Add(bo);
                }
                bo.parentDevice = device;
                return bo;
            }
        }

        /// <summary>
        /// ReadProperty of this object at its device (index -1: the whole value). A value read is stored in the object.
        /// Returns RespTypeComplexAck (RespTypeRead), a RespTypeError, or a RespTypeTimeout.
        /// </summary>
        public RespType ReadPropertyResp(PROPERTY_ID propertyID, int index, bool timeoutsTolerated, bool errorsTolerated, uint retries, uint timeoutMs, Stopwatch latencyStopwatch)
        {
            if (parentDevice == null)
            {
                latencyStopwatch?.Stop();
                return new RespTypeTimeout(null, "object " + this + " belongs to no device");
            }
            uint? arrayIndex = index < 0 ? (uint?)null : (uint)index;
            RespType rt = parentDevice.ReadProperty(propObjectID.objectID, propertyID, arrayIndex, timeoutsTolerated, errorsTolerated, timeoutMs, retries, latencyStopwatch);
            if (rt.bacnetInPacket?.metaComments != null)
            {
                metacomments.commentList.AddRange(rt.bacnetInPacket.metaComments.commentList);
            }
            BACnetProperty bp = rt.GetBACnetProperty();
            if (bp != null)
            {
                EstablishPropertyWithUpdate(bp);
            }
            return rt;
        }

        public string modelName
        {
            get { return FindProperty(PROPERTY_ID.PROP_MODEL_NAME)?.ToString(); }
        }

        public BACnetProperty vendorID
        {
            get { return FindProperty(PROPERTY_ID.PROP_VENDOR_IDENTIFIER); }
        }

        static readonly PROPERTY_ID[] requiredForAll = { PROPERTY_ID.PROP_OBJECT_IDENTIFIER, PROPERTY_ID.PROP_OBJECT_NAME, PROPERTY_ID.PROP_OBJECT_TYPE };

        /// <summary>
        /// The properties clause 12 requires of every object of this type (the common ones, Property_List from revision 14,
        /// and those of the commonest object types)
        /// </summary>
        public static List<PROPERTY_ID> PropertiesRequired(OBJECT_TYPE objectType, uint protocolRevision)
        {
            List<PROPERTY_ID> res = new List<PROPERTY_ID>(requiredForAll);
            if (protocolRevision >= 14) res.Add(PROPERTY_ID.PROP_PROPERTY_LIST);
            switch (objectType)
            {
                case OBJECT_TYPE.OBJECT_ANALOG_INPUT:
                case OBJECT_TYPE.OBJECT_ANALOG_OUTPUT:
                case OBJECT_TYPE.OBJECT_ANALOG_VALUE:
                    res.AddRange(new[] { PROPERTY_ID.PROP_PRESENT_VALUE, PROPERTY_ID.PROP_STATUS_FLAGS, PROPERTY_ID.PROP_EVENT_STATE, PROPERTY_ID.PROP_OUT_OF_SERVICE, PROPERTY_ID.PROP_UNITS });
                    if (objectType == OBJECT_TYPE.OBJECT_ANALOG_OUTPUT) res.AddRange(new[] { PROPERTY_ID.PROP_PRIORITY_ARRAY, PROPERTY_ID.PROP_RELINQUISH_DEFAULT });
                    break;
                case OBJECT_TYPE.OBJECT_BINARY_INPUT:
                case OBJECT_TYPE.OBJECT_BINARY_OUTPUT:
                case OBJECT_TYPE.OBJECT_BINARY_VALUE:
                    res.AddRange(new[] { PROPERTY_ID.PROP_PRESENT_VALUE, PROPERTY_ID.PROP_STATUS_FLAGS, PROPERTY_ID.PROP_EVENT_STATE, PROPERTY_ID.PROP_OUT_OF_SERVICE });
                    if (objectType != OBJECT_TYPE.OBJECT_BINARY_VALUE) res.Add(PROPERTY_ID.PROP_POLARITY);
                    if (objectType == OBJECT_TYPE.OBJECT_BINARY_OUTPUT) res.AddRange(new[] { PROPERTY_ID.PROP_PRIORITY_ARRAY, PROPERTY_ID.PROP_RELINQUISH_DEFAULT });
                    break;
                case OBJECT_TYPE.OBJECT_MULTI_STATE_INPUT:
                case OBJECT_TYPE.OBJECT_MULTI_STATE_OUTPUT:
                case OBJECT_TYPE.OBJECT_MULTI_STATE_VALUE:
                    res.AddRange(new[] { PROPERTY_ID.PROP_PRESENT_VALUE, PROPERTY_ID.PROP_STATUS_FLAGS, PROPERTY_ID.PROP_EVENT_STATE, PROPERTY_ID.PROP_OUT_OF_SERVICE, PROPERTY_ID.PROP_NUMBER_OF_STATES });
                    if (objectType == OBJECT_TYPE.OBJECT_MULTI_STATE_OUTPUT) res.AddRange(new[] { PROPERTY_ID.PROP_PRIORITY_ARRAY, PROPERTY_ID.PROP_RELINQUISH_DEFAULT });
                    break;
                case OBJECT_TYPE.OBJECT_DEVICE:
                    res.AddRange(new[] { PROPERTY_ID.PROP_SYSTEM_STATUS, PROPERTY_ID.PROP_VENDOR_NAME, PROPERTY_ID.PROP_VENDOR_IDENTIFIER, PROPERTY_ID.PROP_MODEL_NAME,
                        PROPERTY_ID.PROP_FIRMWARE_REVISION, PROPERTY_ID.PROP_APPLICATION_SOFTWARE_VERSION, PROPERTY_ID.PROP_PROTOCOL_VERSION, PROPERTY_ID.PROP_PROTOCOL_REVISION,
                        PROPERTY_ID.PROP_PROTOCOL_SERVICES_SUPPORTED, PROPERTY_ID.PROP_PROTOCOL_OBJECT_TYPES_SUPPORTED, PROPERTY_ID.PROP_OBJECT_LIST, PROPERTY_ID.PROP_MAX_APDU_LENGTH_ACCEPTED,
                        PROPERTY_ID.PROP_SEGMENTATION_SUPPORTED, PROPERTY_ID.PROP_APDU_TIMEOUT, PROPERTY_ID.PROP_NUMBER_OF_APDU_RETRIES, PROPERTY_ID.PROP_DEVICE_ADDRESS_BINDING,
                        PROPERTY_ID.PROP_DATABASE_REVISION });
                    break;
            }
            return res;
        }

        static readonly OBJECT_TYPE[] intrinsicReporting =
        {
            OBJECT_TYPE.OBJECT_ANALOG_INPUT, OBJECT_TYPE.OBJECT_ANALOG_OUTPUT, OBJECT_TYPE.OBJECT_ANALOG_VALUE,
            OBJECT_TYPE.OBJECT_BINARY_INPUT, OBJECT_TYPE.OBJECT_BINARY_OUTPUT, OBJECT_TYPE.OBJECT_BINARY_VALUE,
            OBJECT_TYPE.OBJECT_MULTI_STATE_INPUT, OBJECT_TYPE.OBJECT_MULTI_STATE_OUTPUT, OBJECT_TYPE.OBJECT_MULTI_STATE_VALUE,
            OBJECT_TYPE.OBJECT_LOOP, OBJECT_TYPE.OBJECT_LIFE_SAFETY_POINT, OBJECT_TYPE.OBJECT_LIFE_SAFETY_ZONE, OBJECT_TYPE.OBJECT_ACCUMULATOR,
            OBJECT_TYPE.OBJECT_PULSE_CONVERTER, OBJECT_TYPE.OBJECT_EVENT_ENROLLMENT, OBJECT_TYPE.OBJECT_TRENDLOG, OBJECT_TYPE.OBJECT_TREND_LOG_MULTIPLE,
            OBJECT_TYPE.OBJECT_EVENT_LOG,
        };

        static readonly PROPERTY_ID[] eventReportingProperties =
        {
            PROPERTY_ID.PROP_EVENT_TIME_STAMPS, PROPERTY_ID.PROP_EVENT_ENABLE, PROPERTY_ID.PROP_ACKED_TRANSITIONS, PROPERTY_ID.PROP_NOTIFY_TYPE,
            PROPERTY_ID.PROP_NOTIFICATION_CLASS, PROPERTY_ID.PROP_EVENT_DETECTION_ENABLE,
        };

        /// <summary>
        /// The object types that clause 12 gives the COV increments, COV_Period and Limit_Enable
        /// </summary>
        static readonly Dictionary<PROPERTY_ID, OBJECT_TYPE[]> typesWithProperty = new Dictionary<PROPERTY_ID, OBJECT_TYPE[]>
        {
            { PROPERTY_ID.PROP_COVINCREMENT, new[] { OBJECT_TYPE.OBJECT_ANALOG_INPUT, OBJECT_TYPE.OBJECT_ANALOG_OUTPUT, OBJECT_TYPE.OBJECT_ANALOG_VALUE, OBJECT_TYPE.OBJECT_LOOP,
                OBJECT_TYPE.OBJECT_PULSE_CONVERTER, OBJECT_TYPE.OBJECT_LARGE_ANALOG_VALUE, OBJECT_TYPE.OBJECT_INTEGER_VALUE, OBJECT_TYPE.OBJECT_POSITIVE_INTEGER_VALUE,
                OBJECT_TYPE.OBJECT_LIGHTING_OUTPUT } },
            { PROPERTY_ID.PROP_COV_PERIOD, new[] { OBJECT_TYPE.OBJECT_PULSE_CONVERTER } },
            { PROPERTY_ID.PROP_CLIENT_COV_INCREMENT, new[] { OBJECT_TYPE.OBJECT_TRENDLOG } },
            { PROPERTY_ID.PROP_LIMIT_ENABLE, new[] { OBJECT_TYPE.OBJECT_ANALOG_INPUT, OBJECT_TYPE.OBJECT_ANALOG_OUTPUT, OBJECT_TYPE.OBJECT_ANALOG_VALUE,
                OBJECT_TYPE.OBJECT_ACCUMULATOR, OBJECT_TYPE.OBJECT_PULSE_CONVERTER, OBJECT_TYPE.OBJECT_LARGE_ANALOG_VALUE, OBJECT_TYPE.OBJECT_INTEGER_VALUE,
                OBJECT_TYPE.OBJECT_POSITIVE_INTEGER_VALUE } },
        };

        /// <summary>
        /// Could an object of this type have this property at all? The event reporting properties only exist on the types that
        /// support intrinsic reporting (or are Event Enrollments), the COV increments, COV_Period and Limit_Enable on the types
        /// clause 12 gives them; everything else is assumed possible.
        /// </summary>
        public static bool couldHaveProperty(OBJECT_TYPE objectType, PROPERTY_ID propertyID)
        {
            if (requiredForAll.Contains(propertyID)) return true;
            if (eventReportingProperties.Contains(propertyID)) return intrinsicReporting.Contains(objectType);
            if (typesWithProperty.TryGetValue(propertyID, out OBJECT_TYPE[] types)) return types.Contains(objectType);
            return true;
        }

        public BACnetProperty propObjectName
        {
            get { return FindProperty(PROPERTY_ID.PROP_OBJECT_NAME); }
        }

        public BACnetProperty propDescription
        {
            get { return FindProperty(PROPERTY_ID.PROP_DESCRIPTION); }
        }

        public override string ToString()
        {
            return "" + propObjectID;
        }
    }

    /// <summary>
    /// The Device object of a BACnet device
    /// </summary>
    public class BO_DeviceObject : BACnetObject
    {
        /// <summary>
        /// The device's object with this identifier, seen as a Device object (reads and writes go to the device)
        /// </summary>
        public BO_DeviceObject(BACnetDevice device, BACnetDatatypeObjectIdentifier objectID) : base(objectID)
        {
            parentDevice = device;
        }

        public BO_DeviceObject(uint deviceInstance) : base(new BACnetDatatypeObjectIdentifier(OBJECT_TYPE.OBJECT_DEVICE, deviceInstance, false))
        {
        }

        /// <summary>
        /// The ReinitializeDevice warmstart password the user entered in Device Settings (null: none)
        /// </summary>
        public string passwordWarmstart
        {
            get { return parentDevice?.deviceParameters.warmstartPassword; }
        }

        public BO_DeviceObject(uint deviceInstance, string objectName) : this(deviceInstance)
        {
            if (!string.IsNullOrEmpty(objectName))
            {
                EstablishPropertyWithUpdate(new BACnetPropertyWithSingleValue(PROPERTY_ID.PROP_OBJECT_NAME, new BACnetDatatypeCharacterString(objectName)));
            }
        }

        /// <summary>
        /// true while we do not know the device's instance (the wildcard 4194303)
        /// </summary>
        public bool isWildcard
        {
            get { return propObjectID.objectInstance == BACnetDevice.BACNET_MAX_INSTANCE; }
        }

        public BACnetPropertyObjectList propertyObjectList
        {
            get { return FindProperty(PROPERTY_ID.PROP_OBJECT_LIST) as BACnetPropertyObjectList; }
        }
    }

    /// <summary>
    /// A Notification Class object
    /// </summary>
    public class BO_NotificationClass : BACnetObject
    {
        public BO_NotificationClass(BACnetDatatypeObjectIdentifier objectID) : base(objectID)
        {
        }
    }

    /// <summary>
    /// An Analog Output object of a device (new BO_AnalogOutput(device, objectID) or (device, instance))
    /// </summary>
    public class BO_AnalogOutput : BACnetObjectWithPresentValue
    {
        public BO_AnalogOutput(BACnetDevice device, BACnetDatatypeObjectIdentifier objectID) : base(objectID)
        {
            parentDevice = device;
        }

        public BO_AnalogOutput(BACnetDevice device, uint instance) : this(device, new BACnetDatatypeObjectIdentifier(OBJECT_TYPE.OBJECT_ANALOG_OUTPUT, instance, false))
        {
        }

        /// <summary>
        /// The Status_Flags as last read (ReadPropertyResp(PROPERTY_ID.STATUS_FLAGS)), null if not read yet
        /// </summary>
        public BACnetPropertyStatusFlags propStatusFlags
        {
            get { return FindProperty(PROPERTY_ID.PROP_STATUS_FLAGS) as BACnetPropertyStatusFlags; }
        }

        /// <summary>
        /// The Out_Of_Service as last read, null if not read yet
        /// </summary>
        public BACnetProperty outOfService
        {
            get { return FindProperty(PROPERTY_ID.PROP_OUT_OF_SERVICE); }
        }
    }

    /// <summary>
    /// What a diagnostic looks for when it wants an object to overwrite: the object type, and flags the object must meet
    /// </summary>
    public partial class DesiredOverwriteableObject
    {
        [System.Flags]
        public enum OptionFlags
        {
            None = 0,
            NotOutOfService = 0x01,
            NotOverridden = 0x02,
            NotCommandable = 0x04,
            HasInheritedValue = 0x08,
            UsesReliability = 0x10,
            Writable = 0x20,
            nonCommand = NotCommandable,
            BAC = 0x40,
            BAC1Support = 0x80,
        }

        public OBJECT_TYPE type;
        public OptionFlags options;

        public DesiredOverwriteableObject(OBJECT_TYPE type, OptionFlags options)
        {
            this.type = type;
            this.options = options;
        }
    }

    /// <summary>
    /// What the alarm diagnostics ask of an object: reads and writes at its device, values kept aside for restoring, and
    /// two macros (is the object out of alarm, what are its alarm limits)
    /// </summary>
    public partial class BACnetObject
    {
        /// <summary>
        /// Values read by ShelveProperty, to be written back when a diagnostic is done
        /// </summary>
        public List<BACnetProperty> shelvedProperties = new List<BACnetProperty>();

        public bool isBinary
        {
            get
            {
                OBJECT_TYPE t = propObjectID.objectType;
                return t == OBJECT_TYPE.OBJECT_BINARY_INPUT || t == OBJECT_TYPE.OBJECT_BINARY_OUTPUT || t == OBJECT_TYPE.OBJECT_BINARY_VALUE;
            }
        }

        /// <summary>
        /// The property as read now (whole value), or null if the device did not give it
        /// </summary>
        public BACnetProperty ReadProperty(PROPERTY_ID propertyID)
        {
            return ReadProperty(propertyID, -1, false);
        }

        public BACnetProperty ReadProperty(PROPERTY_ID propertyID, int index, bool timeoutsTolerated)
        {
            return ReadPropertyResp(propertyID, index, timeoutsTolerated, true, 3, BACnetNode.defaultTimeoutMs, null).GetBACnetProperty();
        }

        /// <summary>
        /// Reads the property and keeps its value in shelvedProperties (nothing is kept if it cannot be read)
        /// </summary>
        public void ShelveProperty(PROPERTY_ID propertyID)
        {
            BACnetProperty bp = ReadProperty(propertyID, -1, true);
            if (bp == null) return;
            lock (shelvedProperties)
            {
                shelvedProperties.RemoveAll(p => p.propertyID == propertyID);
                shelvedProperties.Add(bp);
            }
        }

        /// <summary>
        /// WriteProperty of all the property's values (a list such as a Recipient_List included) at priority (0: none).
        /// Returns RespTypeSimpleAck, a RespTypeError, or a RespTypeTimeout; an accepted value is stored in the object.
        /// </summary>
        public RespType WritePropertyResp(BACnetProperty property, int priority = 0)
        {
            BACnetDevice dev = parentDevice;
            BACnetManager mgr = dev?.bacnetManager;
            if (mgr == null || property?.propertyID == null)
            {
                return new RespTypeTimeout(dev?.bacnetRoute, "object " + this + " has no device to write to");
            }
            BACnetOutPacket opkt = new BACnetOutPacket(dev);
            opkt.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROPERTY);
            opkt.SetObjectID(propObjectID);
            opkt.SetPropertyID(property.propertyID.Value);
            opkt.arrayIndex = property.arrayIndex;
            opkt.SetPriority(priority);
            opkt.SetBACnetPropertyToWrite(property);
            ExchangeType res = mgr.SendAndWait(dev.bacnetRoute, true, id =>
            {
                APDUConfirmedService apdu = opkt.BuildConfirmedRequest();
                apdu.invokeID = id;
                opkt.bacnetMessage = apdu;
                return opkt.Encode();
            }, null, BACnetNode.defaultTimeoutMs, 3, null);
            RespType rt = res as RespType ?? new RespTypeTimeout(res?.bacnetRoute, "unexpected " + res);
            bool held;
            lock (propertyList)
            {
                held = propertyList.Any(p => ReferenceEquals(p, property));
            }
            // a property the object holds (as read from it) holds the value written already, and stays the one held
            if (rt is RespTypeSimpleAck && !held)
            {
                EstablishPropertyWithUpdate(BACnetProperty.Factory(property.propertyID.Value, property.arrayIndex, new List<BACnetDatatype>(property.values)));
            }
            return rt;
        }

        public RespType WritePropertyResp(PROPERTY_ID propertyID, BACnetDatatype value)
        {
            return WritePropertyResp(new BACnetPropertyWithSingleValue(propertyID, value));
        }

        /// <summary>
        /// True if the device accepted the write
        /// </summary>
        public bool WriteProperty(BACnetProperty property)
        {
            return WritePropertyResp(property) is RespTypeSimpleAck;
        }

        public bool WriteProperty(PROPERTY_ID propertyID, uint value)
        {
            return WritePropertyResp(propertyID, new BACnetDatatypeUnsigned(value)) is RespTypeSimpleAck;
        }

        public RespType WritePresentValue(BACnetDatatype value, int priority)
        {
            return WritePropertyResp(new BACnetPropertyWithSingleValue(PROPERTY_ID.PROP_PRESENT_VALUE, value), priority);
        }

        /// <summary>
        /// True if the object's Event_State reads back as NORMAL; otherwise errMsg says why not
        /// </summary>
        public bool MacroClearAlarm(out string errMsg)
        {
            BACnetProperty es = ReadProperty(PROPERTY_ID.PROP_EVENT_STATE, -1, true);
            if (es == null)
            {
                errMsg = "tpde01703 - Could not read the Event_State of " + this;
                return false;
            }
            if (es.ToUInt() != 0)
            {
                errMsg = "tpde01704 - " + this + " is still not NORMAL (Event_State " + es + ")";
                return false;
            }
            errMsg = null;
            return true;
        }

        /// <summary>
        /// Reads High_Limit, Low_Limit and Deadband; false (errMsg says which) if one cannot be read
        /// </summary>
        public bool MacroEstablishAlarmLimits(out BACnetDatatype hiLimit, out BACnetDatatype lowLimit, out BACnetDatatype deadband, out string errMsg)
        {
            hiLimit = ReadProperty(PROPERTY_ID.PROP_HIGH_LIMIT, -1, true)?.GetBACnetApplicationData();
            lowLimit = ReadProperty(PROPERTY_ID.PROP_LOW_LIMIT, -1, true)?.GetBACnetApplicationData();
            deadband = ReadProperty(PROPERTY_ID.PROP_DEADBAND, -1, true)?.GetBACnetApplicationData();
            errMsg = hiLimit == null ? "tpde01705 - Could not read High_Limit of " + this
                : lowLimit == null ? "tpde01706 - Could not read Low_Limit of " + this
                : deadband == null ? "tpde01707 - Could not read Deadband of " + this : null;
            return errMsg == null;
        }

        /// <summary>
        /// MacroEstablishAlarmLimits with the limits as numbers (0 for a limit that cannot be read)
        /// </summary>
        public bool MacroEstablishAlarmLimits(out double hiLimit, out double lowLimit, out double deadband, out string errMsg)
        {
            bool ok = MacroEstablishAlarmLimits(out BACnetDatatype hi, out BACnetDatatype low, out BACnetDatatype db, out errMsg);
            hiLimit = hi?.ToReal() ?? 0;
            lowLimit = low?.ToReal() ?? 0;
            deadband = db?.ToReal() ?? 0;
            return ok;
        }

        /// <summary>
        /// Writes a number to Present_Value in the datatype of the object's type: Integer (integer value), Unsigned (positive integer
        /// value), Double (large analog value), else Real
        /// </summary>
        public RespType WritePresentValue(double value, int priority)
        {
            BACnetDatatype dt;
            switch (GetTypeBACnet())
            {
                case BACnetEnums.OBJECT_TYPE.OBJECT_INTEGER_VALUE:
                    dt = new BACnetDatatypeSigned((long)System.Math.Round(value));
                    break;
                case BACnetEnums.OBJECT_TYPE.OBJECT_POSITIVE_INTEGER_VALUE:
                    dt = new BACnetDatatypeUnsigned((ulong)System.Math.Max(0, System.Math.Round(value)));
                    break;
                case BACnetEnums.OBJECT_TYPE.OBJECT_LARGE_ANALOG_VALUE:
                    dt = new BACnetDatatypeDouble(value);
                    break;
                default:
                    dt = new BACnetDatatypeReal(value);
                    break;
            }
            return WritePresentValue(dt, priority);
        }
    }

    /// <summary>
    /// The requests the diagnostics send to one object: single-property ReadPropertyMultiple / WritePropertyMultiple, ReadRange by
    /// position, and reads that must give a value
    /// </summary>
    public partial class BACnetObject
    {
        public RespType ReadPropertyResp(PROPERTY_ID propertyID, int index, bool timeoutsTolerated, bool errorsTolerated)
        {
            return ReadPropertyResp(propertyID, index, timeoutsTolerated, errorsTolerated, 3, BACnetNode.defaultTimeoutMs, null);
        }

        /// <summary>
        /// The property read; ExceptionDiagFail (with errorTag) if none came
        /// </summary>
        public BACnetProperty ReadProperty(PROPERTY_ID propertyID, int index, bool timeoutsTolerated, uint retries, string errorTag)
        {
            RespType rt = ReadPropertyResp(propertyID, index, timeoutsTolerated, true, retries, BACnetNode.defaultTimeoutMs, null);
            BACnetProperty bp = rt.GetBACnetProperty();
            if (bp == null)
            {
                throw new ExceptionDiagFail(errorTag + " - Could not read " + this + "." + propertyID + ": " + rt);
            }
            return bp;
        }

        /// <summary>
        /// The property read as an unsigned number, null if it cannot be read
        /// </summary>
        public uint? ReadPropertyUint(PROPERTY_ID propertyID)
        {
            return ReadProperty(propertyID, -1, true)?.GetBACnetApplicationData()?.ToUInt();
        }

        /// <summary>
        /// The properties to test: the object's Property_List (plus the 3 it leaves out), else the ones its type requires
        /// (errorMsg says why the list could not be read; empty if it was)
        /// </summary>
        public List<PROPERTY_ID> EstablishListOfProperties(out string errorMsg)
        {
            errorMsg = "";
            List<PROPERTY_ID> res = new List<PROPERTY_ID>(requiredForAll);
            RespType rt = ReadPropertyResp(PROPERTY_ID.PROP_PROPERTY_LIST, -1, true, true);
            BACnetProperty list = rt.GetBACnetProperty();
            if (list != null)
            {
                foreach (BACnetDatatype d in list.values)
                {
                    uint? pid = d.ToUInt();
                    if (pid != null && !res.Contains((PROPERTY_ID)pid.Value)) res.Add((PROPERTY_ID)pid.Value);
                }
                return res;
            }
            errorMsg = "Could not read the Property_List of " + this + " (" + rt + "), using the required properties";
            uint revision = parentDevice == null ? 0 : parentDevice.EstablishProtocolRevision();
            return PropertiesRequired(propObjectID.objectID.objectType, revision);
        }

        RespType SendToDevice(APDUConfirmedService.CONFIRMED_SERVICE service, BaseLibrary.BuildBufferBase serviceRequest)
        {
            if (parentDevice == null)
            {
                return new RespTypeTimeout(null, "object " + this + " belongs to no device");
            }
            return parentDevice.SendConfirmedRequestResp(service, serviceRequest.ToArray());
        }

        /// <summary>
        /// ReadPropertyMultiple of one property of this object (index -1: the whole value)
        /// </summary>
        public RespType ReadPropertyMultipleResp(PROPERTY_ID propertyID, int index, bool timeoutsTolerated, bool errorsTolerated)
        {
            BaseLibrary.BuildBufferBase b = new BaseLibrary.BuildBufferBase();
            propObjectID.objectID.EncodeContext(b, 0);
            BACnetTag.EncodeOpening(b, 1);
            BACnetDatatype.EncodeContextEnumerated(b, 0, (uint)propertyID);
            if (index >= 0) BACnetDatatype.EncodeContextUnsigned(b, 1, (uint)index);
            BACnetTag.EncodeClosing(b, 1);
            return SendToDevice(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROP_MULTIPLE, b);
        }

        /// <summary>
        /// WriteProperty of one value (priority null: none; arrayIndex -1: the whole value); nothing is stored
        /// </summary>
        public RespType WritePropertyResp(PROPERTY_ID propertyID, BACnetDatatype value, bool timeoutsTolerated, bool errorsTolerated, int? priority = null, int arrayIndex = -1)
        {
            return WriteProperty(propertyID, value, priority ?? 0, arrayIndex, timeoutsTolerated, errorsTolerated, 3, false);
        }

        /// <summary>
        /// WritePropertyMultiple of one value of this object (priority null: none; arrayIndex -1: the whole value)
        /// </summary>
        public RespType WritePropertyMultipleResp(PROPERTY_ID propertyID, BACnetDatatype value, bool timeoutsTolerated, bool errorsTolerated, int? priority, int arrayIndex = -1)
        {
            return SendToDevice(APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROP_MULTIPLE, WritePropertyMultipleRequest(propertyID, value, priority, arrayIndex));
        }

        /// <summary>
        /// WritePropertyMultiple-Request (15.10.1.1) of one value of this object: objectIdentifier [0], listOfProperties [1]
        /// { propertyIdentifier [0], propertyArrayIndex [1] OPTIONAL, propertyValue [2], priority [3] OPTIONAL }
        /// </summary>
        internal BaseLibrary.BuildBufferBase WritePropertyMultipleRequest(PROPERTY_ID propertyID, BACnetDatatype value, int? priority, int arrayIndex)
        {
            BaseLibrary.BuildBufferBase b = new BaseLibrary.BuildBufferBase();
            propObjectID.objectID.EncodeContext(b, 0);
            BACnetTag.EncodeOpening(b, 1);
            BACnetDatatype.EncodeContextEnumerated(b, 0, (uint)propertyID);
            if (arrayIndex >= 0) BACnetDatatype.EncodeContextUnsigned(b, 1, (uint)arrayIndex);
            BACnetTag.EncodeOpening(b, 2);
            value.Encode(b);
            BACnetTag.EncodeClosing(b, 2);
            if (priority > 0) BACnetDatatype.EncodeContextUnsigned(b, 3, (uint)priority.Value);
            BACnetTag.EncodeClosing(b, 1);
            return b;
        }

        /// <summary>
        /// ReadRange by position: count items from referenceIndex (a negative count reads backwards)
        /// </summary>
        public RespType ReadRangePosition(PROPERTY_ID propertyID, int referenceIndex, int count)
        {
            BaseLibrary.BuildBufferBase b = new BaseLibrary.BuildBufferBase();
            propObjectID.objectID.EncodeContext(b, 0);
            BACnetDatatype.EncodeContextEnumerated(b, 1, (uint)propertyID);
            BACnetTag.EncodeOpening(b, 3);
            new BACnetDatatypeUnsigned((ulong)referenceIndex).Encode(b);
            new BACnetDatatypeSigned(count).Encode(b);
            BACnetTag.EncodeClosing(b, 3);
            return SendToDevice(APDUConfirmedService.CONFIRMED_SERVICE.READ_RANGE, b);
        }
    }
}
