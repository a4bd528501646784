using BACnetLibrary;
using BaseLibrary;
using GUILibrary;

namespace Diagnostics
{
    /// <summary>
    /// Reads the Device object's Protocol_Services_Supported: it must be a bit string, and it must claim ReadProperty, which every device executes
    /// </summary>
    public class DiagnosticBIT00008ReadPropertyProtocolServices : Diagnostic
    {
        string helpString = "http://wiki.diagtool.example/index.php?title=BIT00008";

        public DiagnosticBIT00008ReadPropertyProtocolServices(CommChannelBACnet bnm, myTreeNode deviceTreeNode) : base(bnm, deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00008", "Read Protocol_Services_Supported", helpString);
        }

        protected override void Execute()
        {
            RespType resp = ReadPropertyResp(device.bacnetDeviceObject.propObjectID, PROPERTY_ID.PROP_PROTOCOL_SERVICES_SUPPORTED);
            // A non-ComplexAck reply and a value of another type both end up as null, so one check
            // covers both cases.
            BACnetPropertyProtocolServicesSupported services = (resp as RespTypeComplexAck)?.propertyRead as BACnetPropertyProtocolServicesSupported;
            if (services == null)
            {
                MarkDiagnosticFailed("tpde01798 - Protocol_Services_Supported not returned as a bit string, got: " + resp);
                return;
            }
            // This property was itself read with ReadProperty, so a cleared ReadProperty bit
            // contradicts what the device just did.
            if (!services.GetService(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_READ_PROPERTY))
            {
                MarkDiagnosticFailed("tpde01799 - Protocol_Services_Supported does not claim ReadProperty, which the device has just executed");
                return;
            }
            MarkDiagnosticSuccess();
        }
    }
}
