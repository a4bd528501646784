namespace BACnetLibrary
{
    public partial class BACnetProperty
    {
        /// <summary>
        /// The (first) value of the property, as BACnetPropertyWithSingleValue.value gives it (ActiveDiagSetup reads vendorID.value)
        /// </summary>
        public BACnetDatatype value
        {
            get { return GetBACnetApplicationData(); }
        }
    }

    public partial class BACnetObject
    {
        /// <summary>
        /// Writes a number to Present_Value (in the datatype of the object's type) without a priority
        /// </summary>
        public RespType WritePresentValue(double value)
        {
            return WritePresentValue(value, 0);
        }
    }
}
