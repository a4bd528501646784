/*
 * Checks that giving an object a name already used by another object is refused. First, the Device
 * object's Object_Name is read and written back to itself. A Duplicate_Name reply there fails the
 * test, a Write_Access_Denied reply means names are not writable and the test is ignored, and
 * other errors fail. Next, the first non-Device object has its own name read and is written the
 * Device name, expecting Duplicate_Name or Write_Access_Denied. If that write is accepted, the
 * test fails and the saved name is written back.
 */
namespace Diagnostics
{
    using System;
    using System.Linq;
    using BACnetLibrary;
    using DiagnosticSupport;
    using GUILibrary;
    using Reporters;

    /// <summary>
    /// A Diagnostic to test Writing an Object_Name With A Value That Is Already In Use
    /// </summary>
    public class BC_9_22_2_8_A_WritingAnObjectNameWithAValueThatIsAlreadyInUse : Diagnostic
    {
        /// <summary>
        /// An online help string
        /// </summary>
        public string helpString = "http://wiki.conformance-help.example/index.php?title=BC 9.22.2.8";

        /// <summary>
        /// Creator
        /// </summary>
        /// <param name="apm">The AppManager</param>
        /// <param name="bnm">The PacketRouter</param>
        /// <param name="deviceTreeNode">The associated device</param>
        public BC_9_22_2_8_A_WritingAnObjectNameWithAValueThatIsAlreadyInUse(AppManager apm, CommChannelBACnet bnm, myTreeNode deviceTreeNode)
            : base(apm, bnm, deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.22.2.8", "Writing An Object_Name With A Value That Is Already In Use", helpString);
            // Expected run time of this diagnostic, in seconds.
            approximateDurationSeconds = 6;
        }

