using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using static BACnetLibrary.BACnetEnums;

namespace BACnetLibrary
{
    /// <summary>
    /// What we have learned about one BACnet object: its identifier and the properties read so far
    /// </summary>
    public class BACnetObject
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
        public void EstablishPropertyWithUpdate(BACnetProperty property)
        {
            if (property == null) return;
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
        }

        public void StoreProperty(PROPERTY_ID propertyID, BACnetProperty property)
        {
            if (property == null) return;
            if (property.propertyID == null) property.propertyID = propertyID;
            EstablishPropertyWithUpdate(property);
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
                    bo = new BACnetObject(objectID);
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
        /// Could an object of this type have this property at all? The event reporting properties only exist on the types that
        /// support intrinsic reporting (or are Event Enrollments); everything else is assumed possible.
        /// </summary>
        public static bool couldHaveProperty(OBJECT_TYPE objectType, PROPERTY_ID propertyID)
        {
            if (requiredForAll.Contains(propertyID)) return true;
            if (eventReportingProperties.Contains(propertyID)) return intrinsicReporting.Contains(objectType);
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
        public BO_DeviceObject(uint deviceInstance) : base(new BACnetDatatypeObjectIdentifier(OBJECT_TYPE.OBJECT_DEVICE, deviceInstance, false))
        {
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

        public BACnetProperty propertyObjectList
        {
            get { return FindProperty(PROPERTY_ID.PROP_OBJECT_LIST); }
        }
    }
}
