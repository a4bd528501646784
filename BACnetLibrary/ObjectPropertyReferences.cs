/*
 * Writes the references a schedule lists as context-tagged BACnet fields into a BuildBufferBase.
 * The list's Encode runs each device reference in list order. Each device reference first writes
 * its inner object-property reference (tags 0, 1 and the optional 2), then its optional device tag
 * 3. Optional parts that are null are left out of the encoding entirely.
 */
using System.Collections.Generic;
using BaseLibrary;

// The object-property-reference datatypes (clause 21) that BITS_00702 builds for a schedule's
// List_Of_Object_Property_References.
namespace BACnetLibrary
{
    /// <summary>
    /// BACnetObjectPropertyReference: [0] object identifier, [1] property identifier, [2] property array index (optional)
    /// </summary>
    public class BACnetObjectPropertyReference
    {
        public BACnetDatatypeObjectIdentifier objectIdentifier;
        public PROPERTY_ID propertyIdentifier;
        /// <summary>
        /// Null means no array index: Encode then writes no tag [2], and ToString drops the
        /// brackets.
        /// </summary>
        public uint? propertyArrayIndex;

        public BACnetObjectPropertyReference(BACnetDatatypeObjectIdentifier objectIdentifier, PROPERTY_ID propertyIdentifier, uint? propertyArrayIndex)
        {
            this.objectIdentifier = objectIdentifier;
            this.propertyIdentifier = propertyIdentifier;
            this.propertyArrayIndex = propertyArrayIndex;
        }

        public void Encode(BuildBufferBase bbuf)
        {
            // The tags go out in ascending order 0, 1, 2, the order of the sequence's fields, so
            // these steps must not be reordered.
            objectIdentifier.EncodeContext(bbuf, 0);
            BACnetDatatype.EncodeContextEnumerated(bbuf, 1, (uint)propertyIdentifier);
            if (propertyArrayIndex != null)
            {
                // Example: an index of 3 is written as context-unsigned tag 2 with value 3, and
                // ToString shows "object.property[3]".
                BACnetDatatype.EncodeContextUnsigned(bbuf, 2, propertyArrayIndex.Value);
            }
        }

        public override string ToString()
        {
            return objectIdentifier + "." + propertyIdentifier + (propertyArrayIndex != null ? "[" + propertyArrayIndex + "]" : "");
        }
    }

    /// <summary>
    /// BACnetDeviceObjectPropertyReference: the object property reference's [0]-[2], then [3] device identifier (optional)
    /// </summary>
    public class BACnetDeviceObjectPropertyReference
    {
        public BACnetDatatypeObjectIdentifier deviceIdentifier;
        public BACnetObjectPropertyReference objectPropertyReference;

        public BACnetDeviceObjectPropertyReference(BACnetDatatypeObjectIdentifier deviceIdentifier, BACnetObjectPropertyReference objectPropertyReference)
        {
            this.deviceIdentifier = deviceIdentifier;
            this.objectPropertyReference = objectPropertyReference;
        }

        public void Encode(BuildBufferBase bbuf)
        {
            objectPropertyReference.Encode(bbuf);
            // Tag [3] must follow the inner reference's tags 0-2, so the inner Encode has to run
            // first; a null device identifier writes nothing here.
            deviceIdentifier?.EncodeContext(bbuf, 3);
        }

        public override string ToString()
        {
            // The text has the form "device:object.property[index]", with the "device:" prefix
            // dropped when deviceIdentifier is null.
            return (deviceIdentifier != null ? deviceIdentifier + ":" : "") + objectPropertyReference;
        }
    }

    /// <summary>
    /// A schedule's List_Of_Object_Property_References: a list of BACnetDeviceObjectPropertyReference
    /// </summary>
    public class BACnetListOfObjectPropertyReferences
    {
        /// <summary>
        /// Encode writes the elements back to back in list order with no surrounding tags; an empty
        /// list writes nothing.
        /// </summary>
        public List<BACnetDeviceObjectPropertyReference> listOfObjectPropertyReferences = new List<BACnetDeviceObjectPropertyReference>();

        public void Encode(BuildBufferBase bbuf)
        {
            foreach (BACnetDeviceObjectPropertyReference r in listOfObjectPropertyReferences)
            {
                r.Encode(bbuf);
            }
        }

        public override string ToString()
        {
            return "{" + string.Join(", ", listOfObjectPropertyReferences) + "}";
        }
    }
}
