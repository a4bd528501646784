/*  BC-9.20.1.6-A_ReadingMultiplePropertieswithMultipleEmbeddedAccessErrors.cs */

using System;
using System.Linq;
using GUILibrary;
using Reporters;
using BaseLibrary;
using BACnetLibrary;

namespace Diagnostics
{
    /// <summary>
    /// Sends one ReadPropertyMultiple request naming a real object with two existing and two
    /// non-existent properties, plus an object the device is expected not to have, then walks the
    /// reply to check each embedded result and access error in request order.
    /// </summary>
    public class BC_9_20_1_6_A_ReadingMultiplePropertieswithMultipleEmbeddedAccessErrors : DiagnosticSupport.DiagnosticOld
    {
        public BC_9_20_1_6_A_ReadingMultiplePropertieswithMultipleEmbeddedAccessErrors(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.20.1.6", "Read Property Multiple - with Multiple Embedded Access Errors");
        }


        /// <summary>
        /// Success is marked only when every check along the nested chain passes; the first
        /// response check that fails marks the diagnostic failed and ends the walk, so those checks
        /// report at most one failure.
        /// </summary>
        protected override void Execute()
        {

            // Returns at once when the dependency check on the object-list diagnostic fails; the
            // code below takes its target object from device.propertyObjectList.
            if (DependencyCheckFails("tpde00754", typeof(BITS_00047_DeviceObjectListExists), null)) return;

            // Drops any queued packets so that the WaitForPacket call below sees the reply to this
            // request rather than an earlier arrival.
            ClearIncomingPacketQueue();

            // Index 1 is read below, so at least two entries are needed. With fewer, a router is
            // marked ignored and any other device is marked skipped; either way the test ends.
            if (device.propertyObjectList.values.Length < 2)
            {
                    if (device.isRouter)
                    MarkDiagnosticIgnore("tpde00652 - Device is a router, so it is OK if this test is ignored, since it is expected that there is only a single (Device) Object");
                else
                    MarkDiagnosticSkippingTest("tpde00689 - cannot complete this test because there are not enough objects available in the device. Skipping test.");
                    return;
            }


            // Second entry of the object list; its object type is also used for the unknown
            // identifier built next.
            BACnetDatatypeObjectIdentifier objectDatatypeObjectIdentifier = device.propertyObjectList.values[1] as BACnetDatatypeObjectIdentifier;

            // Same object type as the real target, instance 21344; the checks below expect the
            // device to report this object as Unknown_Object.
            BACnetDatatypeObjectIdentifier objectIdentifierFake = new BACnetDatatypeObjectIdentifier(objectDatatypeObjectIdentifier.objectType, 21344, false);


            BACnetOutPacket packet = new BACnetOutPacket(device);

            packet.SetDestinationAddress(device);

            packet.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY_MULTIPLE);

            // Each SetPropertyID attaches to the object ID set before it, so this request carries
            // four property references for the real object, then two for the second identifier;
            // the reply is checked in this same order, 4 + 2 = 6 results.
            packet.SetObjectID(objectDatatypeObjectIdentifier);

            packet.SetPropertyID(PROPERTY_ID.PROP_OBJECT_NAME);

            packet.SetPropertyID(PROPERTY_ID.PROP_OBJECT_TYPE);

            packet.SetPropertyID(PROPERTY_ID.PROP_VT_CLASSES_SUPPORTED);   //This prop does not exist in the object
            packet.SetPropertyID(PROPERTY_ID.PROP_WINDOW_SAMPLES);   //This prop does not exist in the object

            packet.SetObjectID(objectIdentifierFake);

            packet.SetPropertyID(PROPERTY_ID.PROP_OBJECT_NAME);

            packet.SetPropertyID(PROPERTY_ID.PROP_OBJECT_TYPE);

            packet.EncodeAndSendPacket();



            BACnetInPacket inPacket = WaitForPacket(5000);

            // No response ends the test without a mark; a packet error or timeout is marked
            // failed, but execution still continues to the checks below.
            if (inPacket.decodeStatus == BACnetInPacket.RESPONSE_STATUS.NO_RESPONSE)
                return;

            else if (inPacket.decodeStatus == BACnetInPacket.RESPONSE_STATUS.PACKET_ERROR)
                MarkDiagnosticFailed("tpde00932 - Error response");

            else if (inPacket.decodeStatus == BACnetInPacket.RESPONSE_STATUS.TIMEOUT)
                MarkDiagnosticFailed("tpde00933 - Timeout");



            // An Abort reply is taken to mean segmentation is not supported, so the diagnostic is
            // ignored instead of failed.
            if (inPacket.messageAPDU is APDUAbort)
            {
                MarkDiagnosticIgnore("tpde00030 - Cannot execute this diagnostic because segmentation not supported.");
                return;
            }



            RespType resp = inPacket.ResponseAllocator();


            // When the device's services-supported list does not include ReadPropertyMultiple, a
            // Reject PDU is the only accepted reply and marks the test ignored; any other reply
            // fails it.
            if (!ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.READ_PROPERTY_MULTIPLE, false, false))
            {
                // device does not support the command
                if (resp is RespTypeRejectPDU)
                {
                    MarkDiagnosticIgnore("tpde00129 - 'Reasd Property Multiple' is not supported, ignoring rest of the test");
                }
                else
                {
                    MarkDiagnosticFailed("tpde00031 - This device does not support 'Reasd Property Multiple' service. It should respond with a 'Reject PDU'. Test fails");
                }
                return;
            }


