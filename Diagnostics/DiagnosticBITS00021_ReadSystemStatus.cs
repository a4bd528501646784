/*
 * Reads the device object's System_Status and passes when it is Operational or
 * Operational-read-only. A reply that is not a ComplexAck, or that does not decode as a
 * system-status property, fails the test. Any other status value is reported through
 * MarkDiagnosticNotBTLrecommended with a suggestion to change the status, rather than as a plain
 * failure.
 */
using BACnetLibrary;
using Reporters;
using BaseLibrary;
using GUILibrary;

namespace Diagnostics
{
    public class BITS_00021_ReadSystemStatus : Diagnostic
    {
        private string helpString = "http://wiki.diagtool.example/index.php?title=BC 7.3.2.18.2";
        /// <summary>
        /// Only the tree node is passed to the base constructor, without a communication channel.
        /// </summary>
        public BITS_00021_ReadSystemStatus(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            requiredLicenseLevel = UserLevel.TRIAL;
            base.ConfigureDiagnosticLabels("BITS", "BIT00021", "Check that the System Status is Operational", helpString);
        }
        protected override void Execute()
        {
            RespType bacnetResponse = ReadPropertyResp(device.bacnetDeviceObject.propObjectID, PROPERTY_ID.PROP_SYSTEM_STATUS);
            if (!(bacnetResponse is RespTypeComplexAck))
            {
                MarkDiagnosticFailed("tpde00027 - Unexpected response: " + bacnetResponse.ToString());
                return;
            }
            BACnetPropertySystemStatus systemStatus = (bacnetResponse as RespTypeComplexAck).propertyRead as BACnetPropertySystemStatus;
            if (systemStatus == null)
            {
                MarkDiagnosticFailed("tpde00507 - System status not returned, got: " + bacnetResponse.ToString());
                return;
            }

            if (systemStatus.Equals(BACnetPropertySystemStatus.DEVICE_STATUS.DEVICE_STATUS_OPERATIONAL) || systemStatus.Equals(BACnetPropertySystemStatus.DEVICE_STATUS.DEVICE_STATUS_OPERATIONAL_READ_ONLY))
                MarkDiagnosticSuccess();
            else
                MarkDiagnosticNotBTLrecommended($"tpde00508 - System Status shows [{systemStatus}] and not [Operational]. We recommend you modify the status for testing.");
        }
    }
}
