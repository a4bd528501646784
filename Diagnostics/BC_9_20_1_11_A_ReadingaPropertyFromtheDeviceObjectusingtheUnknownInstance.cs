/*
 * Sends a ReadPropertyMultiple for the Object_Identifier of a Device object at a fixed instance
 * value and expects the reply to carry the device's own Device object identifier. A Reject with
 * UNRECOGNIZED_SERVICE is judged against whether the device claims ReadPropertyMultiple support. A
 * complex ack has its first result checked twice against the device's own object ID: once through
 * the read-access result list and once through GetReadAccessResult_temp. Failed checks in the ack
 * path throw ExceptionDiagFail instead of calling MarkDiagnosticFailed.
 */
using System;
using System.Windows.Forms;
using System.Linq;

using BACnetLibrary;
using BaseLibrary;
using GUILibrary;

namespace Diagnostics
{
    public class BC_9_20_1_11_A_ReadingaPropertyFromtheDeviceObjectusingtheUnknownInstance : Diagnostic
    {
        string helpString = "http://www.devicewiki.example/wiki/index.php?title=BC 9.20.1.11";
        public BC_9_20_1_11_A_ReadingaPropertyFromtheDeviceObjectusingtheUnknownInstance (AppManager apm, CommChannelBACnet bnm, myTreeNode deviceTreeNode)
            : base(apm, bnm, deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1",
                            "9.20.1.11",
                            "Read Property Multiple - From the Device Object using the Unknown Instance",
                            helpString);

            // The checks below compare against device.bacnetDeviceObject.propObjectID, so the test
            // is flagged as requiring the device object.
            requiresDeviceObject = true;
        }

        protected override void Execute()
        {
            // 2.71 Test BC: Reading a Property from the Device Object Using the Unknown Instance
            // Purpose: Verify that a device does not recognize its Device Object identifier as being Unknown.
            BACnetPropertyObjectIdentifier instanceThatIsOutOfRange = new BACnetPropertyObjectIdentifier(BACnetEnums.OBJECT_TYPE.DEVICE, 4194303u);
            BACnetUtil.SendReadPropertyMultiple(device, instanceThatIsOutOfRange,
                                                PROPERTY_ID.PROP_OBJECT_IDENTIFIER);
            // This wait is not matched by invoke ID; it takes the next response from
            // pktQueueToDiagnosticApplication within 5000.
            RespType r = pktQueueToDiagnosticApplication.WaitForResponse(5000);
            // The cast gives null for any reply that is not a complex ack; the result is only used
            // in the non-reject branch.
            RespTypeComplexAck response = r as RespTypeComplexAck;
            // A device that understands ReadPropertyMultiple MUST respond with Error, Reject, Abort or ACK.
            // Since we received something, we know the device HEARD us.
            if (r is RespTypeRejectPDU)
            {
                if (r.CheckRejectReason(APDURejectPDU.REJECT_REASON.UNRECOGNIZED_SERVICE))
                {
                    // Rejecting the service as unrecognized is a failure only if the device claims
                    // to support it; otherwise the result is ignored.
                    if (device.ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.READ_PROP_MULTIPLE))
                    {
                        MarkDiagnosticFailed("tpde00578 - Read Property Multiple claimed to be supported, but Reject PDU sent: " + r);
                    }
                    else
                    {
                        MarkDiagnosticIgnore("tpde00579 - Read Property Multiple not supported, correct Response");
                    }
                }
            }
            else
            {
                // Any reply other than a complex ack, including a null one, ends the test here by
                // exception.
                if (response == null) throw new ExceptionDiagFail("tpde00253 - Complex ACK not received");

                ListReadAccessResultList results = r.bacnetInPacket.GetReadAccessResultList();

                // Only the first result is examined; a reply that echoes the requested instance
                // instead of the device's own identifier fails here.
                if (!results.results[0].objectIdentifier.Equals(device.bacnetDeviceObject.propObjectID))
                {
                    throw new ExceptionDiagFail("tpde00254 - The device responded with the wrong Object ID (" + results.results[0].objectIdentifier.objectInstance
                        + "), expecting " + device.bacnetDeviceObject.propObjectID.objectID.objectInstance + " in both fields of the response");
                }

                // The same first result is checked again through a second accessor; both must
                // equal the device's ID before success is marked.
                ReadAccessResult result = r.bacnetInPacket.GetReadAccessResult_temp(0);
                if (!device.bacnetDeviceObject.propObjectID.Equals(result.objectIdentifier))
                {
                    throw new ExceptionDiagFail("tpde00366 - The device responded with the wrong Object ID (" + result.objectIdentifier
                        + ") in the Read Access Result, expecting " + device.bacnetDeviceObject.propObjectID.objectID.objectInstance + " in both fields of the response");
                }
                MarkDiagnosticSuccess();
            }
        } // Execute
    }
}
