/*
 * Checks one Multi-state Output object on the device and requires its Relinquish_Default to come
 * back as an unsigned datatype. The run ends as ignored when the device does not report the object
 * type, and as skipped when no suitable object is found. It fails on an Error reply or on any
 * other datatype.
 */
using BACnetLibrary;
using Diagnostics;
using Reporters;

namespace Diagnostics
{
    public class BITS_00043_CheckMSORelinquishDefaultValidType : DiagnosticSupport.DiagnosticOld
    {
        private string helpString = "http://www.conformance-wiki.example/wiki/index.php?title=BIT00041";

        public BITS_00043_CheckMSORelinquishDefaultValidType(GUILibrary.myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00043", "Check that the Relinquish Default of MSO is an Unsigned Int",helpString);
        }
        protected override void Execute()
        {
            Diagnostic.Log("Confirming this device supports Multistate Outputs");
            if (!ConfirmObjectTypesSupported(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_OUTPUT, false))
            {
                MarkDiagnosticIgnore("tpde00602 - Multi State Outputs not supported.");
                return;
            }
            else
                Diagnostic.Log("It does, continuing");
            // The named arguments below narrow the search, and only the first matching object is
            // read.
            DiagnosticSupport.CandidateBuilder sps = new DiagnosticSupport.CandidateBuilder(device);

            // Find a suitable object to read from
            BACnetDatatypeObjectIdentifier site = sps.FindFirstSuitableObjectID(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_OUTPUT,
                readAccessOnly: true,
                presentValueCommandable: false,
                schedulable: false);
            if (site == null)
            {
                MarkDiagnosticSkippingTest("tpde00603 - Could not find a suitable Multi-state input to test");
                return;
            }

            RespType response = device.ReadProperty(site, PROPERTY_ID.PROP_RELINQUISH_DEFAULT);

            if (response is RespTypeError)
            {
                MarkDiagnosticFailed("tpde00604 - Failed to read Relinquish Default");
                return;
            }

            // The value's datatype is taken from the response; a datatype of any class other than
            // BACnetDatatypeUnsigned fails.
            BACnetDatatype type = response.GetBACnetDatatype();
            if (!(type is BACnetDatatypeUnsigned))
            {
                // The message names the datatype class actually returned, showing what the device
                // sent instead.
                MarkDiagnosticFailed("tpde00605 - Expecting Unsigned Int Datatype for " + Diagnostic.cm_ObjectPropertyPair(site, PROPERTY_ID.PROP_RELINQUISH_DEFAULT)  + ", received: [" + type.GetType().ToString() + "]");
                return;
            }
            MarkDiagnosticSuccess();
        }
    }
}
