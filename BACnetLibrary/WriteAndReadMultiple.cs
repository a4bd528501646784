using System.Collections.Generic;
using BaseLibrary;
using static BACnetLibrary.BACnetEnums;

// What the WriteProperty / WritePropertyMultiple / ReadPropertyMultiple / Who-Is / Who-Has diagnostics ask of
// the stack: global broadcast routes, unconfirmed requests built field by field
// (SetInstanceRange, SetObjectName), WritePropertyMultiple requests built one value at a time (SetValueToWrite)
namespace BACnetLibrary
{
    /// <summary>
    /// The global broadcast (DNET 0xFFFF) on the channel of a node: the packet goes out as an Original-Broadcast-NPDU
    /// </summary>
    public class BACnetRouteBroadcastGlobal : BACnetRoute
    {
        /// <summary>
        /// A null node, or a node without a route, gives a route with no channel.
        /// </summary>
        public BACnetRouteBroadcastGlobal(BACnetNode node) : this(node?.bacnetRoute?.commChannel)
        {
        }

        public BACnetRouteBroadcastGlobal(CommChannelBACnet commChannel)
        {
            _commChannel = commChannel;
            _bacnetAddress = new BACnetAddress(BACnetAddress.GlobalBroadcastNetwork, new BACnetMACAddressBroadcast());
        }

        public override bool isOnLocalBACnetNetwork
        {
            // A global broadcast never counts as the local network, even when it goes out on the
            // local channel.
            get { return false; }
        }
    }

    /// <summary>
    /// The APDU of a packet: APDU.PDU_TYPE is MessageTypeApp.PDU_TYPE
    /// </summary>
    public abstract class APDU : MessageTypeApp
    {
    }

    public partial class BACnetOutPacket
    {
        uint? instanceRangeLow;
        uint? instanceRangeHigh;
        string objectNameToFind;

        /// <summary>
        /// One property value of a WritePropertyMultiple request: object, property, array index, value, priority
        /// </summary>
        class WriteAccessSpecification
        {
            public BACnetDatatypeObjectIdentifier objectID;
            public PROPERTY_ID propertyID;
            public uint? arrayIndex;
            public BACnetDatatype value;
            public uint? priority;
        }

        readonly List<WriteAccessSpecification> writeAccessSpecifications = new List<WriteAccessSpecification>();

        /// <summary>
        /// A packet along route (a node's route, or a BACnetRouteBroadcastGlobal / BACnetRouteBroadcastLocal)
        /// </summary>
        public BACnetOutPacket(BACnetRoute route)
        {
            this.route = route;
            // Only the two broadcast route types get an Original-Broadcast-NPDU. Every other
            // route, and a null route, gets Original-Unicast-NPDU.
            bvlcInfo = route is BACnetRouteBroadcastGlobal || route is BACnetRouteBroadcastLocal ? (BVLCinfo)new BVLCinfoOriginalBroadcastNPDU() : new BVLCinfoOriginalUnicastNPDU();
            npci = new NPCI();
            npci.destinationAdr = route?.destinationAddressForNPCI;
            // A hop count is set only when the NPCI has a destination. Without one, no hop count
            // is sent.
            npci.hopCount = npci.destinationAdr != null ? (byte?)255 : null;
        }

        /// <summary>
        /// A confirmed request of this service for one property of an object (e.g. a WritePropertyMultiple, whose values follow with SetValueToWrite)
        /// </summary>
        public BACnetOutPacket(BACnetNode node, APDUConfirmedService.CONFIRMED_SERVICE service, BACnetDatatypeObjectIdentifier objectID, PROPERTY_ID propertyID) : this(node, service)
        {
            this.objectID = objectID;
            this.propertyID = propertyID;
        }

        /// <summary>
        /// The device instance range of a Who-Is or Who-Has
        /// </summary>
        public void SetInstanceRange(uint low, uint high)
        {
            instanceRangeLow = low;
            instanceRangeHigh = high;
        }

