using BACnetLibrary;
using BaseLibrary;
using GUILibrary;

namespace Diagnostics
{
    /// <summary>
    /// The Device object's Object_Identifier: a Device, with an instance in 0..4194302 (4194303 is the wildcard), the one its I-Am gave
    /// </summary>
    public class DiagnosticBIT00012deviceIDrange : Diagnostic
    {
        string helpString = "http://wiki.diagtool.example/index.php?title=BIT00012";

        public DiagnosticBIT00012deviceIDrange(CommChannelBACnet bnm, myTreeNode deviceTreeNode) : base(bnm, deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00012", "Device Instance in range", helpString);
        }

        protected override void Execute()
        {
            // The instance the device is already known by, which the read value must match.
            uint instance = device.bacnetDeviceObject.propObjectID.objectInstance;
            RespType resp = ReadPropertyResp(device.bacnetDeviceObject.propObjectID, PROPERTY_ID.PROP_OBJECT_IDENTIFIER);
            // This is null when the reply is not a ComplexAck or the property read is not an
            // object identifier; both end as a failure.
            BACnetPropertyObjectIdentifier oid = (resp as RespTypeComplexAck)?.propertyRead as BACnetPropertyObjectIdentifier;
            if (oid == null)
            {
                MarkDiagnosticFailed("tpde01800 - Object_Identifier not returned, got: " + resp);
                return;
            }
            // The >= rejects BACNET_MAX_INSTANCE itself, so the highest instance that passes is
            // one less, as the message prints.
            if (oid.objectID.objectType != BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE || oid.objectInstance >= BACnetDevice.BACNET_MAX_INSTANCE)
            {
                MarkDiagnosticFailed("tpde01801 - Object_Identifier " + oid + " is not a Device with an instance in 0.." + (BACnetDevice.BACNET_MAX_INSTANCE - 1));
                return;
            }
            // The range check comes first, so an out-of-range identifier is reported as that
            // rather than as a mismatch.
            if (oid.objectInstance != instance)
            {
                MarkDiagnosticFailed("tpde01802 - Object_Identifier " + oid + " is not the instance " + instance + " of the device's I-Am");
                return;
            }
            MarkDiagnosticSuccess();
        }
    }
}
