/*
 * Reads the device's Max_APDU_Length_Accepted and passes only when its integer value is between 50
 * and 1700 inclusive. An Error reply, or a value outside that range, fails with its own message.
 */
using BACnetLibrary;
using Diagnostics;
using Reporters;
using System;

namespace Diagnostics
{
    public class BITS_00042_MaxAPDU_Check : DiagnosticSupport.DiagnosticOld
    {
        private string helpString = "http://www.conformance-wiki.example/wiki/index.php?title=BIT00041";

        public BITS_00042_MaxAPDU_Check(GUILibrary.myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00042", "Check APDU Max and Min for sanity",helpString);
        }
        protected override void Execute()
        {
            RespType response = device.ReadPropertyResp(PROPERTY_ID.PROP_MAX_APDU_LENGTH_ACCEPTED);
            // An Error reply ends the check before ToInt is called on it.
            if (response is RespTypeError)
            {
                MarkDiagnosticFailed("tpde00680 - Device Object does not exist, and is required in all implementations");
                return;
            }
            // The Max APDU Length shouldn't normally be too small, (There is no technical minimum, it's 50 recommended).
            if(response.ToInt() < 50)
            {
                MarkDiagnosticFailed("tpde00600 - Max APDU Length should be at least 50, you show : " + response.ToString());
                return;
            }
            // The Max APDU Length shouldn't normally be larger than an Ethernet packet
            if (response.ToInt() > 1700)
            {
                MarkDiagnosticFailed("tpde00601 - Max APDU Length greater than Ethernet Packet size unexpected, you show : " + response.ToString());
                return;
            }
            MarkDiagnosticSuccess();
        }
    }
}