        /// <summary>
        /// The object name a Who-Has asks for (instead of the object identifier)
        /// </summary>
        public void SetObjectName(BACnetDatatypeCharacterString name)
        {
            // A null name clears the name, so a Who-Has falls back to the object identifier.
            objectNameToFind = name?.ToString();
        }

        public void SetObjectName(string name)
        {
            objectNameToFind = name;
        }

        /// <summary>
        /// A WritePropertyMultiple: adds the value for the object and property set last (with the index and priority set);
        /// any other service: the value to write. isReplicatePropertyIdOn is not used.
        /// </summary>
        public void SetValueToWrite(BACnetDatatype value, bool isReplicatePropertyIdOn = true)
        {
            // Any service other than WritePropertyMultiple takes the single-value path, and
            // nothing is added to writeAccessSpecifications.
            if (confirmedService != APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROP_MULTIPLE)
            {
                SetBACnetPropertyToWrite(value);
                return;
            }
            // Object, index and priority are copied from the fields as they are at this call.
            // Changing them afterwards affects only the values added later. Without a property,
            // Present_Value is written.
            writeAccessSpecifications.Add(new WriteAccessSpecification { objectID = objectID, propertyID = propertyID ?? PROPERTY_ID.PROP_PRESENT_VALUE, arrayIndex = arrayIndex, value = value, priority = priority });
            // The whole service request is encoded again on every call, so bacnetMessage always
            // carries every value added so far, in the order they were added.
            bacnetMessage = new APDUConfirmedServiceRequestOther(APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROP_MULTIPLE, EncodeWriteAccessSpecifications());
        }

        /// <summary>
        /// The WritePropertyMultiple service request: a write-access-specification per object, in the order the values were added
        /// </summary>
        byte[] EncodeWriteAccessSpecifications()
        {
            BuildBufferBase b = new BuildBufferBase();
            int i = 0;
            // The inner loop always takes at least the entry at i, because its object equals oid,
            // so this outer loop always moves forward.
            while (i < writeAccessSpecifications.Count)
            {
                BACnetDatatypeObjectIdentifier oid = writeAccessSpecifications[i].objectID;
                // Context tag 0 is the object identifier and 1 opens its list of properties.
                // Inside that list, tag 0 is the property, 1 the array index, 2 wraps the value
                // and 3 is the priority.
                oid.EncodeContext(b, 0);
                BACnetTag.EncodeOpening(b, 1);
                // Values for the same object are grouped only while they are consecutive. With
                // values added for objects A, A, B, A, three write-access-specifications go out: A
                // with two properties, then B, then A again.
                for (; i < writeAccessSpecifications.Count && writeAccessSpecifications[i].objectID.Equals(oid); i++)
                {
                    WriteAccessSpecification w = writeAccessSpecifications[i];
                    BACnetDatatype.EncodeContextEnumerated(b, 0, (uint)w.propertyID);
                    // Without an index or priority the optional tag is left out altogether; no
                    // default value is encoded.
                    if (w.arrayIndex != null) BACnetDatatype.EncodeContextUnsigned(b, 1, w.arrayIndex.Value);
                    BACnetTag.EncodeOpening(b, 2);
                    w.value.Encode(b);
                    BACnetTag.EncodeClosing(b, 2);
                    if (w.priority != null) BACnetDatatype.EncodeContextUnsigned(b, 3, w.priority.Value);
                }
                BACnetTag.EncodeClosing(b, 1);
            }
            return b.ToArray();
        }

        /// <summary>
        /// As EncodeAndSendPacket(); broadcast is where the route already sends it, the stopwatch (if any) restarts as it goes out
        /// </summary>
        public byte EncodeAndSendPacket(bool broadcast, System.Diagnostics.Stopwatch latencyStopwatch = null)
        {
            // The stopwatch restarts before encoding, so the measured latency includes encoding
            // and sending.
            latencyStopwatch?.Restart();
            return EncodeAndSendPacket();
        }