            // An error reply is only excused as a Reject with reason Unrecognized_Service while
            // ReadPropertyMultiple is not listed as supported; anything else fails and shows the
            // decoded response.
            if (resp is RespTypeError)
            {
                if (CheckRejectPDU(inPacket.ResponseAllocator(), APDURejectPDU.REJECT_REASON.UNRECOGNIZED_SERVICE, true) &&
                  !ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.READ_PROPERTY_MULTIPLE, false, false)
                   )
                {
                    MarkDiagnosticIgnore("tpde00653  - Read Property Multiple service not supported, Reject Response is appropriate");
                }
                else
                    MarkDiagnosticFailed("tpde00708 - Unexpected error: " + inPacket.ResponseAllocator().ToString());

                return;
            }


            // Four results for the first object plus two for the second; any other count throws
            // ExceptionDiagFail with the actual count.
            if (resp.GetReadAccessResponsePropertyItems().Count() != 6)
                throw new ExceptionDiagFail("tpde00277 - 6 items were expected in response, not " + resp.GetReadAccessResponsePropertyItems().Count());


            ReadAccessResult readAccessObject1 = inPacket.GetReadAccessResult_temp(0);

            // The first access result must echo the real object identifier before its property
            // results are examined.
            if (!readAccessObject1.objectIdentifier.objectID.Equals(objectDatatypeObjectIdentifier))
                 MarkDiagnosticFailed("tpde00130 - Wrong Object ID in response");

            else
            {

                ReadAccessPropertyResult readAccessProperty = readAccessObject1.GetReadAccessPropertyResult(0);


                // Result 0 must be Object_Name both by property ID and by decoded class
                // BACnetPropertyObjectName.
                if (readAccessProperty.property.propertyID != PROPERTY_ID.PROP_OBJECT_NAME)
                     MarkDiagnosticFailed("tpde00131 - Wrong Property ID in response");

                else if (readAccessProperty.property.GetType() != typeof(BACnetPropertyObjectName))
                    MarkDiagnosticFailed("tpde00132 - Wrong Property ID in response");

                else
                {
                    readAccessProperty = readAccessObject1.GetReadAccessPropertyResult(1);

                    // For result 1 only the decoded class is compared, so the property ID itself
                    // is not checked.
                    if (readAccessProperty.property.GetType() != typeof(BACnetPropertyObjectType))
                         MarkDiagnosticFailed("tpde00134 - Wrong Property ID in response");

                    else
                    {
                        readAccessProperty = readAccessObject1.GetReadAccessPropertyResult(2);

                        // Results 2 and 3 are the two properties the object lacks; each must carry
                        // an embedded error with class Property and code Unknown_Property, checked
                        // as null, then class, then code.
                        if (readAccessProperty.error == null)
                             MarkDiagnosticFailed("tpde00138 - Expecting an Error");

                        else if (readAccessProperty.error.errorClass != MessageTypeApp.ERROR_CLASS.PROPERTY)
                             MarkDiagnosticFailed("tpde00139 - Expecting Error Class to be set to 'Property'");

                        else if (readAccessProperty.error.errorCode != MessageTypeApp.ERROR_CODE.UNKNOWN_PROPERTY)
                             MarkDiagnosticFailed("tpde00140 - Expecting Error Code to be set to 'Unknown Property'");

                        else
                        {
                            readAccessProperty = readAccessObject1.GetReadAccessPropertyResult(3);

                            if (readAccessProperty.error == null)
                                MarkDiagnosticFailed("tpde00143 - Expecting an Error");

                            else if (readAccessProperty.error.errorClass != MessageTypeApp.ERROR_CLASS.PROPERTY)
                                MarkDiagnosticFailed("tpde00144 - Expecting Error Class to be set to 'Property'");

                            else if (readAccessProperty.error.errorCode != MessageTypeApp.ERROR_CODE.UNKNOWN_PROPERTY)
                                MarkDiagnosticFailed("tpde00145 - Expecting Error Code to be set to 'Unknown Property'");

                            else
                            {
                                ReadAccessResult readAccessObject2 = inPacket.GetReadAccessResult_temp(1);


                                // The second access result must echo the unknown identifier, and
                                // both of its results must carry errors of class Object, code
                                // Unknown_Object.
                                if (!readAccessObject2.objectIdentifier.objectID.Equals(objectIdentifierFake))
                                    MarkDiagnosticFailed("tpde00133 - Wrong Object ID in response");

                                else
                                {

                                    readAccessProperty = readAccessObject2.GetReadAccessPropertyResult(0);

                                    if (readAccessProperty.error == null)
                                        MarkDiagnosticFailed("tpde00147 - Expecting an Error");

                                    else if (readAccessProperty.error.errorClass != MessageTypeApp.ERROR_CLASS.OBJECT)
                                        MarkDiagnosticFailed("tpde00148 - Expecting Error Class to be set to 'Object'");

                                    else if (readAccessProperty.error.errorCode != MessageTypeApp.ERROR_CODE.UNKNOWN_OBJECT)
                                        MarkDiagnosticFailed("tpde00149 - Expecting Error Code to be set to 'Unknown Object'");


                                    else
                                    {
                                        readAccessProperty = readAccessObject2.GetReadAccessPropertyResult(1);

                                        if (readAccessProperty.error == null)
                                            MarkDiagnosticFailed("tpde00151 - Expecting an Error");

                                        else if (readAccessProperty.error.errorClass != MessageTypeApp.ERROR_CLASS.OBJECT)
                                            MarkDiagnosticFailed("tpde00152 - Expecting Error Class to be set to 'Object'");

                                        else if (readAccessProperty.error.errorCode != MessageTypeApp.ERROR_CODE.UNKNOWN_OBJECT)
                                            MarkDiagnosticFailed("tpde00153 - Expecting Error Code to be set to 'Unknown Object'");


                                        else MarkDiagnosticSuccess();
                                    }
                                }
                            }
                        }
                    }
                }
            }

        }



    }
}
