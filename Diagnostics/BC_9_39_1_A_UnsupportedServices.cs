/*
 * Runs two BACnet conformance checks on how one device handles confirmed service requests it
 * cannot serve. The first reads which confirmed services the device reports as supported. It then
 * walks every value of the confirmed-service enumeration, and for each one not reported it clears
 * the incoming queue, sends a request of that service and expects a Reject PDU back. Failures are
 * collected, so every such service is tried before the verdict is set. The second sends a
 * ReadProperty packet forced into an undefined service, matches the reply by invoke ID, and
 * requires a Reject whose reason is unrecognized service.
 */
using BACnetLibrary;
using Reporters;
using System;

namespace Diagnostics
{
    /// <summary>
    /// Flagged as a write diagnostic because some requests it sends, such as Write Property
    /// Multiple, Reinitialize Device and Device Communication Control, change device state if the
    /// device carries them out.
    /// </summary>
    public class BC_9_39_1_A_UnsupportedServices : Diagnostic
    {
        private string helpString = "http://www.conformance-wiki.example/wiki/index.php?title=BC 9.39.1-A";

        /// <summary>
        /// Note: This DIAG must be flagged
        /// </summary>
        protected override bool isWriteDiagnostic { get { return true; } }

        public BC_9_39_1_A_UnsupportedServices(GUILibrary.myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.39.1-A", "Are all Unsupported Confirmed Service requests rejected?", helpString);
            isWriteDiagnostic = true;
        }