        /// <summary>
        /// A ReadProperty whose Property Identifier goes with context tag 2 instead of 1
        /// </summary>
        public void ForceErrorWrongTagNumber()
        {
            BuildBufferBase b = new BuildBufferBase();
            objectID.EncodeContext(b, 0);
            // Same bytes as a correct ReadProperty except the tag number, and no array index is
            // encoded.
            BACnetDatatype.EncodeContextEnumerated(b, 2, (uint)propertyID.Value);
            bacnetMessage = new APDUConfirmedServiceRequestOther(confirmedService.Value, b.ToArray());
        }

        /// <summary>
        /// A ReadProperty whose Property Identifier goes with an extended (8-bit) context tag number, 254 instead of 1
        /// </summary>
        public void ForceErrorWrong8BitTagNumber()
        {
            BuildBufferBase b = new BuildBufferBase();
            objectID.EncodeContext(b, 0);
            // 0xF9 is a tag byte meaning an extended tag number follows, context-specific class,
            // length 1. So the next byte is the tag number and exactly one value byte comes after
            // it.
            b.AddByte(0xF9);
            b.AddByte(254);
            // Only the low 8 bits of the property ID fit in the one-byte value. The property ID
            // must be below 256 to be carried whole.
            b.AddByte((byte)propertyID.Value);
            bacnetMessage = new APDUConfirmedServiceRequestOther(confirmedService.Value, b.ToArray());
        }

        /// <summary>
        /// A Who-Is or Who-Has set field by field gets its parameters (device range, object identifier or name)
        /// </summary>
        void PrepareUnconfirmedRequest()
        {
            APDUUnconfirmedService u = bacnetMessage as APDUUnconfirmedService;
            // Confirmed requests and other messages are left unchanged.
            if (u == null)
            {
                return;
            }
            if (u.serviceChoice == APDUUnconfirmedService.UNCONFIRMED_SERVICE.WHO_HAS)
            {
                // A name set with SetObjectName takes precedence. Only one of object identifier
                // and name is passed; the other is null.
                bacnetMessage = new APDUUnconfirmedServiceRequestWhoHas(instanceRangeLow, instanceRangeHigh, objectNameToFind == null ? objectID : null, objectNameToFind);
            }
            else if (u.serviceChoice == APDUUnconfirmedService.UNCONFIRMED_SERVICE.WHO_IS && instanceRangeLow != null)
            {
                bacnetMessage = new APDUUnconfirmedServiceRequestWhoIs(instanceRangeLow, instanceRangeHigh);
            }
        }

        /// <summary>
        /// Sends an unconfirmed request (or network layer message): broadcast on the channel for a BACnetRouteBroadcastGlobal or
        /// BACnetRouteBroadcastLocal, else to the route's next hop
        /// </summary>
        void SendUnconfirmed(BACnetManager mgr)
        {
            // The parameters have to be in bacnetMessage before Encode() runs, otherwise the
            // packet goes out without the range or name.
            PrepareUnconfirmedRequest();
            if (route is BACnetRouteBroadcastGlobal || route is BACnetRouteBroadcastLocal)
            {
                route.commChannel.Broadcast(Encode());
            }
            else
            {
                mgr.Send(route, Encode());
            }
        }
    }

    /// <summary>
    /// The Object_Name property (BACnetProperty.Factory makes one for an Object_Name read)
    /// </summary>
    public class BACnetPropertyObjectName : BACnetPropertyWithSingleValue
    {
        public BACnetPropertyObjectName(BACnetDatatype value) : base(PROPERTY_ID.PROP_OBJECT_NAME, value)
        {
        }
    }

    /// <summary>
    /// The Object_Type property (BACnetProperty.Factory makes one for an Object_Type read)
    /// </summary>
    public class BACnetPropertyObjectType : BACnetPropertyWithSingleValue
    {
        public BACnetPropertyObjectType(BACnetDatatype value) : base(PROPERTY_ID.PROP_OBJECT_TYPE, value)
        {
        }

