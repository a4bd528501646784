using System.Collections.Generic;
using System.Linq;
using BACnetLibrary;
using GUILibrary;

namespace Diagnostics
{
    /// <summary>
    /// This tests the reading of a property from a Device Object
    /// </summary>
    public class BC_9_20_1_2_A_ReadingMultiplepropertiesfromaSingleObject : Diagnostic
    {
        public string helpString
            = "http://wiki.conformance.example/wiki/index.php?title=BC 9.20.1.2";

        /// <summary>
        /// constructor for testing with Read_Property Object against a single object
        /// </summary>
        /// <param name="bnm"></param>
        /// <param name="deviceTreeNode"></param>
        public BC_9_20_1_2_A_ReadingMultiplepropertiesfromaSingleObject(CommChannelBACnet bnm, myTreeNode deviceTreeNode)
            : base(bnm, deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.20.1.2", "Read Property Multiple - from a Single Object", helpString);
        }

        /// <summary>
        /// Execute Function
        /// </summary>
        protected override void Execute()
        {
            BACnetOutPacket outp = new BACnetOutPacket(device);

            //Build the packet
            outp.SetDestinationAddress(device);
            // The request is sent before support is checked, so the device's reply can be judged
            // against its claim whichever way it goes.
            outp.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROP_MULTIPLE);

            // Three properties are requested from one object in this order. The checks below read
            // results by position 0, 1, 2, so reordering these calls breaks them.
            outp.SetObjectID(device.bacnetDeviceObject.propObjectID);
            outp.SetPropertyID(PROPERTY_ID.OBJECT_IDENTIFIER);
            outp.SetPropertyID(PROPERTY_ID.OBJECT_NAME);
            outp.SetPropertyID(PROPERTY_ID.OBJECT_TYPE);
            outp.EncodeAndSendPacket();

            //Wait for the ACK
            RespType responseType = WaitForResponse(5000);

            //NOTE: Should any device containing a Device object be expected to support ReadPropertyMultiple
            // if not we need a fail condition: this cannot test in other device
            // i.e. the device claims not to support that service, but returns a valid response

            //confirm that we have successfully retrieved the mandatory Device Object properties...
            //detect the incorrect device claims at the end of this test

            //An ignoraable condition
            if (!ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_READ_PROPERTY_MULTIPLE))
            {
                // When support is not claimed, only a Reject is accepted, and the method always
                // returns before any result is examined.
                if (responseType is RespTypeRejectPDU)
                {
                    MarkDiagnosticIgnore("tpde00243 - Device Reinitialize not supported, ignoring rest of the test");
                }
                else
                {
                    MarkDiagnosticFailed("tpde00069 - This device does not support 'Read Property Multiple' service. It should respond with a 'Reject PDU'. Test fails");
                }
                return;
            }