        /// <summary>
        /// This is a write diagnostic
        /// </summary>
        protected override bool isWriteDiagnostic
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Execute the test
        /// </summary>
        protected override void Execute()
        {
            if (!CheckWriteEnabled())
            {
                return;
            }

            var protocolVersion = ConfirmProtocolRevisionRead(false);

            ConfirmObjectListRead(false);
            ClearIncomingPacketQueue();
            Log("Confirming we can write to the BACnet objects, by reading and writing back the device Object Name.");
            RespType respTypeDeviceName = device.bacnetDeviceObject.ReadPropertyResp(PROPERTY_ID.PROP_OBJECT_NAME);
            BACnetDatatypeCharacterString deviceName = respTypeDeviceName.GetBACnetDatatypeString();
            // Writing an object's own name back to it must not count as a duplicate. This write
            // shows names can be written before the duplicate test proper.
            respTypeDeviceName = device.bacnetDeviceObject.WriteProperty(PROPERTY_ID.PROP_OBJECT_NAME, new BACnetPropertyObjectName(deviceName));
            if (respTypeDeviceName is RespTypeError)
            {
                // A Duplicate_Name error here fails the test, because the name belongs to this
                // same object.
                if (respTypeDeviceName.IsErrorPDUthatEquals(MessageTypeApp.ERROR_CLASS.ERROR_CLASS_PROPERTY, MessageTypeApp.ERROR_CODE.ERROR_CODE_DUPLICATE_NAME))
                {
                    MarkDiagnosticFailed(string.Format("tpde00690 - Writing the Device Name [{0}] back to the Device Object, should NOT create a 'Duplicate Name' error", deviceName));
                }
                else
                {
                    // Error replies that are not Error PDUs, such as a Reject PDU, fail with the
                    // reply text.
                    if (!(respTypeDeviceName is RespTypeErrorPDU))
                    {
                        MarkDiagnosticFailed("tpde00255 - " + respTypeDeviceName);
                        return;
                    }
                    // Should equal one of these bad errors
                    if (!(respTypeDeviceName as RespTypeErrorPDU).CheckErrorPDU(MessageTypeApp.ERROR_CLASS.ERROR_CLASS_OBJECT, MessageTypeApp.ERROR_CODE.ERROR_CODE_WRITE_ACCESS_DENIED, out string error2) &&
                         !(respTypeDeviceName as RespTypeErrorPDU).CheckErrorPDU(MessageTypeApp.ERROR_CLASS.ERROR_CLASS_PROPERTY, MessageTypeApp.ERROR_CODE.ERROR_CODE_WRITE_ACCESS_DENIED, out string error1))
                    {
                        // This point is reached only when the reply matches neither the Object nor
                        // the Property class with Write_Access_Denied. error1 holds the text from
                        // the Property-class check.
                        MarkDiagnosticFailed("tpde00255 - " + error1);
                        return;
                    }
                    // Write_Access_Denied in either class means names cannot be written, so the
                    // rest of the test cannot run and it is ignored.
                    MarkDiagnosticIgnore("tpde00589 - Device does not seem to support writing to Object Names. Ignoring the rest of the test.");
                }
                return;
            }

            Log(string.Format("We were able to write [{0}]. Proceeding.", Diagnostic.cm_ObjectPropertyValueWrite(this.device.bacnetDeviceObject, PROPERTY_ID.PROP_OBJECT_NAME, deviceName)));

            // Now we need to find a BACnet Object to fail to write to.
            var candidates = new CandidateBuilder(this.device);
            candidates.AddAllObjects();
            // The Device object is removed because its own name is the value being duplicated.
            candidates.RemoveAllObjectsOfType(BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE);
            if (candidates.testObjectCount < 1)
            {
                // When no other objects exist, routers are ignored while other devices are
                // skipped.
                if (this.device.isRouter)
                {
                    MarkDiagnosticIgnore("tpde01732 - Routers are not always expected to have multiple Objects, ignoring this test.");
                    return;
                }
                MarkDiagnosticSkippingTest("tpde01733 - We need at least one Object (other than the Device Object) in order to run this test.");
                return;
            }

            // We have enough objects to test with
            var obj = candidates.bacnetObjectList.First();
            // The first remaining object is used. Its current name is read first so it can be
            // written back if the duplicate write is accepted.
            RespType respType = obj.ReadPropertyResp(PROPERTY_ID.PROP_OBJECT_NAME);
            RespTypeRead respRead = respType as RespTypeRead;
            if (respRead == null)
            {
                MarkDiagnosticFailed("tpde00197 - could not read Object Name from [{0}]",obj);
                return;
            }

            Log("Writing " + Diagnostic.cm_ObjectPropertyValueWrite(obj, PROPERTY_ID.PROP_OBJECT_NAME, deviceName));
            // Writes the Device object's name onto this object, creating the duplicate the device
            // is expected to refuse.
            respType = WriteBACnetPropertyResp(obj, PROPERTY_ID.PROP_OBJECT_NAME, new BACnetPropertyObjectName(deviceName));
            if (respType is RespTypeErrorPDU)
            {
                // Duplicate_Name and Write_Access_Denied, each in class Property, both count as a
                // correct refusal.
                var allowedErrors = new[] {
                    new BACnetError(MessageTypeApp.ERROR_CLASS.ERROR_CLASS_PROPERTY, MessageTypeApp.ERROR_CODE.ERROR_CODE_DUPLICATE_NAME),
                    new BACnetError(MessageTypeApp.ERROR_CLASS.ERROR_CLASS_PROPERTY, MessageTypeApp.ERROR_CODE.ERROR_CODE_WRITE_ACCESS_DENIED),
                };

                if (!CheckErrorPDUagainstList(respType, allowedErrors, out string error))
                {
                    MarkDiagnosticFailed("tpde00657 - " + error);
                    return;
                }
                Log("Satisfactory error response obtained: " + respType);
            }
            else
            {
                // A reply that is not an Error PDU, including a successful write, fails the test.
                // The object's saved name is then written back.
                MarkDiagnosticFailed(string.Format("tpde00199 - Error PDU was expected, we attempted to write {0} to {1} (i.e. duplicate name). We got [{2}]", Diagnostic.cm_ObjectPropertyValueWrite(obj, PROPERTY_ID.PROP_OBJECT_NAME, deviceName), Diagnostic.cm_ObjectPropertyPair(obj, PROPERTY_ID.PROP_OBJECT_NAME), respType));
                WriteBACnetPropertyResp(obj, PROPERTY_ID.PROP_OBJECT_NAME, respRead.propertyRead);
                return;
            }

            MarkDiagnosticSuccess();
        }
    }
}
