// What the ReadProperty / ReadPropertyMultiple checks (BC 9.18.1.x, 9.20.1.x in dist/DiagnosticActive.cs), the Object_Name
// checks (BITS_00056/57), Who-Has for an unknown object (BITS_00420) and the queue-depth tests (BITS_0140x) ask of the stack:
// waits that skip Abort / Reject PDUs, the PDU type constants APDUtypesNet, the abort reason of any APDU, the invoke id of a
// ComplexACK, reads that may come from what an object already holds, and the devices heard from.
using System;
using System.Collections.Generic;
using static BACnetLibrary.BACnetEnums;
using static BACnetLibrary.MessageTypeApp;

namespace BACnetLibrary
{
    /// <summary>
    /// The APDU types (20.1.1) under the names some diagnostics compare messageAPDU.pduType with
    /// </summary>
    public static class APDUtypesNet
    {
        public const MessageTypeApp.PDU_TYPE PDU_TYPE_ERROR = MessageTypeApp.PDU_TYPE.ERROR;
        public const MessageTypeApp.PDU_TYPE PDU_TYPE_REJECT = MessageTypeApp.PDU_TYPE.REJECT;
        public const MessageTypeApp.PDU_TYPE PDU_TYPE_ABORT = MessageTypeApp.PDU_TYPE.ABORT;
    }

    public abstract partial class MessageTypeApp
    {
        /// <summary>
        /// The abort reason of an Abort PDU (20.1.9); null for any other APDU
        /// </summary>
        public ABORT_REASON? abortReason
        {
            get
            {
                APDUAbort abort = this as APDUAbort;
                if (abort == null) return null;
                return abort.abortReason;
            }
        }
    }

    /// <summary>
    /// The header fields of a BACnet-ComplexACK-PDU (20.1.5) that the diagnostics look at
    /// </summary>
    public class ConfirmedComplexAckHeader
    {
        /// <summary>
        /// The invoke id of the request this ACK answers
        /// </summary>
        public byte caHeaderInvokeID;
    }

    public partial class APDUComplexAck
    {
        /// <summary>
        /// The ComplexACK's header (its invoke id)
        /// </summary>
        public ConfirmedComplexAckHeader confComplexAckHeader
        {
            get { return new ConfirmedComplexAckHeader { caHeaderInvokeID = invokeID }; }
        }
    }

    public partial class RespType
    {
        /// <summary>
        /// True if this is an Abort PDU with one of these reasons
        /// </summary>
        public bool CheckAbortReason(List<ABORT_REASON> expectedAbortReasons)
        {
            RespTypeAbortPDU abort = this as RespTypeAbortPDU;
            return abort != null && expectedAbortReasons != null && expectedAbortReasons.Contains(abort.abortReason);
        }
    }

    public partial class PacketQueue
    {
        /// <summary>
        /// The next response from the queue's node (with waitForSpecificInvokeID: the reply with invokeID), skipping Abort PDUs when
        /// ignoreAbortMessages and Reject PDUs when ignoreRejectMessages (they stay queued); a RespTypeTimeout if none came within
        /// timeout_ms. The diagnostics name every argument, so the order of the parameters does not matter to them.
        /// </summary>
        public RespType WaitForResponse(bool waitForSpecificInvokeID, byte invokeID, uint timeout_ms, bool ignoreAbortMessages, bool ignoreRejectMessages)
        {
            ExchangeType x = Take(timeout_ms, e =>
                e is RespType rt
                && (!waitForSpecificInvokeID || rt.invokeId == invokeID)
                && !(ignoreAbortMessages && e is RespTypeAbortPDU)
                && !(ignoreRejectMessages && e is RespTypeRejectPDU));
            if (x == null)
            {
                return new RespTypeTimeout(filterRoute, name + ": no response within " + timeout_ms + " ms");
            }
            return (RespType)x;
        }
    }

    /// <summary>
    /// An object with one of its properties (e.g. its Object_Name as read)
    /// </summary>
    public class BACnetObjectPropertyPair
    {
        public BACnetObject bacnetObject;
        public BACnetProperty bacnetProperty;

        public BACnetObjectPropertyPair(BACnetObject bacnetObject, BACnetProperty bacnetProperty)
        {
            this.bacnetObject = bacnetObject;
            this.bacnetProperty = bacnetProperty;
        }

        public override string ToString()
        {
            return bacnetObject + "." + bacnetProperty?.propertyID + " = " + bacnetProperty;
        }
    }

    public partial class BACnetPropertyObjectTypesSupported
    {
        /// <summary>
        /// How many object types the device claims (bits set)
        /// </summary>
        public int TrueCount()
        {
            return objectTypesSupportedList.Count;
        }
    }

    public partial class BACnetDevice
    {
        /// <summary>
        /// The device's instance number (from its Device object identifier)
        /// </summary>
        public uint ourInstance
        {
            get { return bacnetDeviceObject.propObjectID.objectInstance; }
        }
    }

    public partial class BACnetObject
    {
        /// <summary>
        /// The properties clause 12 requires of this object's type at this protocol revision (null: revision unknown, taken as 0)
        /// </summary>
        public List<PROPERTY_ID> ObjectPropertiesRequired(uint? protocolRevision)
        {
            return PropertiesRequired(propObjectID.objectType, protocolRevision ?? 0);
        }

        /// <summary>
        /// The property (arrayIndex null or -1: the whole value). readFromDeviceCache: a value this object already holds (read
        /// before) is given without asking the device again. Otherwise read with up to maxRetries retries; ExceptionDiagFail
        /// (with requiredDCtag) if the device gives none.
        /// </summary>
        public BACnetProperty ReadProperty(PROPERTY_ID propertyID, int? arrayIndex, bool readFromDeviceCache, uint maxRetries, string requiredDCtag)
        {
            int index = arrayIndex ?? -1;
            if (readFromDeviceCache)
            {
                BACnetProperty held = FindProperty(propertyID);
                if (held != null && (index < 0 ? held.arrayIndex == null : held.arrayIndex == (uint)index))
                {
                    return held;
                }
            }
            return ReadProperty(propertyID, index, true, maxRetries, requiredDCtag);
        }
    }
}