        protected override void Execute()
        {
            // Set when any single service fails. The loop still goes on, so every offending
            // service gets its own logged failure, and the overall verdict is set once after the
            // loop.
            bool somethingWrong = false;
            // Only read at the end. While it stays false, a run with no recorded failure ends in
            // success, even when every service was skipped as a to-do.
            bool allTestsSkipped = false;

            // First, determine what the device actually supports
            device.ConfirmProtocolServicesSupportedRead(false);

            // Now, we iterate all confirmed BACnet Services, Check against what the device doesn't support and send it them if appropriate
            foreach (APDUConfirmedService.CONFIRMED_SERVICE bts in Enum.GetValues(typeof(APDUConfirmedService.CONFIRMED_SERVICE)) )
            {
                // Services the device reports as supported are left alone. Only unsupported ones
                // must be rejected, so only those get a request.
                if (!device.ConfirmProtocolServiceSupported(bts))
                {
                    // Drops packets left over from the previous service, so the response taken
                    // below belongs to this request.
                    ClearIncomingPacketQueue();
                    // Left null only on the branches that continue before the Reject check below.
                    RespType response = null;

                    // Each case sends one request of the service under test and stores what the
                    // sender returns as the response. The cases that end in continue send nothing
                    // and skip the Reject check.
                    switch (bts)
                    {
                        case APDUConfirmedService.CONFIRMED_SERVICE.confirmedCOVNotification:
                            Diagnostic.Log("Testing that unsupported service " + BACnetEnums.EnumToDescription(bts) + " sends a Reject PDU");
                            response = device.SendCOVnotificationConfirmed();
                            break;
                        case APDUConfirmedService.CONFIRMED_SERVICE.confirmedEventNotification:
                            Diagnostic.Log("Testing that unsupported service " + BACnetEnums.EnumToDescription(bts) + " sends a Reject PDU");
                            response = device.SendEventNotificationConfirmed();
                            break;
                        case APDUConfirmedService.CONFIRMED_SERVICE.acknowledgeAlarm:
                            Diagnostic.Log("Testing that unsupported service " + BACnetEnums.EnumToDescription(bts) + " sends a Reject PDU");
                            // The alarm acknowledgement is built by a static helper of another
                            // diagnostic, which is given this diagnostic as its context.
                            response = BITS_01200_Ack_Wrong_Alarm.SendAlarmAck(this);
                            break;
                        case APDUConfirmedService.CONFIRMED_SERVICE.writePropertyMultiple:
                            {
                                // Write Property Multiple needs a real object to name. If no
                                // Device object is found, this service counts as a failure and the
                                // loop moves on without sending anything.
                                BACnetDatatypeObjectIdentifier dev = FindFirstDesiredBACnetObject(BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE);
                                if (dev == null)
                                {
                                    MarkDiagnosticFailed("tpde00598 - Cannot find a device object to test with");
                                    somethingWrong = true;
                                    // Inside the switch, continue applies to the foreach, so the
                                    // Reject check below is skipped for this service.
                                    continue;
                                }
                                // Send a working Write Property Multiple request to fail
                                BACnetOutPacket packet = new BACnetOutPacket(device, APDUConfirmedService.CONFIRMED_SERVICE.writePropertyMultiple);
                                packet.SetDestinationAddress(device);
                                packet.SetObjectID(dev);
                                // The property and value setters are called twice: first
                                // Out_Of_Service with true, then Object_Identifier with the
                                // object's own identifier.
                                packet.SetPropertyID(PROPERTY_ID.PROP_OUT_OF_SERVICE);
                                packet.SetValueToWrite(new BACnetDatatypeBoolean(true), false);
                                packet.SetPropertyID(PROPERTY_ID.PROP_OBJECT_IDENTIFIER);
                                packet.SetValueToWrite(dev, false);
                                packet.EncodeAndSendPacket();
                                Diagnostic.Log("Testing that unsupported service " + BACnetEnums.EnumToDescription(bts) + " sends a Reject PDU");
                                // Unlike the other cases, which take their response from a sender
                                // method, this one waits for the reply itself with a 5000 timeout.
                                response = WaitForResponse(5000, true, false, false);
                            }
                            break;
                        case APDUConfirmedService.CONFIRMED_SERVICE.getAlarmSummary:
                            Diagnostic.Log("Testing that unsupported service " + BACnetEnums.EnumToDescription(bts) + " sends a Reject PDU");
                            response = device.SendGetAlarmSummary();
                            break;
                        case APDUConfirmedService.CONFIRMED_SERVICE.getEnrollmentSummary:
                            Diagnostic.Log("Testing that unsupported service " + BACnetEnums.EnumToDescription(bts) + " sends a Reject PDU");
                            response = device.SendGetEnrollmentSummary();
                            break;
                        case APDUConfirmedService.CONFIRMED_SERVICE.atomicReadFile:
                            Diagnostic.Log("Testing that unsupported service " + BACnetEnums.EnumToDescription(bts) + " sends a Reject PDU");
                            response = device.SendAtomicReadFile();
                            break;
                        case APDUConfirmedService.CONFIRMED_SERVICE.atomicWriteFile:
                            Diagnostic.Log("Testing that unsupported service " + BACnetEnums.EnumToDescription(bts) + " sends a Reject PDU");
                            response = device.SendAtomicWriteFile();
                            break;
                        case APDUConfirmedService.CONFIRMED_SERVICE.addListElement:
                            Diagnostic.Log("Testing that unsupported service " + BACnetEnums.EnumToDescription(bts) + " sends a Reject PDU");
                            // Add List Element and Remove List Element both target the device's
                            // address binding list, using a freshly built, empty binding.
                            response = device.AddListElement(PROPERTY_ID.PROP_DEVICE_ADDRESS_BINDING,
                                new BACnetAddressBinding());
                            break;
                        case APDUConfirmedService.CONFIRMED_SERVICE.removeListElement:
                            Diagnostic.Log("Testing that unsupported service " + BACnetEnums.EnumToDescription(bts) + " sends a Reject PDU");
                            response = device.RemoveListElement(PROPERTY_ID.PROP_DEVICE_ADDRESS_BINDING,
                                new BACnetAddressBinding());
                            break;
                        case APDUConfirmedService.CONFIRMED_SERVICE.subscribeCOV:
                            Diagnostic.Log("Testing that unsupported service " + BACnetEnums.EnumToDescription(bts) + " sends a Reject PDU");
                            // Names Analog Input instance 1 without first checking that such an
                            // object exists on the device.
                            response = device.SubscribeCOV(new BACnetDatatypeObjectIdentifier(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_INPUT,1,false),true);
                            break;
                        case APDUConfirmedService.CONFIRMED_SERVICE.deviceCommunicationControl:
                            Diagnostic.Log("Testing that unsupported service " + BACnetEnums.EnumToDescription(bts) + " sends a Reject PDU");
                            response = device.DeviceCommunicationControl(BACnetEnums.COMMUNICATION_ENABLE_DISABLE.ENABLE);
                            break;
                        case APDUConfirmedService.CONFIRMED_SERVICE.reinitializeDevice:
                            Diagnostic.Log("Testing that unsupported service " + BACnetEnums.EnumToDescription(bts) + " sends a Reject PDU");
                            response = device.ReinitializeDevice();
                            break;
                        case APDUConfirmedService.CONFIRMED_SERVICE.readRange:
                            Diagnostic.Log("Testing that unsupported service " + BACnetEnums.EnumToDescription(bts) + " sends a Reject PDU");
                            response = device.ReadRange(PROPERTY_ID.PROP_DEVICE_ADDRESS_BINDING, 1, 1);
                            break;
                        case APDUConfirmedService.CONFIRMED_SERVICE.readPropertyMultiple:
                            Diagnostic.Log("Testing that unsupported service " + BACnetEnums.EnumToDescription(bts) + " sends a Reject PDU");
                            // Asks for the Required properties of the device's own object, using
                            // the identifier already held in the device object.
                            response = device.ReadPropertyMultiple(device.bacnetDeviceObject.propObjectID.objectID, 
                                PROPERTY_ID.PROP_REQUIRED, false, false);
                            break;

                        // These services have no request sender here. Each is reported as a to-do
                        // and skipped, and it is not counted as a failure.
                        case APDUConfirmedService.CONFIRMED_SERVICE.createObject:
                        case APDUConfirmedService.CONFIRMED_SERVICE.deleteObject:
                        case APDUConfirmedService.CONFIRMED_SERVICE.readPropertyConditional:
                        case APDUConfirmedService.CONFIRMED_SERVICE.confirmedPrivateTransfer:
                        case APDUConfirmedService.CONFIRMED_SERVICE.confirmedTextMessage:
                        case APDUConfirmedService.CONFIRMED_SERVICE.vtOpen:
                        case APDUConfirmedService.CONFIRMED_SERVICE.vtClose:
                        case APDUConfirmedService.CONFIRMED_SERVICE.vtData:
                        case APDUConfirmedService.CONFIRMED_SERVICE.authenticate:
                        case APDUConfirmedService.CONFIRMED_SERVICE.requestKey:
                        case APDUConfirmedService.CONFIRMED_SERVICE.lifeSafetyOperation:
                        case APDUConfirmedService.CONFIRMED_SERVICE.subscribeCOVProperty:
                        case APDUConfirmedService.CONFIRMED_SERVICE.getEventInformation:
                        case APDUConfirmedService.CONFIRMED_SERVICE.subscribeCOVPropertyMultiple:
                        case APDUConfirmedService.CONFIRMED_SERVICE.confirmedCOVNotificationMultiple:
                            Reports.MessageTodo("m1958 implement " + bts.ToString(), ReleaseTarget.TestClientZ);
                            continue;

                        default:
                            // The enumeration's unsupported value is not a real service, so it is
                            // skipped quietly. Any other value that reaches default is missing
                            // from the case list and is reported as a to-do.
                            if (bts == APDUConfirmedService.CONFIRMED_SERVICE.unsupported)
                                continue;
                            Reports.MessageTodo("m0076 - this service should have been on list above: " + bts.ToString(), ReleaseTarget.Beta);
                            continue;
                    }

                    // Check the error code, If it's not a Reject, Throw
                    if (!(response is RespTypeRejectPDU))
                    {
                        // Any response that is not a RespTypeRejectPDU, whatever its kind, fails
                        // this service. The loop still continues, and the overall failure is set
                        // after it ends.
                        MarkDiagnosticFailed("tpde01440 - Expected a Reject PDU for unsupported service [" + BACnetEnums.EnumToDescription(bts) + "], but received: " + response.ToString());
                        somethingWrong = true;
                    }
                }
            }
            // If something went wrong, let's say the whole test is a fail. Test clients are hard enough.
            if (somethingWrong)
                MarkDiagnosticFailed();
            else
            {
                // If we've set the flag to Ignore, make sure the Fail didn't trip.
                if(!allTestsSkipped)
                    MarkDiagnosticSuccess();
            }
        }
    }

