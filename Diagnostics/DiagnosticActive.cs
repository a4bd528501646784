using System;
using System.Collections.Generic;
using System.Linq;
using Reporters;
using BaseLibrary;
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;

namespace Diagnostics
{
    public class BC_9_18_1_1_A_Read_Property_with_Index_0
        : DiagnosticNew
    {
        public BC_9_18_1_1_A_Read_Property_with_Index_0(myTreeNode device)
            : base(device)
        {
            approximateDurationSecondsPerObject = 2;
            // MS/TP links are slower, so the per-object estimate is four times the normal one: 2 s
            // becomes 8 s per object.
            approximateDurationSecondsPerObjectMSTP = approximateDurationSecondsPerObject * 4;
        }
        protected override void Execute()
        {
            if (DependencyCheckFails("tpde01426", typeof(BITS_00210_Read_all_Properties_listed_in_each_Object_aposs_Property_List), null)) return;

            // A true result ends the diagnostic before any request is sent.
            if (CheckDurationPerObject(device.listOfObjects.Count)) return;

            bool fail = false;

            foreach (BACnetObject bo in device.listOfObjects)
            {
                if (!CandidateBuilder.isFocusObjectType(bo.propObjectID.objectID.objectType))
                {
                    Reports.MessageTodo("m2744 - I should really clean up candidate list building, it is really confusing.");
                    continue;
                }

                List<BACnetProperty> temp = new List<BACnetProperty>(bo.propertyList);   // propertyList can be modified inside loop so copy it before starting

                foreach (BACnetProperty bp in temp)
                {
                    if (!(bp is BACnetPropertyTypeArray))
                        continue; // no arrays to read here

                    try
                    {
                        Diagnostic.Log("Testing " + Diagnostic.cm_ObjectPropertyPair(bo, bp), true);

                        BACnetOutPacket op = new BACnetOutPacket(device);

                        op.SetDestinationAddress(device);
                        op.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.SERVICE_CONFIRMED_READ_PROPERTY);
                        op.SetObjectID(bo.propObjectID);
                        op.SetPropertyID((PROPERTY_ID)bp.propertyID);       // safe to cast due to above CandidateBuilder.IsFocus()
                        // Array index 0 asks the device for the number of elements in the array,
                        // not for an element, so the reply carries the array size.
                        op.SetIndex(0);
                        byte invokeID = op.SendPacket();

                        // Loop while looking for the correct response packet
                        bool loop = true;
                        RespType rt = null;
                        // Keeps waiting until a ComplexAck for this same property, an error or a
                        // timeout arrives. An ack for some other property with a matching invoke
                        // ID is dropped, and the wait starts again.
                        while (loop)
                        {
                            rt = WaitForResponse(5000, true, false, true, invokeID, null, bacnetNode);
                            // The property ID is checked as well as the invoke ID, so that a late
                            // reply to an earlier request is never taken as the answer to this
                            // one.
                            if ((rt is RespTypeComplexAck) && (((RespTypeRead)rt).propertyRead.propertyID == bp.propertyID)) { loop = false; break; }
                            if ((rt is RespTypeTimeout) || (rt is RespTypeError)) { loop = false; break; }
                        }

                        // Paired with the LogStepOut after the catch block, which runs even when
                        // the body throws. Non-array properties skip the loop with continue before
                        // this point, so they never step in or out.
                        Diagnostic.LogStepIn();
                        // An error reply marks the failure but the loop goes on to the remaining
                        // arrays. The fail flag is what later keeps success from being marked.
                        if (rt is RespTypeError)
                        {
                            MarkDiagnosticFailed(Diagnostic.cm_GenErrorResponse("tpde01564", "Reading Array Size", bo, (PROPERTY_ID)bp.propertyID, rt));
                            fail = true;
                        }
                        else if (rt is RespTypeComplexAck)
                        {
                            BACnetDatatype temp_datatype = rt.GetBACnetDatatype();
                            BACnetProperty temp_property = rt.GetBACnetProperty();
                            if (temp_property is BACnetPropertyTypeArray)
                            {
                                if (((BACnetPropertyTypeArray)temp_property).size != null)
                                {
                                    int received_length = (int)((BACnetPropertyTypeArray)temp_property).size;
                                    Diagnostic.LogStepInOnce(String.Format("Length received {0}", Diagnostic.cm_ObjectPropertyValue(bo, (PROPERTY_ID)bp.propertyID, received_length)));
                                }
                                else
                                {
                                    Reports.MessagePanic("m2745 - no size?");
                                }
                            }
                            else
                            {
                                MarkDiagnosticFailed("tpde01261 - Expecting an array datatype, not [{0}]", temp_datatype);
                                fail = true;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged and the next property is tried, so one bad
                        // property does not end the whole object scan.
                        Reports.MessagePanic("m2746", ex);

                    }
                    Diagnostic.LogStepOut();
                }
            }
            // Success is marked only when no error reply and no non-array reply was seen for any
            // property of any focus object.
            if (!fail)
            {
                MarkDiagnosticSuccess();
            }
        }
    }

    public class BC_9_18_1_4_A_ReadEntireArrayObjectList
        : DiagnosticOld
    {
        public BC_9_18_1_4_A_ReadEntireArrayObjectList(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.18.1.4-A", "Read Entire Array - Object List");
        }
        protected override void Execute()
        {
            // Reads the Object_List of the device's own Device object.
            ReadArray(PROPERTY_ID.PROP_OBJECT_LIST, device.bacnetDeviceObject.propObjectID.objectID);
            if (!diagnosticMarked) MarkDiagnosticSuccess();
        }

        protected void ReadArray(PROPERTY_ID pid, BACnetDatatypeObjectIdentifier oid)
        {
            // Clears the queue first, so a packet left over from earlier traffic is not read as
            // the reply to this request.
            ClearIncomingPacketQueue();
            Diagnostic.Log("Attempting to read entire array - " + pid.ToString() + ", for :" + oid.ToString(), true);

            BACnetOutPacket op = new BACnetOutPacket(device);
            op.SetDestinationAddress(device);
            op.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.SERVICE_CONFIRMED_READ_PROPERTY);
            op.SetObjectID(oid);
            op.SetPropertyID(pid);
            // No array index is set, so the request asks for the entire array.
            op.EncodeAndSendPacket();

            BACnetInPacket ip;
            // need to use lower than normal timeout for the next response, since both cases should be fast, and we need to allow our device time to respond as well
            ip = WaitForPacket(timeout_ms: 5000, ignoreAbortMessages: false, ignoreRejectMessages: true);

            // Abort, Accept, - "effort based"

            if (ip.messageAPDU.pduType == APDUtypesNet.PDU_TYPE_ABORT)
            {
                // Either of these abort reasons means the whole array would not fit in one reply.
                // That is treated as ignore rather than fail. Any other abort reason fails.
                if ((ip.messageAPDU.abortReason == MessageTypeApp.ABORT_REASON.ABORT_REASON_SEGMENTATION_NOT_SUPPORTED) ||
                    (ip.messageAPDU.abortReason == MessageTypeApp.ABORT_REASON.ABORT_REASON_BUFFER_OVERFLOW))
                {
                    MarkDiagnosticIgnore("tpde00383 - Device cannot respond with full array, abort reason is acceptable.");
                }
                else
                {
                    MarkDiagnosticFailed("tpde00384 - Incorrect Abort response provided: " + ip.ToString());
                }
                // Every abort ends here, so no success is logged or marked after an abort.
                return;
            }
            else if (ip.messageAPDU.pduType == APDUtypesNet.PDU_TYPE_REJECT)
            {
                MarkDiagnosticFailed("tpde00018 - Unexpected Reject or Error Message Received to Read Object List");
                return;
            }
            else if (ip.messageAPDU.pduType == APDUtypesNet.PDU_TYPE_ERROR)
            {
                var rt = ip.ResponseAllocator() as RespTypeErrorPDU;

                // Unknown-property errors are only logged and then fall through to the success
                // path below.
                if (rt.errorCode == MessageTypeApp.ERROR_CODE.ERROR_CODE_UNKNOWN_PROPERTY)
                {
                    Diagnostic.Log(String.Format("tpde00771 - Ignoring Acceptable error response [{0}] for {1}", Diagnostic.cm_FormatError(rt), Diagnostic.cm_ObjectPropertyPair(oid, pid)));
                }
                else
                {
                    MarkDiagnosticFailed(Diagnostic.cm_GenErrorResponse("tpde01553", "Unacceptable error", oid, pid, rt));
                    return;
                }
            }

            Diagnostic.Log("Read was successful.", true);
            // The diagnosticMarked guard keeps this call from marking success when an earlier mark
            // was already made. This matters because the Priority Array test calls this method
            // once per object.
            if (!diagnosticMarked) MarkDiagnosticSuccess();
        }

    }

