/*
 * Checks that a device's Protocol_Services_Supported includes ReadProperty, Who-Is and Who-Has.
 * The property must be confirmed as read first, and the test stops with a failure if it cannot be.
 * Each missing service is reported on its own, so one run can record up to three failures. Success
 * is marked only when none is missing.
 */
using System.Windows.Forms;

using BACnetLibrary;

using DiagnosticSupport;

using GUILibrary;

using NamedPipeDiagnostics;


namespace Diagnostics
{
    public class BITS_00046_Check_for_Minimum_Services : DiagnosticOld
    {
        public BITS_00046_Check_for_Minimum_Services(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00046", "Check that a Device supports a sensible minimum number of services");
        }

        protected override void Execute()
        {
            Diagnostic.Log("Confirm that the Device's 'Protocol_Services_Supported' have been read", true);
            // The property is looked up from the cached Device object below, so it has to have
            // been read before that lookup.
            if (!ConfirmProtocolServicesSupportedRead())
            {
                MarkDiagnosticFailed("tpde00727 - Could not read Protocol_Services_Supported");
                return;
            }

            Diagnostic.Log("Checking for a minimum subset: DS_RP_B, DM_DDB_B, DM_DOB_B", true);
            // The as cast yields null if the stored property is not of the protocol-services type.
            BACnetPropertyProtocolServicesSupported protocolServicesSupported = this.device.bacnetDeviceObject.FindProperty(PROPERTY_ID.PROP_PROTOCOL_SERVICES_SUPPORTED) as BACnetPropertyProtocolServicesSupported;

            bool failed = false;
            // None of the three checks returns early, so every missing service is logged before
            // the overall result is decided.
            if (!protocolServicesSupported.GetService(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_READ_PROPERTY))
            {
                MarkDiagnosticFailed("tpde00728 - Read_Property service not supported!");
                failed = true;
            }

            if (!protocolServicesSupported.GetService(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_WHO_IS))
            {
                MarkDiagnosticFailed("tpde00729 - Who-Is service not supported!");
                failed = true;
            }

            if (!protocolServicesSupported.GetService(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_WHO_HAS))
            {
                MarkDiagnosticFailed("tpde00730 - Who-Has service not supported!");
                failed = true;
            }

            if(!failed)
                MarkDiagnosticSuccess();
        }
    }

}