            //The following check is different from the other diagnostics. If the service is not supported then we are looking for an acceptable error response
            // even though this contradicts the protocol services table responses.
            if (responseType is RespTypeRejectPDU)
            {
                // A Reject with any other reason returns without a mark being set here.
                if (responseType.CheckRejectReason(APDURejectPDU.REJECT_REASON.UNRECOGNIZED_SERVICE))
                {
                    if (device.ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_READ_PROPERTY_MULTIPLE))
                        MarkDiagnosticFailed("tpde00580 - Read Property Multiple claimed to be supported, but Reject PDU sent: " + responseType);
                    else
                        MarkDiagnosticIgnore("tpde00581 - Read Property Multiple not supported, correct Response");
                }
                return;
            }

            //An ignoraable condition, Segmentation not supported
            if (responseType is RespTypeAbortPDU)
            {
                // An Abort is taken as the reply being too large for a device without
                // segmentation, so the test cannot be judged.
                MarkDiagnosticIgnore("tpde00070 - Cannot execute this diagnostic because segmentation not supported.");
                return;
            }

            //Check the "Access_Result items for conformance here
            ReadAccessResult ar = responseType.bacnetInPacket.GetReadAccessResult_temp(0);

            // Position 0 is checked only for its property ID. Positions 1 and 2 also have their
            // decoded type checked.
            ReadAccessPropertyResult rapr  = ar.GetReadAccessPropertyResult(0);
            if (rapr.property.propertyID != PROPERTY_ID.OBJECT_IDENTIFIER)
            {
                MarkDiagnosticFailed("tpde00092 - Wrong Property ID in response");
                return;
            }
            rapr = ar.GetReadAccessPropertyResult(1);
            if (rapr.property.propertyID != PROPERTY_ID.OBJECT_NAME)
            {
                MarkDiagnosticFailed("tpde00094 - Wrong Property ID in response");
                return;
            }
            if (rapr.property.GetType() != typeof(BACnetPropertyObjectName))
            {
                MarkDiagnosticFailed("tpde00095 - Wrong Property ID in response");
                return;
            }

            rapr = ar.GetReadAccessPropertyResult(2);
            if (rapr.property.propertyID != PROPERTY_ID.OBJECT_TYPE)
            {
                MarkDiagnosticFailed("tpde00096 - Wrong Property ID in response");
                return;
            }
            if (rapr.property.GetType() != typeof(BACnetPropertyObjectType))
            {
                MarkDiagnosticFailed("tpde00097 - Wrong Property ID in response");
                return;
            }

            MarkDiagnosticSuccess();

        }
    }

    /// <summary>
    /// This tests the reading of a property from a Device Object
    /// </summary>
    public class BC_9_20_1_5_A_ReadingMultiplePropertieswithaSingleEmbeddedAccessError : Diagnostic
    {
        string helpString
            = "http://wiki.conformance.example/wiki/index.php?title=BC 9.20.1.5";

        /// <summary>
        /// constructor for testing with Read_Property Object against a single object
        /// </summary>
        /// <param name="apm"></param>
        /// <param name="bnm"></param>
        /// <param name="deviceTreeNode"></param>
        public BC_9_20_1_5_A_ReadingMultiplePropertieswithaSingleEmbeddedAccessError(AppManager apm, CommChannelBACnet bnm, myTreeNode deviceTreeNode)
            : base(apm, bnm, deviceTreeNode)
        {
            // The middle property of three is chosen to be absent from the Device object, so the
            // reply should carry an embedded access error between two good values.
            ConfigureDiagnosticLabels("BC 135.1", "9.20.1.5", "Read Property Multiple - with a Single Embedded Access Error", helpString);
        }

        /// <summary>
        /// Execute Function
        /// </summary>
        protected override void Execute()
        {
            BACnetOutPacket outp = new BACnetOutPacket(device);

            //Build the packet
            outp.SetDestinationAddress(device);
            outp.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROP_MULTIPLE);

            outp.SetObjectID(device.bacnetDeviceObject.propObjectID);
            outp.SetPropertyID(PROPERTY_ID.OBJECT_IDENTIFIER);

            //Deliberately flag property as nonexisting
            outp.SetPropertyID(PROPERTY_ID.VT_CLASSES_SUPPORTED);

            outp.SetPropertyID(PROPERTY_ID.OBJECT_TYPE);
            outp.EncodeAndSendPacket();

            //Wait for the ACK
            BACnetInPacket packetReceived = WaitForPacket(5000);

            //Minimal check for straw man/timeout
            switch (packetReceived.decodeStatus)
            {
                // Only a timeout ends the test here. After an ERROR status the checks below still
                // run.
                case BACnetInPacket.RESPONSE_STATUS.OK:
                    break;
                case BACnetInPacket.RESPONSE_STATUS.ERROR:
                    MarkDiagnosticFailed("tpde00989 - Error response");
                    break;
                case BACnetInPacket.RESPONSE_STATUS.TIMEOUT:
                    MarkDiagnosticFailed("tpde00990 - Timeout");
                    return;
            }

            // This is decoded once and reused below. Later messages call ResponseAllocator again
            // to build their text.
            RespType responseType = packetReceived.ResponseAllocator();

            //NOTE: Should any device containing a Device object be expected to support ReadPropertyMultiple
            // if not we need a fail condition: this cannot test in other device
            // i.e. the device claims not to support that service, but returns a valid response

            //confirm that we have successfully retrieved the mandatory Device Object properties...
            //detect the incorrect device claims at the end of this test
            if (ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_READ_PROPERTY_MULTIPLE) == false)
            {
                if (responseType is RespTypeRejectPDU)
                {
                    MarkDiagnosticIgnore("tpde00244 - 'Reasd Property Multiple' is not supported, ignoring rest of the test");
                }
                else
                {
                    MarkDiagnosticFailed("tpde00074 - This device does not support 'Reasd Property Multiple' service. It should respond with a 'Reject PDU'. Test fails");
                }
                return;

            }

            //Check whether response too large
            if (responseType is RespTypeError)
            {

                //Seems we have a timeout. Will consider a routine reject
                if (CheckRejectPDU(packetReceived.ResponseAllocator(), APDURejectPDU.REJECT_REASON.UNRECOGNIZED_SERVICE) && ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_READ_PROPERTY_MULTIPLE) == false)
                {
                    MarkDiagnosticIgnore("tpde00651  - Read Property Multiple service not supported, Reject Response is appropriate");
                }
                else
                {
                    if (responseType is RespTypeAbortPDU)
                    {
                        RespTypeAbortPDU ab = responseType as RespTypeAbortPDU;
                        // Only an Abort for lack of segmentation is excused. Any other error-type
                        // reply fails.
                        if (ab.abortReason == MessageTypeApp.ABORT_REASON.SEGMENTATION_NOT_SUPPORTED)
                        {
                            MarkDiagnosticIgnore("tpde00075 - Seems like response too large for response, ignoring the rest of the test.");
                            return;
                        }
                    }
                    MarkDiagnosticFailed("tpde00707 - Unexpected error: " + packetReceived.ResponseAllocator());
                }
                return;
            }

            {
                //Check the "Access_Result items for conformance here
                ReadAccessResult ar = packetReceived.GetReadAccessResult_temp(0);

                ReadAccessPropertyResult rapr = ar.GetReadAccessPropertyResult(0);
                if (rapr.property.propertyID != PROPERTY_ID.OBJECT_IDENTIFIER)
                {
                    MarkDiagnosticFailed("tpde00122 - Wrong Property ID in response");
                    return;
                }
                if (rapr.property.GetType() != typeof(BACnetPropertyObjectIdentifier))
                {
                    MarkDiagnosticFailed("tpde00123 - Wrong Property ID in response");
                    return;
                }

                //check the count items check  This must be at least 3
                if (responseType.GetReadAccessResponsePropertyItems().Count() != 3)
                {
                    throw new ExceptionDiagFail("tpde00377 - 3 items were expected in response, not " +
                                                responseType.GetReadAccessResponsePropertyItems().Count().ToString());
                }

                rapr = ar.GetReadAccessPropertyResult(1);
                // An embedded access error must have no value and must have an error set; a value
                // here means the device returned something for the missing property.
                if (rapr.property != null || rapr.error == null)
                {
                    MarkDiagnosticFailed("tpde00124 - We were expecting an error response.");
                    return;
                }

                // The class must be Property and the code Unknown_Property, checked in that order.
                if (rapr.error.errorClass != MessageTypeApp.ERROR_CLASS.PROPERTY)
                {
                    MarkDiagnosticFailed("tpde00125 - Expecting Error Class to be set to 'Property'");
                    return;
                }
                if (rapr.error.errorCode != MessageTypeApp.ERROR_CODE.UNKNOWN_PROPERTY)
                {
                    //we should check that Property object type is missing from this location
                    MarkDiagnosticFailed("tpde00126 - Expecting Error Code to be set to 'Unknown Property'");
                    return;
                }

                rapr = ar.GetReadAccessPropertyResult(2);
                if (rapr.property.propertyID != PROPERTY_ID.OBJECT_TYPE)
                {
                    MarkDiagnosticFailed("tpde00127 - Wrong Property ID in response");
                    return;
                }
                // The type check confirms that the third value decoded as an Object_Type rather
                // than just carrying the right ID.
                if (rapr.property.GetType() != typeof(BACnetPropertyObjectType))
                {
                    MarkDiagnosticFailed("tpde00128 - Wrong Property ID in response");
                    return;
                }

            }
            MarkDiagnosticSuccess();
        }
    }

    /// <summary>
    /// Reads a single unsupported property
    /// </summary>
    public class BC_9_20_2_1_A_ReadingaSingleUnsupportedPropertyfromaSingleObject : Diagnostic
    {
        public string helpString = "http://wiki.conformance.example/wiki/index.php?title=BC 9.20.2.1";

        /// <summary>
        /// constructor for testing with Read_Property Object against a single object
        /// </summary>
        /// <param name="apm"></param>
        /// <param name="bnm"></param>
        /// <param name="deviceTreeNode"></param>
        public BC_9_20_2_1_A_ReadingaSingleUnsupportedPropertyfromaSingleObject(AppManager apm, CommChannelBACnet bnm, myTreeNode deviceTreeNode)
            : base(apm, bnm, deviceTreeNode) {
            ConfigureDiagnosticLabels("BC 135.1", "9.20.2.1",
                                      "Read Property Multiple - a Single, Unsupported Property from a Single Object",
                                      helpString);
        }

        /// <summary>
        /// Execute Function
        /// </summary>
        protected override void Execute()
        {
            BACnetOutPacket outp = new BACnetOutPacket(device);

            //Build the packet
            outp.SetDestinationAddress(device);
            outp.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROP_MULTIPLE);

            outp.SetObjectID(device.bacnetDeviceObject.propObjectID);
            outp.SetPropertyID(PROPERTY_ID.VT_CLASSES_SUPPORTED);
            // The invoke ID is kept so the wait matches only the reply to this request.
            byte loc_invokeID = (outp.EncodeAndSendConfirmedServicePacket());

            //Wait for the ACK
            RespType responseType = WaitForResponse(5000, false, invokeID: loc_invokeID);

            //Check the error return first

            //NOTE: Should any device containing a Device object be expected to support ReadPropertyMultiple
            // if not we need a fail condition: this cannot test in other device
            // i.e. the device claims not to support that service, but returns a valid response

            //Should the response be an error response then this is a pass criteria
            if (responseType is RespTypeErrorPDU)
            {
                string exceptionString;
                if (responseType.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.UNKNOWN_PROPERTY, out exceptionString) == false)
                {
                    MarkDiagnosticFailed("tpde01473 - " + exceptionString);
                }
                else
                {
                    MarkDiagnosticSuccess();
                }

            }
            else if (responseType is RespTypeRejectPDU)
            {
                // An Unrecognized Service reject means the service is absent, so the test is
                // ignored. Any other reject reason fails.
                if ((responseType as RespTypeRejectPDU)._rejectReason == APDURejectPDU.REJECT_REASON.UNRECOGNIZED_SERVICE)
                {
                    MarkDiagnosticIgnore("tpde00654 - Service not supported, ignoring this test");
                    return;
                }
                MarkDiagnosticFailed("tpde00655 - Read Multiple message rejected for invalid reason: " + responseType);
                return;
            }
            else if (responseType is RespTypeAbortPDU)
            {
                MarkDiagnosticFailed("tpde00076 - We are NOT expecting an Abort PDU here: " + responseType);
                return;
            }
            else
            {
                // Any other reply is treated as an acknowledgement whose single result must be a
                // per-property access error with the same class and code.
                CheckPropertyAccessError(responseType, MessageTypeApp.ERROR_CLASS.PROPERTY,
                                         MessageTypeApp.ERROR_CODE.UNKNOWN_PROPERTY, true);
                MarkDiagnosticSuccess();
            }
        }
    }

    /// <summary>
    /// Reading Multiple Properties with Access Errors for Every Property
    /// </summary>
    public class BC_9_20_2_2_A_ReadingMultiplePropertieswithAccessErrorsforEveryProperty : Diagnostic
    {
        public string helpString = "http://wiki.conformance.example/wiki/index.php?title=BC 9.20.2.2";

        /// <summary>
        /// constructor for testing with Read_Multiple Property
        /// </summary>
        /// <param name="apm"></param>
        /// <param name="bnm"></param>
        /// <param name="deviceTreeNode"></param>
        public BC_9_20_2_2_A_ReadingMultiplePropertieswithAccessErrorsforEveryProperty(AppManager apm, CommChannelBACnet bnm, myTreeNode deviceTreeNode)
            : base(apm, bnm, deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.20.2.2", "Read Property Multiple - With Access Errors for Every Property", helpString);
        }

        /// <summary>
        /// Execute
        /// </summary>
        protected override void Execute()
        {
            BACnetOutPacket outp = new BACnetOutPacket(device);

            //Build the packet
            outp.SetDestinationAddress(device);
            outp.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROP_MULTIPLE);

            outp.SetObjectID(device.bacnetDeviceObject.propObjectID);
            // The three property IDs are appended twice below, so the request carries six property
            // specifications. That number is what the count check at the end expects.
            outp.SetPropertyID(PROPERTY_ID.VT_CLASSES_SUPPORTED);
            outp.SetPropertyID(PROPERTY_ID.WEEKLY_SCHEDULE);
            outp.SetPropertyID(PROPERTY_ID.ZONE_MEMBERS);

            // The test fails up front if no Device object can be found in the device's object
            // list.
            BACnetDatatypeObjectIdentifier loc_bacnetOID = FindFirstDesiredBACnetObject(BACnetEnums.OBJECT_TYPE.DEVICE);
            if (loc_bacnetOID == null)
                throw new ExceptionDiagFail("tpde00154 - Cannot find a suitable object to use");

            outp.SetPropertyID(PROPERTY_ID.VT_CLASSES_SUPPORTED);
            outp.SetPropertyID(PROPERTY_ID.WEEKLY_SCHEDULE);
            outp.SetPropertyID(PROPERTY_ID.ZONE_MEMBERS);

            // The invoke ID restricts the wait to the reply for this request.
            byte loc_invokeID = (outp.EncodeAndSendConfirmedServicePacket());

            //Wait for the ACK
            RespType responseType = WaitForResponse(5000, invokeID: loc_invokeID);

            if (responseType is RespTypeTimeout)
                throw new ExceptionDiagFail("tpde00257 - Timeout");

            //CHeck for abort messages
            if (responseType is RespTypeAbortPDU)
            {
                MarkDiagnosticIgnore("tpde00084 - Cannot execute this diagnostic because segmentation not supported.");
                return;
            }

            // A reject is only acceptable when its reason is Unrecognized Service and the device
            // does not claim the service.
            if (responseType is RespTypeRejectPDU)
            {
                if (CheckRejectPDU(responseType, APDURejectPDU.REJECT_REASON.UNRECOGNIZED_SERVICE, true) && ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_READ_PROPERTY_MULTIPLE) == false)
                {
                    MarkDiagnosticIgnore("tpde00656  - Read Property Multiple service not supported, Reject Response is appropriate");
                }
                else
                {
                    MarkDiagnosticFailed("tpde00709 - Unexpected error: " + responseType);
                }
                return;
            }

            //NOTE: Should any device containing a Device object be expected to support ReadPropertyMultiple
            // if not we need a fail condition: this cannot test in other device
            // i.e. the device claims not to support that service, but returns a valid response

            //Should the response be an error response then this is a pass criteria
            RespTypeErrorPDU errorPDU = responseType as RespTypeErrorPDU;
            if (errorPDU != null)
            {
                //ERROR_CLASS is not constrained, hence does not need to be tested
                if (errorPDU.errorClass != MessageTypeApp.ERROR_CLASS.OBJECT && errorPDU.errorClass != MessageTypeApp.ERROR_CLASS.PROPERTY)
                {
                    throw new ExceptionDiagFail("tpde00155 - Wrong error class in error response " + errorPDU);
                }
                if (CheckErrorClassErrorCodeConsistency(errorPDU.errorClass, errorPDU.errorCode) == false)
                {
                    throw new ExceptionDiagFail("tpde00156 - Wrong error class in error response " + errorPDU);
                }
                MarkDiagnosticSuccess();
                return;
            }

            //check all of the responses in the read_Access_result.  ERROR_CLASS is not constrained, hence does not need to be tested
            foreach (ReadAccessPropertyResult rapr in responseType.GetReadAccessResponsePropertyItems())
            {
                if (rapr.error.errorClass != MessageTypeApp.ERROR_CLASS.OBJECT
                    && rapr.error.errorClass != MessageTypeApp.ERROR_CLASS.PROPERTY)
                {
                    throw new ExceptionDiagFail("tpde00247 - Incorrect Error Class");
                }
                if (CheckErrorClassErrorCodeConsistency(rapr.error.errorClass, rapr.error.errorCode) == false)
                {
                    throw new ExceptionDiagFail("tpde00251 - Incorrect Error Class/Code Combination");
                }
            }

            //Check that we have recieved the correct number of response objects
            if (responseType.GetReadAccessResponsePropertyItems().Count() != 6)
            {
                throw new ExceptionDiagFail("tpde00086 - 6 items were expected in response, not " + responseType.GetReadAccessResponsePropertyItems().Count().ToString());
            }

            MarkDiagnosticSuccess();

        }
    }

    /// <summary>
    /// This tests the reading of an array index from a Non-Array Property of an object
    /// This simply does the legacy 'Read_Property' with the submitted parameters
    /// </summary>
    public class BC_9_20_2_3_A_ReadingaSingleNonArrayPropertywithanArrayIndex : BC_9_18_2_1_A_ReadPropNonArrayIndex
    {
        /// <summary>
        /// This reuses the ReadProperty non-array-index procedure from its base class, driven
        /// through ReadPropertyMultiple.
        /// </summary>
        public string helpString = "http://wiki.conformance.example/wiki/index.php?title=BC 9.20.2.3";

        /// <summary>
        /// constructor for testing with Read_Property Object against a single object
        /// </summary>
        /// <param name="bnm"></param>
        /// <param name="deviceTreeNode"></param>
        public BC_9_20_2_3_A_ReadingaSingleNonArrayPropertywithanArrayIndex(CommChannelBACnet bnm, myTreeNode deviceTreeNode)
            : base(bnm, deviceTreeNode)
        {

            ConfigureDiagnosticLabels("BC 135.1", "9.20.2.3",
                                      "Read Property Multiple - Single Non-Array Property with an Array Index",
                                      helpString);
        }

        /// <summary>
        /// This execute function should execute the diagnostic
        /// </summary>
        protected override void Execute()
        {
            // The shared procedure is only run when the device claims ReadPropertyMultiple,
            // otherwise the test is ignored.
            if (ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_READ_PROPERTY_MULTIPLE) == false)
            {
                MarkDiagnosticIgnore("Read_Property_Multiple service not supported, ignoring test.");
                return;
            }
            // We are using the same procedure, but with a different service
            ExecuteHelper(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROP_MULTIPLE);
        }


    }

    /// <summary>
    /// This tests the writing of a property from a Device Object
    /// </summary>
    public class BC_9_22_1_3_A_WritingaNonCommandablePropertywithaPriority : Diagnostic
    {
        public string helpString
            = "http://wiki.conformance.example/wiki/index.php?title=BC 9.22.1.3";

        /// <summary>
        /// constructor for testing with Read_Property Object against a single object
        /// </summary>
        /// <param name="apm"></param>
        /// <param name="bnm"></param>
        /// <param name="deviceTreeNode"></param>
        public BC_9_22_1_3_A_WritingaNonCommandablePropertywithaPriority(AppManager apm, CommChannelBACnet bnm, myTreeNode deviceTreeNode)
            : base(apm, bnm, deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.22.1.3", "Writing a Non-Commandable Property with a Priority", helpString);
        }

        /// <summary>
        /// Execute Function
        /// </summary>
        protected override void Execute()
        {
            // WriteProperty is used here. The method below is public so it can also be driven with
            // another write service.
            WriteNotCommandableWithPriority(APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROPERTY);
        }

        /// <summary>
        /// Override this to enable checking this is a write diagnostic
        /// </summary>
        protected override bool isWriteDiagnostic
        {
            get { return true; }
        }

        /// <summary>
        /// This function implements the test, called back by either WriteProperty or WritePropertyMultiple, depending on device behaviour
        /// </summary>
        public void WriteNotCommandableWithPriority(APDUConfirmedService.CONFIRMED_SERVICE svc)
        {
            // Writes happen only when enabled and while the device is still online, and the method
            // returns quietly otherwise.
            if (CheckWriteEnabled() == false)
                return;
            if (CheckStillOnline() == false)
                return;

            List<DesiredOverwriteableObject> desiredObjs = new List<DesiredOverwriteableObject>(); //list of supported object types

            //add the more complete list object
            const DesiredOverwriteableObject.OptionFlags flags = DesiredOverwriteableObject.OptionFlags.nonCommand;
            // Each object type is listed twice, once plain and once with BAC1Support. The
            // BAC1Support entries are put out of service before writing.
            const DesiredOverwriteableObject.OptionFlags flags1 = DesiredOverwriteableObject.OptionFlags.nonCommand | DesiredOverwriteableObject.OptionFlags.BAC1Support;

            desiredObjs.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.ANALOG_VALUE, flags));
            desiredObjs.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.ANALOG_VALUE, flags1));
            desiredObjs.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.BINARY_VALUE, flags));
            desiredObjs.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.BINARY_VALUE, flags1));
            desiredObjs.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.ANALOG_OUTPUT, flags));
            desiredObjs.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.ANALOG_OUTPUT, flags1));
            desiredObjs.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.BINARY_OUTPUT, flags));
            desiredObjs.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.BINARY_OUTPUT, flags1));
            desiredObjs.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.MULTISTATE_VALUE, flags));
            desiredObjs.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.MULTISTATE_VALUE, flags1));
            desiredObjs.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.MULTISTATE_OUTPUT, flags));
            desiredObjs.Add(new DesiredOverwriteableObject(BACnetEnums.OBJECT_TYPE.MULTISTATE_OUTPUT, flags1));


            // This stays false if no listed object type has a candidate, which leads to a skip
            // instead of a pass.
            bool ranTest = false;
            foreach (DesiredOverwriteableObject desiredDetails in desiredObjs)
            {
                BACnetDatatypeObjectIdentifier bacnetOID = FindCandidateObject(desiredDetails);

                if (bacnetOID == null)
                {
                    Diagnostic.Log("tpde00759 - Candidate object for this test not found: " + desiredDetails, true);
                    continue;
                }

                ranTest = true;

                //Commandable objects need to have the out-of-service flag set
                if (desiredDetails.checkFlagSet(DesiredOverwriteableObject.OptionFlags.BAC1Support))
                {
                    // Out_Of_Service is set first for BAC1Support entries, so that Present_Value
                    // accepts the write.
                    WriteBACnetPropertyResp(bacnetOID, PROPERTY_ID.OUT_OF_SERVICE, new BACnetDatatypeBoolean(true));
                }

                //Read the current Rpesent Value, , this is to be restored at the end of the test
                var presentValue = ReadBACnetApplicationData_dep(bacnetOID, PROPERTY_ID.PRESENT_VALUE);
                BACnetDatatype testValue = BACnetDatatype.CreateApplicationDatatype(bacnetOID.objectType, BACnetDatatype.Condition.testValue1);
                // Priority 3 is written to a non-commandable property, which is expected to take
                // the value as if no priority had been given.
                WriteBACnetPropertyPrioritized(bacnetOID, 3, testValue, svc);

                //Read the Present Value
                var newPresentValue = ReadBACnetApplicationData_dep(bacnetOID, PROPERTY_ID.PRESENT_VALUE);
                // Before failing, the original Present_Value and Out_Of_Service are restored so
                // the device is left as it was found.
                if (testValue.Equals(newPresentValue) == false)
                {
                    WriteBACnetPropertyResp(bacnetOID, PROPERTY_ID.PRESENT_VALUE, presentValue);
                    if (desiredDetails.checkFlagSet(DesiredOverwriteableObject.OptionFlags.BAC1Support))
                        WriteBACnetPropertyResp(bacnetOID, PROPERTY_ID.OUT_OF_SERVICE, new BACnetDatatypeBoolean(false));
                    throw new ExceptionDiagFail(string.Format("tpde00260 - Returned value not correct, expecting {0} but received {1}, object ID {2}", testValue, newPresentValue, bacnetOID));
                }


                //Write a different value to the Non-Commandable object and check it is not the current value, a different value to the first time around,
                // this ensures that Present Value property is read correctly

                testValue = BACnetDatatype.CreateApplicationDatatype(bacnetOID.objectType, BACnetDatatype.Condition.testValue2);
                // A second, different value rules out the first read matching only because the
                // object already held that value.
                WriteBACnetPropertyPrioritized(bacnetOID, 3, testValue, svc);

                //Read the Present Value
                newPresentValue = ReadBACnetApplicationData_dep(bacnetOID, PROPERTY_ID.PRESENT_VALUE);
                if (testValue.Equals(newPresentValue) == false)
                {
                    WriteBACnetPropertyResp(bacnetOID, PROPERTY_ID.PRESENT_VALUE, presentValue);
                    if (desiredDetails.checkFlagSet(DesiredOverwriteableObject.OptionFlags.BAC1Support))
                        WriteBACnetPropertyResp(bacnetOID, PROPERTY_ID.OUT_OF_SERVICE, new BACnetDatatypeBoolean(false));
                    throw new ExceptionDiagFail(string.Format("tpde00264 - Returned value not correct, expecting {0} but received {1}, object ID {2}", testValue, newPresentValue, bacnetOID));
                }


                //Release the property for further use
                WriteBACnetPropertyResp(bacnetOID, PROPERTY_ID.PRESENT_VALUE, presentValue); //Take care to restore to original value

                //Commandable objects need to have the out-of-service restored
                if (desiredDetails.checkFlagSet(DesiredOverwriteableObject.OptionFlags.BAC1Support))
                {
                    WriteBACnetPropertyResp(bacnetOID, PROPERTY_ID.OUT_OF_SERVICE, new BACnetDatatypeBoolean(false));
                }


            }
            if (ranTest == true)
            {
                MarkDiagnosticSuccess();
            }
            else
            {
                // No candidate object of any listed type was found, so the test is skipped rather
                // than failed.
                MarkDiagnosticSkippingTest("tpde00168 - Suitable Object to test this functionality was not found");
            }

        }
    }

    /// <summary>
    /// This tests the writing of an array index from a Non-Array Property of an object
    /// This simply does the legacy 'Write_Property' with the submitted parameters
    /// </summary>
    public class BC_9_22_2_1_A_WritingNonArrayPropertieswithanArrayIndex : BC_9_18_2_1_A_ReadPropNonArrayIndex
    {
        /// <summary>
        /// This reuses the non-array-index procedure from its base class, driven through
        /// WriteProperty.
        /// </summary>
        public string helpString = "http://wiki.conformance.example/wiki/index.php?title=BC 9.22.2.1";

        /// <summary>
        /// constructor for testing with Read_Property Object against a single object
        /// </summary>
        /// <param name="bnm"></param>
        /// <param name="deviceTreeNode"></param>
        public BC_9_22_2_1_A_WritingNonArrayPropertieswithanArrayIndex(CommChannelBACnet bnm, myTreeNode deviceTreeNode)
            : base(bnm, deviceTreeNode)
        {

            ConfigureDiagnosticLabels("BC 135.1", "9.22.2.1-A", "Writing to a Non-Array Property with an Array Index", helpString);
            // These are per-object duration estimates, with a larger figure used on MS/TP than
            // otherwise.
            approximateDurationSecondsPerObject = 1;
            approximateDurationSecondsPerObjectMSTP = 9;
        }

        /// <summary>
        /// Override this to enable checking that this is a write diagnostic, hence writes are enabled
        /// </summary>
        protected override bool isWriteDiagnostic
        {
            get { return true; }
        }

        /// <summary>
        /// This execute function should execute the diagnostic
        /// </summary>
        protected override void Execute()
        {
            // The write-enable check runs before the shared procedure because this variant writes
            // to the device.
            if (CheckWriteEnabled() == false)
                return;
            // We are using the same procedure, but with a different service
            ExecuteHelper(APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROPERTY);
        }
    }
}