    public class BC_9_18_1_4_B_ReadEntireArrayPriorityArray
        : BC_9_18_1_4_A_ReadEntireArrayObjectList
    {
        public BC_9_18_1_4_B_ReadEntireArrayPriorityArray(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.18.1.4-B", "Read Entire Array - Priority Arrays");
        }
        protected override void Execute()
        {
            // The result is cleared first. The diagnosticMarked guards later in this method and in
            // ReadArray read the flag from this point on.
            MarkDiagnosticCleared();
            Diagnostic.Log("Attempting to read entire Priority Array for each Object Type that supports Priority Arrays", true);

            if (DependencyCheckFails("tpde00773", typeof(BITS_00048_DeviceObjectTypesRead), null)) return;
            if (DependencyCheckFails("tpde00774", typeof(BITS_00047_DeviceObjectListExists), null)) return;


            // find one object of each required type, test against it.
            //
            // If it doesn't exist, mention in a note associated with fail/ignore/skip result? 
            // Don't consider it a failure for not having all the required types, just note that the IUT
            // did all that was possible to test.


            DiagnosticSupport.CandidateBuilder cb = new DiagnosticSupport.CandidateBuilder(this.device);

            // These six object types are the commandable Output and Value types, which carry a
            // Priority_Array.
            cb.AddCandidateType(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_OUTPUT);
            cb.AddCandidateType(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_OUTPUT);
            cb.AddCandidateType(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_OUTPUT);
            cb.AddCandidateType(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_VALUE);
            cb.AddCandidateType(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_VALUE);
            cb.AddCandidateType(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_VALUE);


            // Look to see if all the required types are actually supported, if not remove them

            cb.RemoveUnsupportedTypes();

            // now look for objects of each desired type, note it failed if we can't find one

            foreach (BACnetEnums.OBJECT_TYPE ot in cb.candidateTypeList)
            {
                // A missing type marks a skip but does not stop the loop. The other types that
                // were found are still tested.
                if (!cb.AddCandidateObjectOfType(ot))
                {
                    MarkDiagnosticSkippingTest("tpde00775 - An object of the following BACnet Type was not found to test against: " + ot.ToString());
                }
            }

            // now read priority array of all objects

            foreach (BACnetDatatypeObjectIdentifier oi in cb.candidateObjectIDlist)
            {
                Diagnostic.Log("Attempting to read the Priority Array for: " + oi.ToString(), true);
                // Each call may mark ignore or fail on its own. Later calls still run after a
                // mark, but ReadArray's guard keeps any later success from being marked.
                ReadArray(PROPERTY_ID.PROP_PRIORITY_ARRAY, oi);
            }

            if (!diagnosticMarked) MarkDiagnosticSuccess();
        }
    }


