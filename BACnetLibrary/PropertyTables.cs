/*
 * Judges whether a property value read from a device is plausible and has the datatype the
 * property should have. Read replaces the property's values with a fresh read from its parent
 * object. SanityCheck applies a per-property limit to the first value only. ConfirmValidDatatype
 * compares the application tag of the value from GetBACnetApplicationData with the tag
 * ObjectPropertyDatatype gives for the object type and property. Both checks act only on what the
 * property already holds, so the values must be filled before either is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static BACnetLibrary.BACnetEnums;

// The per-property tables the object-model diagnostics read: the sanity limits of properties (BITS_00250) and the datatype each
// property has (BITS_00252).
namespace BACnetLibrary
{
    /// <summary>
    /// The outcome of a property's sanity check
    /// </summary>
    public enum SANITY_CHECK
    {
        /// <summary>
        /// Returned also when there is no value, no property ID or no rule for the property, not
        /// only when a rule passes.
        /// </summary>
        SANITY_CHECK_NO_OPINION,
        SANITY_CHECK_QUESTIONABLE,
        SANITY_CHECK_OUTRAGEOUS,
    }

    public partial class BACnetProperty
    {
        /// <summary>
        /// Each of these ten IDs has its own case in SanityCheck; adding an ID here without adding
        /// a case makes hasSanityCheck true while SanityCheck still gives no opinion.
        /// </summary>
        static readonly PROPERTY_ID[] sanityChecked =
        {
            PROPERTY_ID.PROP_PRESENT_VALUE, PROPERTY_ID.PROP_RELINQUISH_DEFAULT, PROPERTY_ID.PROP_COV_INCREMENT, PROPERTY_ID.PROP_DEADBAND,
            PROPERTY_ID.PROP_MAX_APDU_LENGTH_ACCEPTED, PROPERTY_ID.PROP_APDU_TIMEOUT, PROPERTY_ID.PROP_NUMBER_OF_APDU_RETRIES,
            PROPERTY_ID.PROP_PROTOCOL_VERSION, PROPERTY_ID.PROP_NUMBER_OF_STATES, PROPERTY_ID.PROP_OBJECT_NAME,
        };

        /// <summary>
        /// True if SanityCheck has limits for this property
        /// </summary>
        public bool hasSanityCheck
        {
            // A property with no ID yields false rather than throwing.
            get { return propertyID != null && sanityChecked.Contains(propertyID.Value); }
        }

        /// <summary>
        /// Reads the property from its object now (no cache) and takes the values read; false if nothing came
        /// </summary>
        public bool Read(int index, bool timeoutsTolerated)
        {
            // The null-conditional skips the call, and its arguments, when there is no parent
            // object. With a parent present, propertyID must be set, or .Value throws.
            BACnetProperty read = parentBACnetObject?.ReadProperty(propertyID.Value, index, timeoutsTolerated);
            if (read == null)
            {
                return false;
            }
            // The list is copied, so later changes to the returned property's list do not reach
            // this one; all earlier values are replaced.
            values = new List<BACnetDatatype>(read.values);
            return true;
        }

        /// <summary>
        /// Checks the value read against the limits of the property: outrageous if no device could mean it, questionable if odd
        /// </summary>
        public SANITY_CHECK SanityCheck(out string message)
        {
            message = null;
            // Only the first value is judged, and an empty list gives no opinion; values itself
            // must not be null, or Count throws.
            BACnetDatatype v = values.Count > 0 ? values[0] : null;
            if (v == null || propertyID == null)
            {
                return SANITY_CHECK.SANITY_CHECK_NO_OPINION;
            }
            // Only these four numeric datatypes get the numeric limits; Enumerated, Boolean and
            // other types fall through every isNumber guard.
            bool isNumber = v is BACnetDatatypeReal || v is BACnetDatatypeDouble || v is BACnetDatatypeUnsigned || v is BACnetDatatypeSigned;
            // Double is read directly and the other numeric types through ToReal. Non-numbers get
            // 0, which no check uses because each numeric test also requires isNumber.
            double n = isNumber ? (v is BACnetDatatypeDouble ? ((BACnetDatatypeDouble)v).value : v.ToReal()) : 0;
            switch (propertyID.Value)
            {
                case PROPERTY_ID.PROP_PRESENT_VALUE:
                case PROPERTY_ID.PROP_RELINQUISH_DEFAULT:
                    // Only a Real or Double can be NaN or infinite, so this rule can fire only for
                    // those types.
                    if (isNumber && (double.IsNaN(n) || double.IsInfinity(n)))
                    {
                        message = "the value is not a finite number: " + v;
                        return SANITY_CHECK.SANITY_CHECK_OUTRAGEOUS;
                    }
                    break;
                case PROPERTY_ID.PROP_COV_INCREMENT:
                case PROPERTY_ID.PROP_DEADBAND:
                    // NaN needs its own test because NaN < 0 is false. Example: -0.5 is
                    // outrageous, while 0 passes.
                    if (isNumber && (double.IsNaN(n) || n < 0))
                    {
                        message = "it must not be negative: " + v;
                        return SANITY_CHECK.SANITY_CHECK_OUTRAGEOUS;
                    }
                    break;
                case PROPERTY_ID.PROP_MAX_APDU_LENGTH_ACCEPTED:
                    // Example: 49 is outrageous, and 50 passes.
                    if (isNumber && n < 50)
                    {
                        message = "the smallest Max_APDU_Length_Accepted is 50: " + v;
                        return SANITY_CHECK.SANITY_CHECK_OUTRAGEOUS;
                    }
                    break;
                case PROPERTY_ID.PROP_APDU_TIMEOUT:
                    // Example: 0 and 60001 are questionable, while 1 and 60000 pass; these are
                    // flagged as odd rather than impossible.
                    if (isNumber && (n == 0 || n > 60000))
                    {
                        message = "an APDU_Timeout of " + v + " ms is unlikely";
                        return SANITY_CHECK.SANITY_CHECK_QUESTIONABLE;
                    }
                    break;
                case PROPERTY_ID.PROP_NUMBER_OF_APDU_RETRIES:
                    // Example: 11 retries is questionable, while 10 and 0 pass.
                    if (isNumber && n > 10)
                    {
                        message = v + " APDU retries is unlikely";
                        return SANITY_CHECK.SANITY_CHECK_QUESTIONABLE;
                    }
                    break;
                case PROPERTY_ID.PROP_PROTOCOL_VERSION:
                    // Only exactly 1 passes; 0 or 2 is outrageous.
                    if (isNumber && n != 1)
                    {
                        message = "Protocol_Version must be 1: " + v;
                        return SANITY_CHECK.SANITY_CHECK_OUTRAGEOUS;
                    }
                    break;
                case PROPERTY_ID.PROP_NUMBER_OF_STATES:
                    // Example: 0 is outrageous, and 1 passes.
                    if (isNumber && n < 1)
                    {
                        message = "Number_Of_States must be at least 1: " + v;
                        return SANITY_CHECK.SANITY_CHECK_OUTRAGEOUS;
                    }
                    break;
                case PROPERTY_ID.PROP_OBJECT_NAME:
                    // This rule has no isNumber guard, so it tests the ToString text of any
                    // datatype. Because of Trim, a name made only of spaces counts as empty.
                    if (v.ToString().Trim().Length == 0)
                    {
                        message = "Object_Name is empty";
                        return SANITY_CHECK.SANITY_CHECK_OUTRAGEOUS;
                    }
                    break;
            }
            // Reached when the property's rule passed or the property has no rule.
            return SANITY_CHECK.SANITY_CHECK_NO_OPINION;
        }

        /// <summary>
        /// True if the value read has the datatype the property has (BACnetObject.ObjectPropertyDatatype), or that datatype is not known
        /// </summary>
        public bool ConfirmValidDatatype()
        {
            // With no parent or no ID, no datatype can be looked up, so the value is accepted.
            if (parentBACnetObject == null || propertyID == null)
            {
                return true;
            }
            // When a parent is present, its propObjectID and objectID must be non-null.
            BACNET_APPLICATION_TAG? expected = BACnetObject.ObjectPropertyDatatype(parentBACnetObject.propObjectID.objectID.objectType, propertyID.Value);
            BACnetDatatype v = GetBACnetApplicationData();
            // An unknown expected type, no value, a Raw value or a Null value all pass whatever
            // the table says.
            if (expected == null || v == null || v is BACnetDatatypeRaw || v is BACnetDatatypeNull)
            {
                return true;
            }
            // Example: an Analog Input's Present_Value read as Enumerated expects REAL; the tags
            // differ, so the result is false.
            return v.applicationTag == expected.Value;
        }
    }

    public partial class BACnetObject
    {
        /// <summary>
        /// The application datatype of a property of an object type (clause 12), null where it is constructed or not in the table
        /// </summary>
        public static BACNET_APPLICATION_TAG? ObjectPropertyDatatype(OBJECT_TYPE objectType, PROPERTY_ID propertyID)
        {
            // The properties in this switch get the same tag for every object type; the objectType
            // argument is not consulted here.
            switch (propertyID)
            {
                case PROPERTY_ID.PROP_OBJECT_IDENTIFIER:
                    return BACNET_APPLICATION_TAG.OBJECT_ID;
                case PROPERTY_ID.PROP_OBJECT_NAME:
                case PROPERTY_ID.PROP_DESCRIPTION:
                case PROPERTY_ID.PROP_VENDOR_NAME:
                case PROPERTY_ID.PROP_MODEL_NAME:
                case PROPERTY_ID.PROP_FIRMWARE_REVISION:
                case PROPERTY_ID.PROP_APPLICATION_SOFTWARE_VERSION:
                case PROPERTY_ID.PROP_LOCATION:
                    return BACNET_APPLICATION_TAG.CHARACTER_STRING;
                case PROPERTY_ID.PROP_OBJECT_TYPE:
                case PROPERTY_ID.PROP_EVENT_STATE:
                case PROPERTY_ID.PROP_UNITS:
                case PROPERTY_ID.PROP_SYSTEM_STATUS:
                case PROPERTY_ID.PROP_SEGMENTATION_SUPPORTED:
                case PROPERTY_ID.PROP_POLARITY:
                case PROPERTY_ID.PROP_RELIABILITY:
                case PROPERTY_ID.PROP_NOTIFY_TYPE:
                    return BACNET_APPLICATION_TAG.ENUMERATED;
                case PROPERTY_ID.PROP_STATUS_FLAGS:
                case PROPERTY_ID.PROP_EVENT_ENABLE:
                case PROPERTY_ID.PROP_ACKED_TRANSITIONS:
                case PROPERTY_ID.PROP_LIMIT_ENABLE:
                case PROPERTY_ID.PROP_PROTOCOL_SERVICES_SUPPORTED:
                case PROPERTY_ID.PROP_PROTOCOL_OBJECT_TYPES_SUPPORTED:
                    return BACNET_APPLICATION_TAG.BIT_STRING;
                case PROPERTY_ID.PROP_OUT_OF_SERVICE:
                    return BACNET_APPLICATION_TAG.BOOLEAN;
                case PROPERTY_ID.PROP_VENDOR_IDENTIFIER:
                case PROPERTY_ID.PROP_PROTOCOL_VERSION:
                case PROPERTY_ID.PROP_PROTOCOL_REVISION:
                case PROPERTY_ID.PROP_MAX_APDU_LENGTH_ACCEPTED:
                case PROPERTY_ID.PROP_APDU_TIMEOUT:
                case PROPERTY_ID.PROP_NUMBER_OF_APDU_RETRIES:
                case PROPERTY_ID.PROP_DATABASE_REVISION:
                case PROPERTY_ID.PROP_NUMBER_OF_STATES:
                case PROPERTY_ID.PROP_NOTIFICATION_CLASS:
                case PROPERTY_ID.PROP_TIME_DELAY:
                    return BACNET_APPLICATION_TAG.UNSIGNED_INT;
            }
            // Present_Value and Relinquish_Default depend on the object type; any type not listed
            // falls through and ends as null.
            if (propertyID == PROPERTY_ID.PROP_PRESENT_VALUE || propertyID == PROPERTY_ID.PROP_RELINQUISH_DEFAULT)
            {
                switch (objectType)
                {
                    case OBJECT_TYPE.OBJECT_ANALOG_INPUT:
                    case OBJECT_TYPE.OBJECT_ANALOG_OUTPUT:
                    case OBJECT_TYPE.OBJECT_ANALOG_VALUE:
                        return BACNET_APPLICATION_TAG.REAL;
                    case OBJECT_TYPE.OBJECT_BINARY_INPUT:
                    case OBJECT_TYPE.OBJECT_BINARY_OUTPUT:
                    case OBJECT_TYPE.OBJECT_BINARY_VALUE:
                        return BACNET_APPLICATION_TAG.ENUMERATED;
                    case OBJECT_TYPE.OBJECT_MULTI_STATE_INPUT:
                    case OBJECT_TYPE.OBJECT_MULTI_STATE_OUTPUT:
                    case OBJECT_TYPE.OBJECT_MULTI_STATE_VALUE:
                    case OBJECT_TYPE.OBJECT_POSITIVE_INTEGER_VALUE:
                        return BACNET_APPLICATION_TAG.UNSIGNED_INT;
                    case OBJECT_TYPE.OBJECT_INTEGER_VALUE:
                        return BACNET_APPLICATION_TAG.SIGNED_INT;
                    case OBJECT_TYPE.OBJECT_LARGE_ANALOG_VALUE:
                        return BACNET_APPLICATION_TAG.DOUBLE;
                }
            }
            // These four properties are typed REAL only for analog input, output and value; for
            // any other object type the result is null.
            if ((propertyID == PROPERTY_ID.PROP_COV_INCREMENT || propertyID == PROPERTY_ID.PROP_DEADBAND || propertyID == PROPERTY_ID.PROP_HIGH_LIMIT
                || propertyID == PROPERTY_ID.PROP_LOW_LIMIT) && (objectType == OBJECT_TYPE.OBJECT_ANALOG_INPUT || objectType == OBJECT_TYPE.OBJECT_ANALOG_OUTPUT
                || objectType == OBJECT_TYPE.OBJECT_ANALOG_VALUE))
            {
                return BACNET_APPLICATION_TAG.REAL;
            }
            // Null means unknown, and ConfirmValidDatatype then accepts the value.
            return null;
        }
    }
}