        public BACnetPropertyObjectType(OBJECT_TYPE objectType) : this(new BACnetDatatypeEnumerated((uint)objectType))
        {
        }
    }

    public abstract partial class BACnetDatatype
    {
        /// <summary>
        /// Which of two distinct test values CreateApplicationDatatype makes
        /// </summary>
        public enum Condition
        {
            testValue1,
            testValue2,
            /// <summary>
            /// These aliases share the values of testValue1 and testValue2. A comparison or switch
            /// cannot tell priorityNotSet from testValue1.
            /// </summary>
            priorityNotSet = testValue1,
            priority3 = testValue2,
        }

        /// <summary>
        /// A Present_Value for an object of this type: a Real for analog objects, an Enumerated (active / inactive) for binary ones, an
        /// Unsigned (state 2 / 1) for multi-state ones; the two conditions give different values
        /// </summary>
        public static BACnetDatatype CreateApplicationDatatype(OBJECT_TYPE objectType, Condition condition)
        {
            bool first = condition == Condition.testValue1;
            switch (objectType)
            {
                case OBJECT_TYPE.OBJECT_BINARY_INPUT:
                case OBJECT_TYPE.OBJECT_BINARY_OUTPUT:
                case OBJECT_TYPE.OBJECT_BINARY_VALUE:
                    // Binary present values: 1 is active, 0 is inactive.
                    return new BACnetDatatypeEnumerated(first ? 1u : 0u);
                case OBJECT_TYPE.OBJECT_MULTI_STATE_INPUT:
                case OBJECT_TYPE.OBJECT_MULTI_STATE_OUTPUT:
                case OBJECT_TYPE.OBJECT_MULTI_STATE_VALUE:
                    // Multi-state values count from 1. States 2 and 1 exist in any object with at
                    // least two states.
                    return new BACnetDatatypeUnsigned(first ? 2u : 1u);
                default:
                    // Every type not listed above gets a Real, including types that are not
                    // analog.
                    return new BACnetDatatypeReal(first ? 12.5f : 17.25f);
            }
        }
    }

    public partial class DesiredOverwriteableObject
    {
        public bool checkFlagSet(OptionFlags flag)
        {
            // Every bit of flag must be set. A flag of 0 always gives true.
            return (options & flag) == flag;
        }
    }

    public partial class BACnetProperty
    {
        /// <summary>
        /// The (first) value as a number, 0 if there is none
        /// </summary>
        public int intValue
        {
            // A missing value and a value of 0 both give 0.
            get { return GetBACnetApplicationData()?.ToInt() ?? 0; }
        }

        /// <summary>
        /// The (first) value as a boolean: a Boolean's value, or a number other than 0
        /// </summary>
        public bool ToBool()
        {
            BACnetDatatype v = GetBACnetApplicationData();
            BACnetDatatypeBoolean b = v as BACnetDatatypeBoolean;
            // A Boolean is tested through its own ToInt, before the generic check.
            if (b != null) return b.ToInt() != 0;
            return v != null && v.ToInt() != 0;
        }
    }

    public partial class BACnetObject
    {
        /// <summary>
        /// ReadProperty of the whole value; errors are returned, a timeout is a RespTypeTimeout
        /// </summary>
        public RespType ReadPropertyResp(PROPERTY_ID propertyID)
        {
            // -1 reads the whole value rather than an array element.
            return ReadPropertyResp(propertyID, -1, true, true);
        }

        /// <summary>
        /// WriteProperty with an optional priority (null: none); retries and storeIfAccepted as in WriteProperty
        /// </summary>
        public RespType WriteProperty(PROPERTY_ID propertyID, BACnetDatatype value, int? priority, int arrayIndex, bool timeoutsTolerated = false, bool errorsTolerated = false,
            uint retries = 3, bool storeIfAccepted = true)
        {
            // A null priority is passed as 0, meaning no priority.
            return WriteProperty(propertyID, value, priority ?? 0, arrayIndex, timeoutsTolerated, errorsTolerated, retries, storeIfAccepted);
        }