    // 9.20.1.12 Read Property Multiple - Maximum Multiple Properties, Version: 1.11, Reqs: , Confs: 02-28-2010-03, Status:,
    // Reqs." Method " "

    //Test directly the maximum multiple properties that the IUT supports but detect if a lower limit comes into effect.
    //" Pass/Fail Criteria - Method " "

    //After initial template setup
    //1. Send a ReadPropertyMultiple request to the IUT for 1 property of any Object. " Pass Criteria:"_Step#1 V = 10_ The IUT responds: ReadPropertyMultiple-ACK with the requested Properties attached to the same Object. This verifies that the connection works for this simple case.
    //2. Send a ReadPropertyMultiple request for 2 properties of the same Object known to assist in NM queries.
    //3. Repeat with 3, 4, 5 etc many properties (in reverse order if in standard order of Properties) until maximum number of multiple properties implemented is reached.
    //Pass Criteria: for each test
    //a) If the IUT supports at least 5 such multiple properties the IUT responds accordingly to all of the requests up with that many properties.
    //b) If the IUT does not support 5 multiple  properties then the IUT  responds with the maximum multiple properties it can handle. The Abort PDU with the maximum APDU reason and the actual maximum multiple property size is recorded in the report. This maximum is also established by the Abort PDU response (reject if that is what is sent) when asking for a number of multiple properties exceeding that number.
    //Note that the Object used for this test does not have be the same Object type as is used in subsequent RPM tests.
    //-- End Test --
    public class BC_9_20_1_12_A_ReadPropertyMultiple_Maximum_Multiple_Properties
        : DiagnosticOld
    {
        string helpString = "http://wiki.example/index.php?title=BC 9.20.1.12";
        public BC_9_20_1_12_A_ReadPropertyMultiple_Maximum_Multiple_Properties(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.20.1.12", "Read Property Multiple - Maximum Multiple Properties", helpString);
            approximateDurationSeconds = 4;
        }
        protected override void Execute()
        {
            if (DependencyCheckFails("tpde00776", typeof(BITS_00047_DeviceObjectListExists), null)) return;

            Reports.MessageTodo("m1047 - Calculate from APDU length", ReleaseTarget.Milestone_4);

            // pick a reasonable number of object property references to read
            int maximum_to_test = 52;  // how many objects, or object property pairs to put in the request

            // pick one type of read for consistency sake
            BACnetOutPacket op;

            // attempt to find an object in the device to test against.
            BACnetDatatypeObjectIdentifier oi = FindFirstDesiredBACnetObject(BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE);
                if (oi == null) throw new ProgrammingException("tpde00367 - Could not find suitable Object to test with");

            // The request size grows one step at a time. Test runs from 1 to 51, because the loop
            // stops below maximum_to_test of 52.
            for (int test = 1; test < maximum_to_test; test++)
            {
                op = new BACnetOutPacket(device);

                op.SetDestinationAddress(device);

                op.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.SERVICE_CONFIRMED_READ_PROPERTY_MULTIPLE);
                op.SetObjectID(oi);
                // The same property is repeated test times, so for test = 3 the request holds
                // three Object_Identifier references to the Device object.
                for (int i = 0; i < test; i++)
                    op.SetPropertyID(PROPERTY_ID.PROP_OBJECT_IDENTIFIER); // need to read max_apdu, but it is max_apdu of device, not of app, so can't configure here.

                Diagnostic.Log(String.Format("Attempting read of {0} properties", test), true);

                byte invokeID = op.EncodeAndSendConfirmedServicePacket();

                // Any reply is accepted here, not only one matching invokeID, because
                // waitForSpecificInvokeID is false.
                RespType rt = pktQueueToDiagnosticApplication.WaitForResponse(timeout_ms: 5000, waitForSpecificInvokeID: false, ignoreAbortMessages: false, ignoreRejectMessages: false, invokeID: invokeID);


                // The first abort ends the search. The count reported is the number of properties
                // in the request that was aborted.
                if (rt is RespTypeAbortPDU)
                {
                    // The pass criteria above expect at least 5 properties. An abort below that
                    // count is marked as not recommended rather than success.
                    if (test < 5)
                    {
                        // really not a good sign, as described above
                        MarkDiagnosticNotBITSrecommended(String.Format("tpde00091 - Ability to support only {0} RPM properties is marginally useless. Review.", test));
                        return;
                    }

                    // in most cases, the abort tells the check process what is max apdu, no need to repeat it here.
                    MarkDiagnosticSuccess("Maximum readable properties = " + test);
                    return;
                }
                else if (rt is RespTypeError)
                {
                    // A reject for an unrecognized service is accepted only when the device does
                    // not claim Read Property Multiple in its services supported.
                    if (CheckRejectPDU(rt, APDURejectPDU.REJECT_REASON.REJECT_REASON_UNRECOGNIZED_SERVICE, true) && !ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_READ_PROPERTY_MULTIPLE, false))
                    {
                        MarkDiagnosticIgnore("tpde00596  - Read Property Multiple service not supported, Reject Response is appropriate");
                        return;
                    }
                    MarkDiagnosticFailed("tpde00266 - Unexpected error: " + rt.ToString());
                    return;
                }

            }