    /// <summary>
    /// Checks that a confirmed request with an undefined service is rejected, and that the reject
    /// reason is Unrecognized Service.
    /// </summary>
    public class BC_9_39_1_B_UndefinedService : Diagnostic
    {
        private string helpString = "http://www.conformance-wiki.example/wiki/index.php?title=BC 9.39.1-A";


        public BC_9_39_1_B_UndefinedService(GUILibrary.myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.39.1-B", "Are all Undefined Service requests rejected?", helpString);
            approximateDurationSeconds = 5;
        }

        /// <summary>
        /// Starts from an ordinary ReadProperty of the device object's identifier. It then has the
        /// packet force the service into an undefined one, so the rest of the request is a normal
        /// ReadProperty.
        /// </summary>
        private RespType SendUndefinedConfirmedService()
        {
            BACnetOutPacket packet = new BACnetOutPacket(this.device);
            packet.SetDestinationAddress(device);
            packet.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.readProperty);
            packet.SetObjectID(device.bacnetDeviceObject.propObjectID);
            packet.SetPropertyID(PROPERTY_ID.PROP_OBJECT_IDENTIFIER);
            packet.ForceError(BACnetOutPacket.FORCED_ERRORS.UNDEFINED_SERVICE);
            // The invoke ID returned by the send is passed to the wait, which is given it to pick
            // out the reply to this request.
            byte expectedInvokeID = packet.EncodeAndSendConfirmedServicePacket();
            
            return WaitForResponse(5000, true, true,false, expectedInvokeID);
        }
        protected override void Execute()
        {
            Diagnostic.Log("Sending an undefined Confirmed Service");
            RespType response = SendUndefinedConfirmedService();
            
            // Two checks run in order: the reply must be a Reject, and then its reason must be
            // Unrecognized Service. A Reject with another reason still fails, and the failure
            // message uses the explanation that CheckRejectReason returns in hrr.
            if (!(response is RespTypeRejectPDU))
            {
                MarkDiagnosticFailed("tpde00584 - Expected a Reject PDU for an Undefined Confirmed Service, but received: " + response.ToString());
                return;
            }
            if (!((response as RespTypeRejectPDU)).CheckRejectReason(APDURejectPDU.REJECT_REASON.UNRECOGNIZED_SERVICE, out string hrr))
            {
                MarkDiagnosticFailed("tpde00039 - " + hrr);
                return;
            }
            MarkDiagnosticSuccess("Reject PDU Received OK");
        }
    }
}
