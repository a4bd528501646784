/*
 * Reads the device's Protocol_Revision and fails the diagnostic if the read returns an error or
 * the value is above a fixed ceiling. Otherwise it stores the decoded property on the device and
 * marks success. The error check has to come first, so the numeric comparison only ever sees a
 * non-error response.
 */
using GUILibrary;
using BACnetLibrary;
using BaseLibrary;

namespace Diagnostics
{
    /// <summary>
    /// BITS - Check Protocol Revision
    /// </summary>
    public class BITS_00050_ProtocolRevisionRead : Diagnostic
    {
        public BITS_00050_ProtocolRevisionRead(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            requiredLicenseLevel = UserLevel.Professional;
            ConfigureDiagnosticLabels("BITS", "BIT00050", "Protocol Revision Sanity Check", null);
        }

        protected override void Execute()
        {

            int upperRevLimit = 19; // was 17 as of BACnet revision 13, we can apply a sanity check, this will work unil revision 20 or so.

            RespType response = device.ReadPropertyResp(PROPERTY_ID.PROP_PROTOCOL_REVISION, -1, false, false, 3, 5000, null);

            if (response is RespTypeError)
            {
                MarkDiagnosticFailed("tpde00640 - Diagnostic failed: " + response.ToString());
                return;
            }

            // Only an upper bound is checked: a device reporting 20 fails, while 19 or anything
            // lower, including 0, passes.
            if (response.ToInt() > upperRevLimit)
            {
                MarkDiagnosticFailed("tpde00447 - Protocol revison above " + upperRevLimit.ToString() + " is unknown, yours shows " + response.ToInt().ToString());
                return;
            }

            // This is reached only after both checks pass, so a failed run leaves
            // device.protocolRevision as it was; the "as" cast gives null if the property is some
            // other type.
            device.protocolRevision = (response.GetBACnetProperty() as BACnetPropertyProtocolRevision);

            MarkDiagnosticSuccess();
        }

    }
}
