namespace DeviceKnowledgebase
{
    /*
     * Represents a vendor's details. 
     */
    public class VendorDetails
    {
        // The vendor's ID. 
        public uint vendorID { get; set; }

        // The name of the vendor. 
        public string registeredName { get; set; }

        // The names associated with the same vendor ID. 
        public string[] associatedNames { get; set; }

        /*
         * Creates vendor details based on the arguments given. 
         */
        public VendorDetails(uint vendorID, string registeredName)
        {
            this.vendorID = vendorID;
            this.registeredName = registeredName;
            // Starts as an empty array rather than null, so callers can read its length or loop
            // over it without a null check.
            associatedNames = new string[] { };
        }
    }
}
