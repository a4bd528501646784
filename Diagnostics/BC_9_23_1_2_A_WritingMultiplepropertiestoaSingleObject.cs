/*
 * Sends one WritePropertyMultiple request to the first Analog Input, setting Out_Of_Service to
 * true and Present_Value to 34.5. The single reply is judged against whether the device claims to
 * support the service. The request is built step by step on a BACnetOutPacket, with each property
 * ID set before the value it applies to. The packet is then encoded and sent, and WaitForResponse
 * collects the reply.
 */
namespace Diagnostics
{
    using System;
    using GUILibrary;
    using BACnetLibrary;
    using BACnetLibrary.Exceptions;
    using BACnetLibrary.RuleSets;
    using Reporters;
    
    /// <summary>
    /// Executes BC_9_23_1_2_WritingMultiplepropertiestoaSingleObject
    /// </summary>
    public class BC_9_23_1_2_A_WritingMultiplepropertiestoaSingleObject : Diagnostic
    {
        /// <summary>
        /// Construct BC_9_23_1_2_WritingMultiplepropertiestoaSingleObject
        /// </summary>
        /// <param name="deviceTreeNode">The device to test</param>
        public BC_9_23_1_2_A_WritingMultiplepropertiestoaSingleObject(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.23.1.2", "Write Property Multiple - Multiple properties to a Single Object");
            isWriteDiagnostic = true;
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

            BACnetDatatypeObjectIdentifier objID = FindFirstDesiredBACnetObject(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_INPUT);
            if (objID == null)
            {
                // Without an Analog Input, the outcome is left to
                // MarkDiagnosticSkipOrIgnoreAccordingToDeviceType.
                MarkDiagnosticSkipOrIgnoreAccordingToDeviceType("tpde00201 - Cannot find a suitable object to test with");
                return;
            }

            // Send a BACnet WritePropertyMultiple Service
            BACnetOutPacket writeMultipleAndThenExpectReadProperty = new BACnetOutPacket(device, APDUConfirmedService.CONFIRMED_SERVICE.SERVICE_CONFIRMED_WRITE_PROP_MULTIPLE);
            writeMultipleAndThenExpectReadProperty.SetDestinationAddress(device);
            writeMultipleAndThenExpectReadProperty.SetObjectID(objID);
            // Each property is given as an ID followed by its value: true pairs with
            // Out_Of_Service and the Real 34.5 with Present_Value. isReplicatePropertyIdOn is
            // passed false for both.
            writeMultipleAndThenExpectReadProperty.SetPropertyID(PROPERTY_ID.PROP_OUT_OF_SERVICE);
            writeMultipleAndThenExpectReadProperty.SetValueToWrite(new BACnetDatatypeBoolean(true), isReplicatePropertyIdOn: false);
            writeMultipleAndThenExpectReadProperty.SetPropertyID(PROPERTY_ID.PROP_PRESENT_VALUE);
            writeMultipleAndThenExpectReadProperty.SetValueToWrite(new BACnetDatatypeReal(34.5), isReplicatePropertyIdOn: false);
            writeMultipleAndThenExpectReadProperty.EncodeAndSendPacket();

            // The reply is collected before the support check, so a device that does not list the
            // service is still judged by what it sent.
            RespType respType = this.WaitForResponse();
            // When the service is not listed as supported, only a Reject PDU is acceptable, and it
            // leads to the test being ignored. Any other reply fails.
            if (!ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SERVICE_CONFIRMED_WRITE_PROP_MULTIPLE))
            {
                if (respType is RespTypeRejectPDU)
                {
                    MarkDiagnosticIgnore("tpde00256 - 'Write Property Multiple' is not supported, ignoring rest of the test");
                    return;
                }

                MarkDiagnosticFailed("tpde00109 - This device does not support 'Write Property Multiple' service. It should respond with a 'Reject PDU'. Test fails");
                return;
            }

            if (respType is RespTypeError) //Test for Error PDU Response
            {
                if (respType is RespTypeRejectPDU) //Got Reject PDU
                {
                    RespTypeRejectPDU respTypeRejectPDU = respType as RespTypeRejectPDU;
                    // An Unrecognized_Service reject means the service is missing. The services
                    // supported list is read again, and if it still lists WritePropertyMultiple,
                    // the reject contradicts it and the test fails by exception.
                    if (respTypeRejectPDU._rejectReason == APDURejectPDU.REJECT_REASON.REJECT_REASON_UNRECOGNIZED_SERVICE) //Confirmed that got Reject PDU
                    {
                        ConfirmProtocolServicesSupportedRead();
                        if (device.propertyProtocolServices.GetService(BACnetEnums.SERVICES_SUPPORTED.SERVICE_CONFIRMED_WRITE_PROP_MULTIPLE))
                        {
                            throw new ExceptionDiagFail("tpde00273 - Error: " + respTypeRejectPDU);
                        }
                        MarkDiagnosticIgnore("tpde00274 - Write Property Multiple not supported, ignoring test");
                        return;
                    }
                }

                // Any other error reply, including a reject with another reason, fails by
                // exception.
                throw new ExceptionDiagFail(string.Format("tpde00275 - Invalid Error Response [{0}] (Expecting Reject Reason Unrecognized Service, or a successful operation)", Diagnostic.cm_FormatError(respType)));
            }
            else
            {
                // A reply that is not an error counts as a successful write.
                MarkDiagnosticSuccess();
            }
        }
    }
}