        /// <summary>
        /// WriteProperty of a property's value, with an optional priority (null: none)
        /// </summary>
        public RespType WriteProperty(PROPERTY_ID propertyID, BACnetProperty value, int? priority, int arrayIndex, bool timeoutsTolerated, bool errorsTolerated)
        {
            return WriteProperty(propertyID, value?.GetBACnetApplicationData(), priority ?? 0, arrayIndex, timeoutsTolerated, errorsTolerated);
        }

        /// <summary>
        /// WriteProperty of a property's whole value with no priority
        /// </summary>
        public RespType WriteProperty(PROPERTY_ID propertyID, BACnetProperty value)
        {
            return WriteProperty(propertyID, value?.GetBACnetApplicationData(), 0);
        }
    }

    public static partial class BACnetEnums
    {
        /// <summary>
        /// The APDU types as some diagnostics name them ((byte)BACnetEnums.APDU_TYPE.COMPLEX_ACK); CONFIRMED_SERVICE_RESPONSE is
        /// their name for the reply that refuses a confirmed request (the Error PDU)
        /// </summary>
        public enum APDU_TYPE : byte
        {
            CONFIRMED_SERVICE_REQUEST = 0,
            UNCONFIRMED_SERVICE_REQUEST = 1,
            SIMPLE_ACK = 2,
            COMPLEX_ACK = 3,
            SEGMENT_ACK = 4,
            ERROR = 5,
            REJECT = 6,
            ABORT = 7,
            PDU_TYPE_COMPLEX_ACK = COMPLEX_ACK,
            /// <summary>
            /// These aliases share their numbers with COMPLEX_ACK and ERROR. A switch cannot list
            /// an alias and its original as separate cases.
            /// </summary>
            CONFIRMED_SERVICE_RESPONSE = ERROR,
        }
    }

    public partial class BACnetInPacket
    {
        /// <summary>
        /// The value of a ReadProperty-ACK as a number (a Real's value); ExceptionDiagFail if there is none
        /// </summary>
        public double GetFloatFromPacket()
        {
            BACnetDatatypeReal value = bacnetProperty?.GetBACnetApplicationData() as BACnetDatatypeReal;
            if (value == null)
            {
                // Throws rather than returning a default, so a missing or non-Real value fails the
                // diagnostic.
                throw new ExceptionDiagFail("tpde01782 - Expected a Real in " + this);
            }
            return value.value;
        }

        /// <summary>
        /// The index'th value of a ReadProperty-ACK, or null
        /// </summary>
        public BACnetDatatype GetBACnetApplicationDatatype(int index)
        {
            BACnetProperty prop = bacnetProperty;
            // A negative index, an index past the last value, or no property gives null instead of
            // throwing.
            return prop != null && index >= 0 && index < prop.values.Count ? prop.values[index] : null;
        }
    }

    public static class BACnetDatatypeRealValue
    {
        public static float ToReal(this BACnetDatatypeReal real)
        {
            return real.value;
        }
    }

    public partial class BACnetObject
    {
        /// <summary>
        /// The value read at the device (index -1: the whole value, else that array element); null if it could not be read
        /// </summary>
        public BACnetDatatype ReadBACnetData(PROPERTY_ID propertyID, int index, bool timeoutsTolerated)
        {
            RespType resp = ReadPropertyResp(propertyID, index, timeoutsTolerated, true);
            return resp?.bacnetInPacket?.bacnetProperty?.GetBACnetApplicationData();
        }

        /// <summary>
        /// The whole value read at the device; null if it could not be read
        /// </summary>
        public BACnetDatatype ReadApplicationData(PROPERTY_ID propertyID)
        {
            return ReadBACnetData(propertyID, -1, true);
        }

