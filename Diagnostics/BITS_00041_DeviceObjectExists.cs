/*
 * Passes when a read of the device's Object_Identifier property returns anything other than an
 * Error response, taking that as proof that the device object exists.
 */
using BACnetLibrary;
using Diagnostics;
using Reporters;
using System;

namespace Diagnostics
{
    public class BITS_00041_DeviceObjectExists : DiagnosticSupport.DiagnosticOld
    {
        private string helpString = "http://www.conformance-wiki.example/wiki/index.php?title=BIT00041";

        public BITS_00041_DeviceObjectExists(GUILibrary.myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00041", "Does the IUT contain a Device Object (Required)", helpString);
        }
        protected override void Execute()
        {
            RespType response = device.ReadPropertyResp(PROPERTY_ID.PROP_OBJECT_IDENTIFIER);
            // Only an Error fails the check; any other response type counts as success.
            if (response is RespTypeError)
            {
                MarkDiagnosticFailed("tpde00586 - Device Object does not exist, and is required in all implementations");
                return;
            }
            MarkDiagnosticSuccess();
        }
    }
}
