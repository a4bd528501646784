/*
 * Sends a ReadProperty for Object_Identifier addressed to the device object with the maximum
 * instance number, the wildcard instance, and checks that the device answers as if it had been
 * named directly. An error or any non-ComplexAck reply fails the test. It also fails if the APDU
 * object identifier is not the device's own identifier, for example if it still holds the
 * wildcard. The returned property must decode as an object identifier equal to the device's
 * identifier for the test to pass. Each failure path returns straight after marking, so later
 * checks do not run.
 */
using BACnetLibrary;
using System;
using Reporters;
using GUILibrary;
using BaseLibrary;

namespace Diagnostics
{
    public class BC_9_18_1_3_A_ReadingaPropertyFromtheDeviceObjectusingtheUnknownInstance : Diagnostic
    {
        public string helpString = "http://wiki.diagtool.example/index.php?title=BACnet Conformance 9.18.1.3-A";
        public BC_9_18_1_3_A_ReadingaPropertyFromtheDeviceObjectusingtheUnknownInstance(CommChannelBACnet bnm, myTreeNode deviceTreeNode)
            : base(bnm, deviceTreeNode)
        {
            // Setup the labels for this Diagnostic.
            base.ConfigureDiagnosticLabels("BC 135.1", "9.18.1.3-A", "Reading a Property From the Device Object using the Unknown Instance");
        }
        protected override void Execute()
        {
            // The wildcard pairs the device object type with BACNET_MAX_INSTANCE; a conforming
            // reply replaces it with the device's real instance.
            BACnetDatatypeObjectIdentifier unknownInstance = new BACnetDatatypeObjectIdentifier(BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE, BACnetEnums.BACNET_MAX_INSTANCE);
            Log(string.Format("Reading the Object_Identifier of [{0}], but using the Wildcard Object Identifier [{1}]", bacnetNode, unknownInstance));
            BACnetUtil.SendReadProperty(deviceTreeNode.device, unknownInstance, PROPERTY_ID.PROP_OBJECT_IDENTIFIER);
            RespType rslt = WaitForResponse();
            // Error responses are caught first so the message names them as errors; the cast below
            // catches every other reply that is not a ComplexAck.
            if (rslt is RespTypeError)
            {
                MarkDiagnosticFailed("tpde00434 - Unexpected Error Response: " + rslt.ToString());
                MarkDiagnosticFailed("We are expecting a ComplexAck");
                return;
            }
            RespTypeComplexAck ComplexAck = rslt as RespTypeComplexAck;
            if (ComplexAck == null)
            {
                MarkDiagnosticFailed("tpde00400 - Unexpected Error Response: " + rslt.ToString());
                MarkDiagnosticFailed("We are expecting a ComplexAck");
                return;
            }
            // We now know we got back a Complex Packet. We'll inspect the two expected fields. The first for the messageAPDU for the ObjectID of the device being checked
            Log("We expect the Device's Object Identifier in the APDU OID field as well as in the data field ");
            MessageTypeApp Apdu = rslt.bacnetInPacket.messageAPDU;
            // Compared against the identifier already held for the device; a device that echoes
            // the wildcard back fails here.
            if (!Apdu.objectID.Equals(device.bacnetDeviceObject.propObjectID))
            {
                MarkDiagnosticFailed("tpde00794 - Test fails because the Object ID in the Message APDU has not been updated with the actual Object ID of the remote device.");
                MarkDiagnosticFailed("Expected: " + device.bacnetDeviceObject.propObjectID.ToString());
                MarkDiagnosticFailed("Received: " + Apdu.objectID.ToString());
                return;
            }

            // Check the decoded value we got back            
            BACnetPropertyObjectIdentifier bacnetProperty = ((RespTypeRead)ComplexAck).propertyRead as BACnetPropertyObjectIdentifier;
            // A decoded property that is not an object identifier leaves this null and fails the
            // test.
            if (bacnetProperty == null)
            {
                MarkDiagnosticFailed("tpde00402 - Unexpected BACnet Property returned: " + ((RespTypeRead)ComplexAck).propertyRead.ToString());
                return;
            }

            // Passes only when the value in the data field matches the device's known identifier
            // as well.
            if (bacnetProperty.Equals(device.bacnetDeviceObject.propObjectID))
            {
                MarkDiagnosticSuccess();
                return;
            }
            else
                MarkDiagnosticFailed("tpde00985 - Response received, but the Object ID is not that of the Device");
        }
    }
}