            // Reached only when no request up to 51 properties drew an abort or an error. Timeouts
            // and any other replies simply move on to the next count.
            MarkDiagnosticSuccess();
        }

    }



    // 9.20.1.3 Read Property Multiple - a Single Property from Multiple Objects, Version: 1.12, Reqs: , Confs: 2016-12-06-segtst, Status: untested, Reqs." Method " "

    //Test the fundamental syntax and capability of Read Property Multiple as compared to Read Property.
    //" Pass/Fail Criteria - Method " "

    //After initial template setup:
    //1. From the Object directory of the IUT determine a good Device's Object Name and the Object Name of another standard Object such as Notification Class. Send a "ReadPropertyMultiple" request to the IUT
    //(The exact Object Names used are recorded in the Test Report)
    //Pass Criteria:" Pass Criteria "if Read Property Multiple is supported":
    //- The IUT responds: "ReadPropertyMultiple-ACK" with two "ReadAccessResult" sequences and the property values for the property "Object_Name" for the two Objects.
    //" Pass Criteria "if Read Property Multiple is not supported":
    //- The IUT rejects the request with a reject message indicating there is a problem with the PDU contentsâ€™ and appropriately notes that Read Property Multiple is not supported.
    //If the IUT doesn't support Segmentation it can't support Read Property Multiple properly.
    //-- End Test --
    public class BC_9_20_1_3_A_ReadingaSinglePropertyfromMultipleObjects
        : DiagnosticOld
    {
        public BC_9_20_1_3_A_ReadingaSinglePropertyfromMultipleObjects(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.20.1.3", "Read Property Multiple - a Single Property from Multiple Objects");
        }
        protected override void Execute()
        {
            if (DependencyCheckFails("tpde00750", typeof(BITS_00046_Check_for_Minimum_Services), null)) return;
            if (DependencyCheckFails("tpde00751", typeof(BITS_00047_DeviceObjectListExists), null)) return;

            ClearIncomingPacketQueue();

            // Entries 1 and 2 of the object list are used below, so at least 3 entries are needed.
            // Entry 0 is never used.
            if (device.propertyObjectList.values.Length < 3)
            {
                MarkDiagnosticSkipOrIgnoreAccordingToDeviceType("tpde00098 - cannot complete this test because there are not enough objects available in the device");
                return;
            }
            BACnetDatatypeObjectIdentifier deviceObjectId = device.propertyObjectList.values[1] as BACnetDatatypeObjectIdentifier;
            BACnetDatatypeObjectIdentifier ncObjectID = device.propertyObjectList.values[2] as BACnetDatatypeObjectIdentifier;

            BACnetOutPacket op = new BACnetOutPacket(device);

            op.SetDestinationAddress(device);

            op.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.SERVICE_CONFIRMED_READ_PROPERTY_MULTIPLE);

            // Each SetObjectID is followed by the properties to read from that object. This order
            // builds two access specifications, each asking for Object_Name.
            op.SetObjectID(deviceObjectId);
            op.SetPropertyID(PROPERTY_ID.PROP_OBJECT_NAME);
            op.SetObjectID(ncObjectID);
            op.SetPropertyID(PROPERTY_ID.PROP_OBJECT_NAME);

            op.EncodeAndSendPacket();

            BACnetInPacket ip;
            ip = WaitForPacket(timeout_ms: 5000, ignoreAbortMessages: false, ignoreRejectMessages: true);

            // An ERROR status marks a failure but only breaks out of the switch, so the checks
            // below still run. Only a timeout returns here.
            switch (ip.decodeStatus)
            {
                case BACnetInPacket.RESPONSE_STATUS.GOOD:
                    // ignore - we'll check it more closely below instead.
                    break;
                case BACnetInPacket.RESPONSE_STATUS.ERROR:
                    MarkDiagnosticFailed("tpde00928 - Error response");
                    break;
                case BACnetInPacket.RESPONSE_STATUS.TIMEOUT:
                    MarkDiagnosticFailed("tpde00929 - Timeout");
                    return;

            }
            // Any abort is read here as a lack of segmentation and is marked ignore, whatever the
            // abort reason.
            if (ip.messageAPDU is APDUAbort)
            {
                MarkDiagnosticIgnore("tpde00024 - Cannot execute this diagnostic because segmentation not supported.");
                return;
            }

            RespType rt = ip.ResponseAllocator();
            // The service-support check comes before the error check. If the device does not claim
            // RPM, only a reject passes, and every other reply fails.
            if (!ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_READ_PROPERTY_MULTIPLE, false))
            {
                if (rt is RespTypeRejectPDU)
                {
                    MarkDiagnosticIgnore("tpde00120 - 'Reasd Property Multiple' is not supported, ignoring rest of the test");
                }
                else
                {
                    MarkDiagnosticFailed("tpde00025 - This device does not support 'Reasd Property Multiple' service. It should respond with a 'Reject PDU'. Test fails");
                }
                return;
            }
            else if (rt is RespTypeError)
            {
                if (CheckRejectPDU(ip.ResponseAllocator(), APDURejectPDU.REJECT_REASON.REJECT_REASON_UNRECOGNIZED_SERVICE, true) && !ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_READ_PROPERTY_MULTIPLE, false))
                {
                    MarkDiagnosticIgnore("tpde00647  - Read Property Multiple service not supported, Reject Response is appropriate");
                }
                else MarkDiagnosticFailed("tpde00688 - Unexpected error: " + ip.ResponseAllocator().ToString());
                return;
            }
            // no more errors should be thrown for him failing later in the test.

            ReadAccessResult rar = ip.GetReadAccessResult_temp(0);
            ReadAccessPropertyResult rapr = rar.GetReadAccessPropertyResult(0);
            if (rapr.property == null)
            {
                MarkDiagnosticFailed(String.Format("tpde00648 - Could not read the property [{0}] for Object [{1}]", PROPERTY_ID.PROP_OBJECT_NAME.ToString(), rar.objectIdentifier.ToString()));
                return;
            }
            if (rapr.property.propertyID != PROPERTY_ID.PROP_OBJECT_NAME)
            {
                MarkDiagnosticFailed("tpde00099 - Wrong Property ID in response");
                return;
            }
            // An exact type match is required, so a subclass of BACnetPropertyObjectName would
            // fail this check.
            if ((rapr.property.GetType()) != typeof(BACnetPropertyObjectName))
            {
                MarkDiagnosticFailed("tpde00100 - Wrong Property Type in Response");
                return;
            }

            rar = ip.GetReadAccessResult_temp(1);
            rapr = rar.GetReadAccessPropertyResult(0);
            if (rapr.property == null)
            {
                MarkDiagnosticFailed(String.Format("tpde00649 - Could not read the property for Object"));
                return;
            }
            if (rapr.property.propertyID != PROPERTY_ID.PROP_OBJECT_NAME)
            {
                MarkDiagnosticFailed("tpde00101 - Wrong Property ID in response");
                return;
            }
            if ((rapr.property.GetType()) != typeof(BACnetPropertyObjectName))
            {
                MarkDiagnosticFailed("tpde00102 - Wrong Property Type in response");
                return;
            }
            MarkDiagnosticSuccess();
        }

    }

    // No specific wiki page found - just for multiple responses and errors.
    // same as 31040  - could be a replIcated object between standard and robust arrays.

    // 9.20.1.4 Read Property Multiple - Multiple Properties from Multiple Objects, Version: 1.13, Reqs: , Confs: 02-20-2015-lp, Status: tested, Evidence: 12-05-2016, Reqs.
    // Method "
    // "Test the ability to return multiple properties from multiple Objects with a single RPM.
    // Pass/Fail Criteria - Method "
    // "After initial template setup
    // The appropriate global values must be 'true' for this test be used in the IUTâ€™s BIBBs.
    // 1. Send a "ReadPropertyMultiple" request containing the Property Identifier 'Object_Name', 'Vendor_Name', 'Object_Type' for the Device Object  and 'Notification Class' Object.
    // Pass Criteria:
    // " Pass Criteria "if Read Property Multiple is supported":
    // - The IUT responds: 'ReadPropertyMultiple-ACK' with two 'ReadAccessResult' sequences each containing the Property Identifier 'Object_Name', 'Vendor_Name', 'Object_Type' for the requested objects.
    // " Pass Criteria "if Read Property Multiple is not supported":
    // - The IUT rejects the request with a reject message indicating there is a problem with the PDU contentsâ€™ and appropriately notes that Read Property Multiple is not supported.
    // -- End Test --
    public class BC_9_20_1_4_A_ReadingMultiplePropertiesfromMultipleObjects : DiagnosticOld
    {
        public BC_9_20_1_4_A_ReadingMultiplePropertiesfromMultipleObjects(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.20.1.4", "Read Property Multiple - from Multiple Objects");
        }
        protected override void Execute()
        {
            // The object list must already be read, because entries 1 and 2 are taken from it
            // below.
            if (!ConfirmObjectListRead()) return;

            if (DependencyCheckFails("tpde00752", typeof(BITS_00046_Check_for_Minimum_Services), null)) return;
            if (DependencyCheckFails("tpde00753", typeof(BITS_00047_DeviceObjectListExists), null)) return;

            ClearIncomingPacketQueue();

            if (device.propertyObjectList.values.Length < 3)
            {
                MarkDiagnosticSkipOrIgnoreAccordingToDeviceType("tpde00103 - cannot complete this test because there are not enough objects available in the device");
                return;
            }
            BACnetDatatypeObjectIdentifier deviceObjectId = device.propertyObjectList.values[1] as BACnetDatatypeObjectIdentifier;
            BACnetDatatypeObjectIdentifier ncObjectID = device.propertyObjectList.values[2] as BACnetDatatypeObjectIdentifier;


            BACnetOutPacket op = new BACnetOutPacket(device);

            op.SetDestinationAddress(device);

            op.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.SERVICE_CONFIRMED_READ_PROPERTY_MULTIPLE);

            // Two objects with three properties each. A correct ack holds two results, each with
            // three property results.
            op.SetObjectID(deviceObjectId);
            op.SetPropertyID(PROPERTY_ID.PROP_OBJECT_NAME);
            op.SetPropertyID(PROPERTY_ID.PROP_OBJECT_TYPE);
            op.SetPropertyID(PROPERTY_ID.PROP_OBJECT_IDENTIFIER);
            op.SetObjectID(ncObjectID);
            op.SetPropertyID(PROPERTY_ID.PROP_OBJECT_NAME);
            op.SetPropertyID(PROPERTY_ID.PROP_OBJECT_TYPE);
            op.SetPropertyID(PROPERTY_ID.PROP_OBJECT_IDENTIFIER);

            byte invokeID = op.EncodeAndSendConfirmedServicePacket();

            // Unlike the maximum-properties test, this wait accepts only the reply whose invoke ID
            // matches this request.
            RespType rt = WaitForResponse(timeout_ms: 5000, waitForSpecificInvokeID: true, ignoreAbortMessages: false, ignoreRejectMessages: false, invokeID: invokeID);

            if (!ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_READ_PROPERTY_MULTIPLE, false))
            {
                if (rt is RespTypeRejectPDU)
                {
                    MarkDiagnosticIgnore("tpde00121 - 'Read Property Multiple' is not supported, ignoring rest of the test");
                }
                else
                {
                    MarkDiagnosticFailed("tpde00029 - This device does not support 'Read Property Multiple' service. It should respond with a 'Reject PDU'. Test fails");
                }
                return;
            }

            // Only the segmentation-not-supported abort is handled here. Any other abort continues
            // to the checks below.
            if (rt is RespTypeAbortPDU)
            {
                if (((RespTypeAbortPDU)rt).abortReason == MessageTypeApp.ABORT_REASON.ABORT_REASON_SEGMENTATION_NOT_SUPPORTED)
                {
                    MarkDiagnosticNotBITSrecommended("tpde01699 - Find a way to increase minimum APDU");
                    return;
                }
            }

            if (rt is RespTypeError)
            {
                if (CheckRejectPDU(rt, APDURejectPDU.REJECT_REASON.REJECT_REASON_UNRECOGNIZED_SERVICE, true) && !ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_READ_PROPERTY_MULTIPLE, false))
                {
                    MarkDiagnosticIgnore("tpde00650  - Read Property Multiple service not supported, Reject Response is appropriate");
                    return;
                }
                else
                {
                    MarkDiagnosticFailed("tpde00704 - Unexpected error: " + ((RespType)rt)?.ToString());
                    return;
                }
            }

            // no more errors should be thrown for him failing later in the test.

            if (!CheckRAR(rt.bacnetInPacket, 0, 0, deviceObjectId, PROPERTY_ID.PROP_OBJECT_NAME)) return;
            // CheckRAR takes the result index and then the property index, both in request order.
            // For example, (1, 2) is the third property of the second object.
            if (!CheckRAR(rt.bacnetInPacket, 0, 1, deviceObjectId, PROPERTY_ID.PROP_OBJECT_TYPE)) return;
            if (!CheckRAR(rt.bacnetInPacket, 0, 2, deviceObjectId, PROPERTY_ID.PROP_OBJECT_IDENTIFIER)) return;
            if (!CheckRAR(rt.bacnetInPacket, 1, 0, ncObjectID, PROPERTY_ID.PROP_OBJECT_NAME)) return;
            if (!CheckRAR(rt.bacnetInPacket, 1, 1, ncObjectID, PROPERTY_ID.PROP_OBJECT_TYPE)) return;
            if (!CheckRAR(rt.bacnetInPacket, 1, 2, ncObjectID, PROPERTY_ID.PROP_OBJECT_IDENTIFIER)) return;

            MarkDiagnosticSuccess();
        }



    }
}
