using BaseLibrary;
using static BACnetLibrary.BACnetEnums;

// Well-formed confirmed requests of each service, sent to a device to see how it answers a service it does not claim
// (BC 9.39.1-A expects a Reject): COV and event notifications, alarm and enrollment summaries, file access, list elements,
// COV subscription, ReadRange and ReinitializeDevice.
namespace BACnetLibrary
{
    public partial class BACnetDevice
    {
        /// <summary>
        /// ConfirmedCOVNotification-Request (clause 13.7): process 1 of our test node reports the Status_Flags of this device's object
        /// </summary>
        public RespType SendCOVnotificationConfirmed()
        {
            BuildBufferBase b = new BuildBufferBase();
            BACnetDatatype.EncodeContextUnsigned(b, 0, 1);
            bacnetManager.EstablishFirstUniqueTestNode().EncodeContext(b, 1);
            bacnetDeviceObject.propObjectID.objectID.EncodeContext(b, 2);
            BACnetDatatype.EncodeContextUnsigned(b, 3, 0);
            BACnetTag.EncodeOpening(b, 4);
            BACnetDatatype.EncodeContextEnumerated(b, 0, (uint)PROPERTY_ID.PROP_STATUS_FLAGS);
            BACnetTag.EncodeOpening(b, 2);
            new BACnetDatatypeBitString(false, false, false, false).Encode(b);
            BACnetTag.EncodeClosing(b, 2);
            BACnetTag.EncodeClosing(b, 4);
            return SendConfirmedRequestResp(APDUConfirmedService.CONFIRMED_SERVICE.CONFIRMED_COV_NOTIFICATION, b.ToArray());
        }

        /// <summary>
        /// ConfirmedEventNotification-Request (clause 13.8), an ACK_NOTIFICATION (no ackRequired, fromState or eventValues) about
        /// this device's object, sequence-number time stamp
        /// </summary>
        public RespType SendEventNotificationConfirmed()
        {
            BuildBufferBase b = new BuildBufferBase();
            BACnetDatatype.EncodeContextUnsigned(b, 0, 1);
            bacnetManager.EstablishFirstUniqueTestNode().EncodeContext(b, 1);
            bacnetDeviceObject.propObjectID.objectID.EncodeContext(b, 2);
            BACnetTag.EncodeOpening(b, 3);
            BACnetDatatype.EncodeContextUnsigned(b, 1, 1);
            BACnetTag.EncodeClosing(b, 3);
            BACnetDatatype.EncodeContextUnsigned(b, 4, 1);
            BACnetDatatype.EncodeContextUnsigned(b, 5, 255);
            BACnetDatatype.EncodeContextEnumerated(b, 6, (uint)EVENT_TYPE.EVENT_TYPE_CHANGE_OF_STATE);
            BACnetDatatype.EncodeContextEnumerated(b, 8, (uint)NOTIFY_TYPE.ACK_NOTIFICATION);
            BACnetDatatype.EncodeContextEnumerated(b, 11, (uint)EVENT_STATE.NORMAL);
            return SendConfirmedRequestResp(APDUConfirmedService.CONFIRMED_SERVICE.CONFIRMED_EVENT_NOTIFICATION, b.ToArray());
        }

        /// <summary>
        /// GetAlarmSummary-Request (clause 13.10): no parameters
        /// </summary>
        public RespType SendGetAlarmSummary()
        {
            return SendConfirmedRequestResp(APDUConfirmedService.CONFIRMED_SERVICE.GET_ALARM_SUMMARY, new byte[0]);
        }

        /// <summary>
        /// GetEnrollmentSummary-Request (clause 13.11): acknowledgmentFilter [0] = all
        /// </summary>
        public RespType SendGetEnrollmentSummary()
        {
            BuildBufferBase b = new BuildBufferBase();
            BACnetDatatype.EncodeContextEnumerated(b, 0, 0);
            return SendConfirmedRequestResp(APDUConfirmedService.CONFIRMED_SERVICE.GET_ENROLLMENT_SUMMARY, b.ToArray());
        }

        /// <summary>
        /// AtomicReadFile-Request (clause 14.1): File 1, stream access [0] from position 0, one octet
        /// </summary>
        public RespType SendAtomicReadFile()
        {
            BuildBufferBase b = new BuildBufferBase();
            new BACnetDatatypeObjectIdentifier(OBJECT_TYPE.OBJECT_FILE, 1).Encode(b);
            BACnetTag.EncodeOpening(b, 0);
            new BACnetDatatypeSigned(0).Encode(b);
            new BACnetDatatypeUnsigned(1).Encode(b);
            BACnetTag.EncodeClosing(b, 0);
            return SendConfirmedRequestResp(APDUConfirmedService.CONFIRMED_SERVICE.ATOMIC_READ_FILE, b.ToArray());
        }

        /// <summary>
        /// AtomicWriteFile-Request (clause 14.2): File 1, stream access [0] at position 0, one octet
        /// </summary>
        public RespType SendAtomicWriteFile()
        {
            BuildBufferBase b = new BuildBufferBase();
            new BACnetDatatypeObjectIdentifier(OBJECT_TYPE.OBJECT_FILE, 1).Encode(b);
            BACnetTag.EncodeOpening(b, 0);
            new BACnetDatatypeSigned(0).Encode(b);
            new BACnetDatatypeOctetString(new byte[] { 0 }).Encode(b);
            BACnetTag.EncodeClosing(b, 0);
            return SendConfirmedRequestResp(APDUConfirmedService.CONFIRMED_SERVICE.ATOMIC_WRITE_FILE, b.ToArray());
        }

        /// <summary>
        /// AddListElement to a list property of this device's Device object
        /// </summary>
        public RespType AddListElement(PROPERTY_ID propertyID, params BACnetDatatype[] elements)
        {
            return bacnetDeviceObject.AddListElement(propertyID, elements);
        }

        /// <summary>
        /// RemoveListElement from a list property of this device's Device object
        /// </summary>
        public RespType RemoveListElement(PROPERTY_ID propertyID, params BACnetDatatype[] elements)
        {
            return bacnetDeviceObject.RemoveListElement(propertyID, elements);
        }

        /// <summary>
        /// ReadRange by position of a list property of this device's Device object
        /// </summary>
        public RespType ReadRange(PROPERTY_ID propertyID, int referenceIndex, int count)
        {
            return bacnetDeviceObject.ReadRangePosition(propertyID, referenceIndex, count, true);
        }

        /// <summary>
        /// SubscribeCOV-Request (clause 13.14) for the object: process 1, confirmed or not, lifetime 60 s
        /// </summary>
        public RespType SubscribeCOV(BACnetDatatypeObjectIdentifier monitoredObject, bool confirmed)
        {
            BuildBufferBase b = new BuildBufferBase();
            BACnetDatatype.EncodeContextUnsigned(b, 0, 1);
            monitoredObject.EncodeContext(b, 1);
            new BACnetDatatypeBoolean(confirmed).EncodeContext(b, 2);
            BACnetDatatype.EncodeContextUnsigned(b, 3, 60);
            return SendConfirmedRequestResp(APDUConfirmedService.CONFIRMED_SERVICE.SUBSCRIBE_COV, b.ToArray());
        }

        /// <summary>
        /// ReinitializeDevice WARMSTART without a password
        /// </summary>
        public RespType ReinitializeDevice()
        {
            return ReinitializeDevice(REINITIALIZED_STATE.WARMSTART);
        }
    }
}