        /// <summary>
        /// The Priority_Array read at the device (sixteen values, Null where no command is held); empty if it could not be read
        /// </summary>
        public BACnetProperty priorityArray
        {
            get
            {
                RespType resp = ReadPropertyResp(PROPERTY_ID.PROP_PRIORITY_ARRAY, -1, true, true);
                // When the read fails this is an empty property rather than null. No values means
                // the read failed.
                return resp?.bacnetInPacket?.bacnetProperty ?? new BACnetProperty(PROPERTY_ID.PROP_PRIORITY_ARRAY);
            }
        }
    }

    public static class RespTypeReadAccess
    {
        /// <summary>
        /// Every property result of a ReadPropertyMultiple-ACK, object after object; an empty list for any other reply
        /// </summary>
        public static List<ReadAccessPropertyResult> GetReadAccessResponsePropertyItems(this RespType resp)
        {
            List<ReadAccessPropertyResult> items = new List<ReadAccessPropertyResult>();
            // A timeout or a missing packet gives an empty list, not null.
            if (resp?.bacnetInPacket == null) return items;
            foreach (ReadAccessResult rar in resp.bacnetInPacket.GetReadAccessResultList().results)
            {
                // The results of all objects are flattened into one list, object order kept.
                items.AddRange(rar.listOfResults);
            }
            return items;
        }

        /// <summary>
        /// The character string a ReadProperty-ACK carries, else null
        /// </summary>
        public static BACnetDatatypeCharacterString GetBACnetDatatypeString(this RespType resp)
        {
            return resp?.bacnetInPacket?.bacnetProperty?.GetBACnetApplicationData() as BACnetDatatypeCharacterString;
        }

        /// <summary>
        /// The Boolean value read, or null
        /// </summary>
        public static BACnetDatatypeBoolean GetBACnetDatatypeBoolean(this RespType resp)
        {
            return resp?.bacnetInPacket?.bacnetProperty?.GetBACnetApplicationData() as BACnetDatatypeBoolean;
        }
    }

    public static class PacketQueueWaits
    {
        /// <summary>
        /// The next packet that is this unconfirmed request (e.g. an I-Have), or null after timeMillisec
        /// </summary>
        public static BACnetInPacket WaitForPacket(this PacketQueue queue, uint timeMillisec, APDUUnconfirmedService.UNCONFIRMED_SERVICE withCorrectAPDU)
        {
            BACnetInPacket pkt = queue.WaitForPacket(timeMillisec, true, false, true, null, null, null, withCorrectAPDU);
            if (pkt == null)
            {
                // Never returns null; when nothing arrives in time this throws ExceptionDiagFail.
                throw new ExceptionDiagFail("tpde01780 - No " + withCorrectAPDU + " within " + timeMillisec + " ms");
            }
            return pkt;
        }
        /// <summary>
        /// The next packet that is this unconfirmed request (e.g. an I-Have), as a RespType; a RespTypeTimeout if none came
        /// </summary>
        public static RespType WaitForResponse(this PacketQueue queue, uint timeout, bool timeoutTolerated, bool badDecodeTolerated, APDUUnconfirmedService.UNCONFIRMED_SERVICE withCorrectAPDU)
        {
            BACnetInPacket pkt = queue.WaitForPacket(timeout, true, badDecodeTolerated, true, null, null, null, withCorrectAPDU);
            if (pkt == null)
            {
                // Here a timeout is returned as a RespTypeTimeout instead of being thrown.
                return new RespTypeTimeout(null, "no " + withCorrectAPDU + " within " + timeout + " ms");
            }
            return new RespType(pkt);
        }
    }

    public partial class BACnetDevice
    {
        /// <summary>
        /// ReadPropertyMultiple of one property (ALL, REQUIRED, OPTIONAL too) of any object of the device (15.7)
        /// </summary>
        public RespType ReadPropertyMultiple(BACnetDatatypeObjectIdentifier objectID, PROPERTY_ID propertyID, bool timeoutsTolerated = false, bool errorsTolerated = false)
        {
            BuildBufferBase b = new BuildBufferBase();
            objectID.EncodeContext(b, 0);
            // One read-access-specification: the object, then a list holding one property with no
            // array index.
            BACnetTag.EncodeOpening(b, 1);
            BACnetDatatype.EncodeContextEnumerated(b, 0, (uint)propertyID);
            BACnetTag.EncodeClosing(b, 1);
            return SendConfirmedRequestResp(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROP_MULTIPLE, b.ToArray());
        }

