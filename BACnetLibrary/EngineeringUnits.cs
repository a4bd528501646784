/*
 * Defines the engineering-units codes as a uint-backed enum and wraps them as the Units property
 * of an analog object. One constructor takes an already decoded datatype, and the other encodes an
 * enum member as an enumerated datatype. Value casts the stored number back to the enum.
 */
namespace BACnetLibrary
{
    public static partial class BACnetEnums
    {
        /// <summary>
        /// BACnetEngineeringUnits (ANSI/ASHRAE 135 clause 21), the members the diagnostics and the stand-in device use
        /// </summary>
        public enum ENGINEERING_UNITS : uint
        {
            /// <summary>
            /// Members are not in numeric order (KILOWATT_HOURS = 19 comes after MEGAWATTS = 49),
            /// so a decoded number maps to its member by value, not by position. A number not
            /// listed here still casts, and its ToString shows only digits.
            /// </summary>
            SQUARE_METERS = 0,
            SQUARE_FEET = 1,
            MILLIAMPERES = 2,
            AMPERES = 3,
            OHMS = 4,
            VOLTS = 5,
            KILOVOLTS = 6,
            MEGAVOLTS = 7,
            VOLT_AMPERES = 8,
            KILOVOLT_AMPERES = 9,
            MEGAVOLT_AMPERES = 10,
            WATTS = 47,
            KILOWATTS = 48,
            MEGAWATTS = 49,
            KILOWATT_HOURS = 19,
            PASCALS = 53,
            KILOPASCALS = 54,
            BARS = 55,
            POUNDS_FORCE_PER_SQUARE_INCH = 56,
            DEGREES_CELSIUS = 62,
            DEGREES_KELVIN = 63,
            DEGREES_FAHRENHEIT = 64,
            YEARS = 67,
            MONTHS = 68,
            WEEKS = 69,
            DAYS = 70,
            HOURS = 71,
            MINUTES = 72,
            SECONDS = 73,
            METERS_PER_SECOND = 74,
            LITERS_PER_SECOND = 87,
            CUBIC_FEET_PER_MINUTE = 84,
            NO_UNITS = 95,
            PARTS_PER_MILLION = 96,
            PARTS_PER_BILLION = 97,
            PERCENT = 98,
            PERCENT_PER_SECOND = 99,
            PERCENT_RELATIVE_HUMIDITY = 29,
        }
    }

    /// <summary>
    /// The Units property of an analog object (BACnetEngineeringUnits)
    /// </summary>
    public class BACnetPropertyUnits : BACnetPropertyWithSingleValue
    {
        public BACnetPropertyUnits(BACnetDatatype value) : base(PROPERTY_ID.PROP_UNITS, value)
        {
        }

        /// <summary>
        /// DEGREES_CELSIUS, for example, is stored as an enumerated datatype holding 62.
        /// </summary>
        public BACnetPropertyUnits(BACnetEnums.ENGINEERING_UNITS units) : base(PROPERTY_ID.PROP_UNITS, new BACnetDatatypeEnumerated((uint)units))
        {
        }

        /// <summary>
        /// The units as the enum (the number read, cast)
        /// </summary>
        public BACnetEnums.ENGINEERING_UNITS Value
        {
            // A null value gives 0 through ?? 0, which reads back as SQUARE_METERS. Callers cannot
            // tell a missing value from square meters through this property.
            get { return (BACnetEnums.ENGINEERING_UNITS)(value?.ToUInt() ?? 0); }
        }
    }
}