        /// <summary>
        /// ReadProperty of any object of the device (index -1: the whole value), with its own timeout and retries; a timeout or an
        /// error reply is returned. log: a timeout or an error is also reported to the protocol log (Reports.MessageProtocol);
        /// sendLogMessage is the diagnostics' own logging, which the library does not do
        /// </summary>
        public RespType ReadProperty(BACnetDatatypeObjectIdentifier objectID, PROPERTY_ID propertyID, int index, bool log, bool sendLogMessage,
            uint timeoutMilliseconds, uint retries)
        {
            // A negative index becomes null, meaning the whole value. Both flags that follow are
            // the inverse of log.
            return ReadProperty(objectID, propertyID, index < 0 ? (uint?)null : (uint)index, !log, !log, timeoutMilliseconds, retries, null);
        }
    }

    public partial class APDUUnconfirmedServiceRequestWhoIs
    {
        /// <summary>
        /// A Who-Is for the instance range low..high, for pkt (the packet it will go out in)
        /// </summary>
        public APDUUnconfirmedServiceRequestWhoIs(BACnetOutPacket pkt, uint lowLimit, uint highLimit) : this(lowLimit, highLimit)
        {
        }
    }

    public partial class BACnetObject
    {
        /// <summary>
        /// The properties a ReadPropertyMultiple of ALL, REQUIRED or OPTIONAL (15.7.3.1.2) should return for an object of this type
        /// at this protocol revision (from PropertiesRequired / PropertiesOptional); any other property ID stands for itself
        /// </summary>
        public static List<PROPERTY_ID> GetPropertyListUsingRPM(PROPERTY_ID rpmOption, OBJECT_TYPE objectType, uint? protocolRevision)
        {
            List<PROPERTY_ID> res = new List<PROPERTY_ID>();
            // A concrete property ID is returned alone, without checking it against the object
            // type.
            if (rpmOption != PROPERTY_ID.PROP_ALL && rpmOption != PROPERTY_ID.PROP_REQUIRED && rpmOption != PROPERTY_ID.PROP_OPTIONAL)
            {
                res.Add(rpmOption);
                return res;
            }
            if (rpmOption != PROPERTY_ID.PROP_OPTIONAL)
            {
                // A missing protocol revision is passed as 0 here, but as null to
                // PropertiesOptional.
                res.AddRange(PropertiesRequired(objectType, protocolRevision ?? 0));
            }
            if (rpmOption != PROPERTY_ID.PROP_REQUIRED)
            {
                // Required properties come first. An optional property already in the list is not
                // added twice.
                res.AddRange(PropertiesOptional(objectType, protocolRevision).FindAll(p => !res.Contains(p)));
            }
            return res;
        }

        /// <summary>
        /// WritePropertyMultiple of one value of this object, without a priority; nothing is stored
        /// </summary>
        public RespType WritePropertyMultiple(PROPERTY_ID propertyID, BACnetDatatype value)
        {
            return WritePropertyMultipleResp(propertyID, value, false, true, null);
        }

        /// <summary>
        /// The object's properties from its Property_List: the list, with the three it leaves out (Object_Identifier, Object_Name,
        /// Object_Type) in front; Property_List itself is not added (12.x, Property_List)
        /// </summary>
        public static List<PROPERTY_ID> CompleteListOfPropertiesFromPropertyList(BACnetPropertyPropertyList propertyList)
        {
            // This copies requiredForAll, so adding to res leaves the shared list unchanged.
            List<PROPERTY_ID> res = new List<PROPERTY_ID>(requiredForAll);
            // Property_List order is kept, and any of the three front properties listed there
            // again are dropped.
            res.AddRange(propertyList.propertyIDs.FindAll(p => !res.Contains(p)));
            return res;
        }
    }
}
