/*
 * Checks a device's answers to ReadRange in two diagnostics. TupleList lets the protected table of
 * object-type and list-property pairs be written as a collection initializer. The first diagnostic
 * walks that table: for each row whose object type exists on the device it picks an object,
 * confirms the property exists with ReadProperty unless the object is a trend log, trend log
 * multiple or event log, then issues ReadRange and grades the reply. The second, derived class
 * replaces Execute and ReadRanges Object_Name on one object of each supported type, expecting a
 * not-a-list or not-an-array error. In both, an anyErrors flag decides whether success is marked
 * at the end.
 */
using System;
using System.Collections.Generic;
using GUILibrary;
using BACnetLibrary;
using BACnetLibrary.Protocol;
using DiagnosticSupport;
using BaseLibrary;
using Reporters;

namespace Diagnostics
{
    /// <summary>
    /// The two-argument Add overload is what a braced pair such as {type, property} calls inside a
    /// collection initializer, wrapping it in a Tuple.
    /// </summary>
    public class TupleList<T1, T2> : List<Tuple<T1, T2>>
    {
        public void Add(T1 item, T2 item2)
        {
            Add(new Tuple<T1, T2>(item, item2));
        }
    }


    public class BC_9_21_1_1_ReadRange_All_Items_in_the_List : DiagnosticSupport.DiagnosticNew
    {
        /// <summary>
        /// Each row is tested on its own, so a type that appears several times, such as
        /// OBJECT_DEVICE with eight rows, leads to several separate reads. Protected, so the
        /// derived diagnostic inherits it, though its Execute does not read it.
        /// </summary>
        protected TupleList<BACnetEnums.OBJECT_TYPE, PROPERTY_ID> objectPropertyList_ListProperties_Non_Array_of_Lists =
            new TupleList<BACnetEnums.OBJECT_TYPE, PROPERTY_ID>
            {
                {BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE ,PROPERTY_ID.PROP_VT_CLASSES_SUPPORTED},
                {BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE ,PROPERTY_ID.PROP_ACTIVE_VT_SESSIONS},
                {BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE ,PROPERTY_ID.PROP_TIME_SYNCHRONIZATION_RECIPIENTS},
                {BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE ,PROPERTY_ID.PROP_DEVICE_ADDRESS_BINDING},
                {BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE ,PROPERTY_ID.PROP_ACTIVE_COV_SUBSCRIPTIONS},
                {BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE ,PROPERTY_ID.PROP_RESTART_NOTIFICATION_RECIPIENTS},
                {BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE ,PROPERTY_ID.PROP_UTC_TIME_SYNCHRONIZATION_RECIPIENTS},
                {BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE ,PROPERTY_ID.PROP_ACTIVE_COV_MULTIPLE_SUBSCRIPTIONS},
                {BACnetEnums.OBJECT_TYPE.OBJECT_LIFE_SAFETY_POINT ,PROPERTY_ID.PROP_ACCEPTED_MODES},
                {BACnetEnums.OBJECT_TYPE.OBJECT_LIFE_SAFETY_POINT ,PROPERTY_ID.PROP_LIFE_SAFETY_ALARM_VALUES},
                {BACnetEnums.OBJECT_TYPE.OBJECT_LIFE_SAFETY_POINT ,PROPERTY_ID.PROP_ALARM_VALUES},
                {BACnetEnums.OBJECT_TYPE.OBJECT_LIFE_SAFETY_POINT ,PROPERTY_ID.PROP_FAULT_VALUES},
                {BACnetEnums.OBJECT_TYPE.OBJECT_LIFE_SAFETY_POINT ,PROPERTY_ID.PROP_MEMBER_OF},
                {BACnetEnums.OBJECT_TYPE.OBJECT_LIFE_SAFETY_ZONE ,PROPERTY_ID.PROP_ACCEPTED_MODES},
                {BACnetEnums.OBJECT_TYPE.OBJECT_LIFE_SAFETY_ZONE ,PROPERTY_ID.PROP_LIFE_SAFETY_ALARM_VALUES},
                {BACnetEnums.OBJECT_TYPE.OBJECT_LIFE_SAFETY_ZONE ,PROPERTY_ID.PROP_ALARM_VALUES},
                {BACnetEnums.OBJECT_TYPE.OBJECT_LIFE_SAFETY_ZONE ,PROPERTY_ID.PROP_FAULT_VALUES},
                {BACnetEnums.OBJECT_TYPE.OBJECT_LIFE_SAFETY_ZONE ,PROPERTY_ID.PROP_ZONE_MEMBERS},
                {BACnetEnums.OBJECT_TYPE.OBJECT_LIFE_SAFETY_ZONE ,PROPERTY_ID.PROP_MEMBER_OF},
                {BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_INPUT ,PROPERTY_ID.PROP_ALARM_VALUES},
                {BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_INPUT ,PROPERTY_ID.PROP_FAULT_VALUES},
                {BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_VALUE ,PROPERTY_ID.PROP_ALARM_VALUES},
                {BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_VALUE ,PROPERTY_ID.PROP_FAULT_VALUES},
                {BACnetEnums.OBJECT_TYPE.OBJECT_NOTIFICATION_CLASS ,PROPERTY_ID.PROP_RECIPIENT_LIST},
                {BACnetEnums.OBJECT_TYPE.OBJECT_SCHEDULE ,PROPERTY_ID.PROP_LIST_OF_OBJECT_PROPERTY_REFERENCES},
                {BACnetEnums.OBJECT_TYPE.OBJECT_TRENDLOG ,PROPERTY_ID.PROP_LOG_BUFFER},
                {BACnetEnums.OBJECT_TYPE.OBJECT_ACCESS_DOOR ,PROPERTY_ID.PROP_MASKED_ALARM_VALUES},
                {BACnetEnums.OBJECT_TYPE.OBJECT_ACCESS_DOOR ,PROPERTY_ID.PROP_ALARM_VALUES},
                {BACnetEnums.OBJECT_TYPE.OBJECT_ACCESS_DOOR ,PROPERTY_ID.PROP_FAULT_VALUES},
                {BACnetEnums.OBJECT_TYPE.OBJECT_EVENT_LOG ,PROPERTY_ID.PROP_LOG_BUFFER},
                {BACnetEnums.OBJECT_TYPE.OBJECT_TRENDLOG_MULTIPLE ,PROPERTY_ID.PROP_LOG_BUFFER},
                {BACnetEnums.OBJECT_TYPE.OBJECT_ACCESS_POINT ,PROPERTY_ID.PROP_FAILED_ATTEMPT_EVENTS},
                {BACnetEnums.OBJECT_TYPE.OBJECT_ACCESS_POINT ,PROPERTY_ID.PROP_ACCESS_ALARM_EVENTS},
                {BACnetEnums.OBJECT_TYPE.OBJECT_ACCESS_POINT ,PROPERTY_ID.PROP_ACCESS_TRANSACTION_EVENTS},
                {BACnetEnums.OBJECT_TYPE.OBJECT_ACCESS_ZONE ,PROPERTY_ID.PROP_CREDENTIALS_IN_ZONE},
                {BACnetEnums.OBJECT_TYPE.OBJECT_ACCESS_ZONE ,PROPERTY_ID.PROP_ENTRY_POINTS},
                {BACnetEnums.OBJECT_TYPE.OBJECT_ACCESS_ZONE ,PROPERTY_ID.PROP_EXIT_POINTS},
                {BACnetEnums.OBJECT_TYPE.OBJECT_ACCESS_ZONE ,PROPERTY_ID.PROP_ALARM_VALUES},
                {BACnetEnums.OBJECT_TYPE.OBJECT_ACCESS_USER ,PROPERTY_ID.PROP_MEMBERS},
                {BACnetEnums.OBJECT_TYPE.OBJECT_ACCESS_USER ,PROPERTY_ID.PROP_MEMBER_OF},
                {BACnetEnums.OBJECT_TYPE.OBJECT_ACCESS_USER ,PROPERTY_ID.PROP_CREDENTIALS},
                {BACnetEnums.OBJECT_TYPE.OBJECT_ACCESS_CREDENTIAL ,PROPERTY_ID.PROP_REASON_FOR_DISABLE},
                {BACnetEnums.OBJECT_TYPE.OBJECT_ACCESS_CREDENTIAL ,PROPERTY_ID.PROP_AUTHORIZATION_EXEMPTIONS},
                {BACnetEnums.OBJECT_TYPE.OBJECT_NETWORK_SECURITY ,PROPERTY_ID.PROP_SUPPORTED_SECURITY_ALGORITHMS},
                {BACnetEnums.OBJECT_TYPE.OBJECT_GLOBAL_GROUP ,PROPERTY_ID.PROP_COVU_RECIPIENTS},
                {BACnetEnums.OBJECT_TYPE.OBJECT_NOTIFICATION_FORWARDER ,PROPERTY_ID.PROP_RECIPIENT_LIST},
                {BACnetEnums.OBJECT_TYPE.OBJECT_NOTIFICATION_FORWARDER ,PROPERTY_ID.PROP_SUBSCRIBED_RECIPIENTS},
                {BACnetEnums.OBJECT_TYPE.OBJECT_NETWORK_PORT ,PROPERTY_ID.PROP_BBMD_BROADCAST_DISTRIBUTION_TABLE},
                {BACnetEnums.OBJECT_TYPE.OBJECT_NETWORK_PORT ,PROPERTY_ID.PROP_BBMD_FOREIGN_DEVICE_TABLE},
                {BACnetEnums.OBJECT_TYPE.OBJECT_NETWORK_PORT ,PROPERTY_ID.PROP_MANUAL_SLAVE_ADDRESS_BINDING},
                {BACnetEnums.OBJECT_TYPE.OBJECT_NETWORK_PORT ,PROPERTY_ID.PROP_SLAVE_ADDRESS_BINDING},
                {BACnetEnums.OBJECT_TYPE.OBJECT_NETWORK_PORT ,PROPERTY_ID.PROP_VIRTUAL_MAC_ADDRESS_TABLE},
                {BACnetEnums.OBJECT_TYPE.OBJECT_NETWORK_PORT ,PROPERTY_ID.PROP_ROUTING_TABLE},
                {BACnetEnums.OBJECT_TYPE.OBJECT_TIMER ,PROPERTY_ID.PROP_LIST_OF_OBJECT_PROPERTY_REFERENCES},
                {BACnetEnums.OBJECT_TYPE.OBJECT_TIMER ,PROPERTY_ID.PROP_ALARM_VALUES},
                {BACnetEnums.OBJECT_TYPE.OBJECT_ELEVATOR_GROUP ,PROPERTY_ID.PROP_LANDING_CALLS},
                {BACnetEnums.OBJECT_TYPE.OBJECT_LIFT ,PROPERTY_ID.PROP_FAULT_SIGNALS},
                {BACnetEnums.OBJECT_TYPE.OBJECT_ESCALATOR ,PROPERTY_ID.PROP_FAULT_SIGNALS},
                {BACnetEnums.OBJECT_TYPE.OBJECT_CALENDAR ,PROPERTY_ID.PROP_DATE_LIST}
            };



        public BC_9_21_1_1_ReadRange_All_Items_in_the_List(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            // Execute below only issues reads, matching the non-write flag.
            isWriteDiagnostic = false;

            isDeveloperOnly = false;

            requiresDeviceObject = true;

            approximateDurationSeconds = 2;

        }


        protected override void Execute()
        {
            bool anyErrors = false;



            // The revision value is not used here; rpserviceSupported is kept to judge Reject and
            // Read_Access_Denied replies later.
            ConfirmProtocolRevisionRead();
            bool rpserviceSupported = ConfirmProtocolServiceSupported(APDUConfirmedService.CONFIRMED_SERVICE.READ_RANGE);



            CandidateBuilder cb = new CandidateBuilder(device);

            // Candidates are drawn from every object of the device; rows are matched to them by
            // object type.
            cb.AddAllObjects();

            // Rows are visited in table order, and their outcomes meet only in the anyErrors flag.
            foreach (Tuple<BACnetEnums.OBJECT_TYPE, PROPERTY_ID> tuple in objectPropertyList_ListProperties_Non_Array_of_Lists)
            {
                BACnetObject obj = cb.FindFirstSuitableObject(tuple.Item1);
                // No object of this type on the device: the row is skipped with no mark and does
                // not count as an error.
                if (obj == null)
                {
                    continue;
                }

                // Each row runs in its own try, so an exception on one object does not stop the
                // remaining rows.
                try
                {

                    bool doTest = true;

                    // The log step depth is reset for each row, so steps left open by a previous
                    // row do not carry over.
                    Diagnostic.LogStepReset();
                    Diagnostic.LogStepIn();
                    Diagnostic.Log(string.Format("Doing a ReadProperty for {0}.{1} to check that it exists", obj, tuple.Item2));


                    RespType resp;

                    // Trend log, trend log multiple and event log objects skip the existence check
                    // and always go on to ReadRange.
                    if (obj.propObjectID.objectID.objectType != BACnetEnums.OBJECT_TYPE.OBJECT_TRENDLOG && obj.propObjectID.objectID.objectType != BACnetEnums.OBJECT_TYPE.OBJECT_TRENDLOG_MULTIPLE && obj.propObjectID.objectID.objectType != BACnetEnums.OBJECT_TYPE.OBJECT_EVENT_LOG)
                    {
                        //do a ReadProperty on prop
                        resp = obj.ReadPropertyResp(tuple.Item2, -1);
                        // Unknown_Property means the object lacks this property, so the row is
                        // dropped quietly; any other error fails the row. Either way doTest turns
                        // false and ReadRange is not sent. A non-error reply keeps doTest true.
                        if (resp is RespTypeError)
                        {

                            string errorMessage;
                            if (!resp.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.UNKNOWN_PROPERTY, out errorMessage))
                            {
                                MarkDiagnosticFailed(string.Format("tpde01294 - For ReadProperty {0}.{1}, error: {2}", obj, tuple.Item2, resp));
                                anyErrors = true;
                            }
                            doTest = false;

                        }
                    }
                    else
                    {
                        doTest = true;
                    }


                    if (doTest)
                    {
                        //do the test
                        Diagnostic.LogStepIn();
                        Diagnostic.Log(string.Format("Attempting to ReadRange of {0}.{1}", obj, tuple.Item2));


                        //do a ReadRange on prop
                        resp = obj.ReadRange(tuple.Item2, null, true, true);

                        if (resp is RespTypeRejectPDU)
                        {
                            // A Reject of Unrecognized_Service while the device claims ReadRange
                            // support is noted and the pair is marked ignored; a Reject with any
                            // other reason, or when support is not claimed, passes with no mark.
                            if (((resp as RespTypeRejectPDU)._rejectReason == APDURejectPDU.REJECT_REASON.UNRECOGNIZED_SERVICE) && rpserviceSupported)
                            {
                                MarkDiagnosticNote("tpde01295 - Reject response indicates Service not supported, and since Protocol Services Supported indicates otherwise,");
                                MarkDiagnosticIgnore(
                                    "we assume the Service is not supported only for " + Diagnostic.cm_ObjectPropertyPair(obj, tuple.Item2, -1));
                            }

                            // Balances the LogStepIn made before the ReadRange, since continue
                            // skips the LogStepOut at the end of this block.
                            Diagnostic.LogStepOut();
                            continue;

                        }
                        else if (resp is RespTypeError)
                        {
                            // Read_Access_Denied with class Property is only advised against, not
                            // failed, when the device claims ReadRange support; every other error,
                            // and this one when support is not claimed, fails the row.
                            if (rpserviceSupported && resp.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.READ_ACCESS_DENIED))
                            {
                                MarkDiagnosticNotBTLrecommended(string.Format("tpde01708 - Although the error [{0}] when attempting ReadRange of [{1}] is acceptable, since this device supports ReadRange service for other properties, we recommend doing the same for this property",resp,Diagnostic.cm_ObjectPropertyPair(obj,tuple.Item2,-1)));
                                
                            }
                            else
                            {
                                
                                MarkDiagnosticFailed(string.Format("tpde01296 - Test Fails. For ReadRange {0}.{1}, received an error [{2}]", obj, tuple.Item2, resp));
                                // Second line of the same failure, listing the acceptable
                                // responses.
                                MarkDiagnosticFailed(string.Format("            Unrecognized_Service or Unknown_Property would have been acceptable.", obj, tuple.Item2, resp));
                                anyErrors = true;
                            }
                            

                        }
                        else
                        {
                            // Any reply that is neither Reject nor Error is accepted without
                            // looking at its content.
                            Diagnostic.LogStepIn();
                            Diagnostic.Log("Received acceptable response: " + resp);
                            Diagnostic.LogStepOut();
                        }

                        Diagnostic.LogStepOut();

                    }

                }
                catch (Exception exc)
                {
                    // An exception closes one log step, is reported, and the loop goes on with the
                    // next row; anyErrors is left as it was.
                    Diagnostic.LogStepOut();
                    Reports.MessagePanic("m1752", exc);
                }

            }


            // Success needs no row to have failed; when every row was skipped, success is still
            // marked.
            if (!anyErrors) MarkDiagnosticSuccess();

        }


    }


    /// <summary>
    /// Inherits the constructor setup and the table, but its own Execute replaces the base one and
    /// never calls it.
    /// </summary>
    public class BC_9_21_2_2_Attempting_to_ReadRange_a_Property_that_is_not_a_List
        : BC_9_21_1_1_ReadRange_All_Items_in_the_List
    {
        /// <summary>
        /// Sets the same flags as the base constructor, which has already run.
        /// </summary>
        public BC_9_21_2_2_Attempting_to_ReadRange_a_Property_that_is_not_a_List(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            isWriteDiagnostic = false;

            isDeveloperOnly = false;

            requiresDeviceObject = true;

            approximateDurationSeconds = 2;

        }



        protected override void Execute()
        {
            bool anyErrors = false;


            uint protVersion = ConfirmProtocolRevisionRead();

            // Devices reporting a protocol revision below 10 are marked ignored and nothing is
            // sent.
            if (protVersion < 10)
            {
                MarkDiagnosticIgnore("This test if for Protocol Revision 10 and above");
                return;

            }

            // Its result is not used in this method.
            ConfirmProtocolServicesSupportedRead();


            CandidateBuilder cb = new CandidateBuilder(device);

            // One sample object identifier per object type the device supports, so each type is
            // tried once.
            cb.AddOneSampleObjectIDofEachSupportedType();

            foreach (BACnetDatatypeObjectIdentifier oi in cb.candidateObjectIDlist)
            {
                BACnetObject inst = BACnetObject.Factory(device, oi);
                // A null instance throws ProgrammingException before the try below, so it is not
                // caught there and ends Execute.
                if (inst == null)
                {
                    throw new ProgrammingException("m2284");
                }


                try
                {

                    Diagnostic.Log(string.Format("Now attempting to ReadRange {0}.{1}.", inst, PROPERTY_ID.PROP_OBJECT_NAME));
                    // Object_Name holds a single value, not a list, so the device is expected to
                    // refuse ReadRange on it.
                    RespType resp = inst.ReadRange(PROPERTY_ID.PROP_OBJECT_NAME, null, true, false);

                    if (resp is RespTypeRejectPDU)
                    {
                        // MessageTodo is raised on every Reject; Unrecognized_Service is then
                        // accepted and logged, while any other reject reason fails.
                        Reports.MessageTodo("m2285 - this case is not acceptable per 135.1, but think it through, and we have good reason to argue for it (partially implemented ReadRange across objects..");

                        if (resp.CheckRejectReason(APDURejectPDU.REJECT_REASON.UNRECOGNIZED_SERVICE))
                        {
                            Diagnostic.LogStepInOnce("Acceptable response: " + resp);
                        }
                        else
                        {
                            MarkDiagnosticFailed("tpde00270 - Unacceptable response: " + Diagnostic.cm_FormatError(resp));
                            anyErrors = true;
                        }

                    }
                    else if (resp.IsErrorPDUthatEquals(MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.PROPERTY_IS_NOT_AN_ARRAY) ||
                            resp.IsErrorPDUthatEquals(MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.PROPERTY_IS_NOT_A_LIST) ||
                            resp.IsErrorPDUthatEquals(MessageTypeApp.ERROR_CLASS.SERVICES, MessageTypeApp.ERROR_CODE.PROPERTY_IS_NOT_A_LIST))
                    {
                        // Reached for an Error of Property/Property_Is_Not_An_Array,
                        // Property/Property_Is_Not_A_List or Services/Property_Is_Not_A_List; any
                        // of the three counts as correct.
                        Diagnostic.LogStepIn();
                        Diagnostic.Log("Received acceptable response: " + resp);
                        Diagnostic.LogStepOut();
                    }
                    else
                    {
                        // Everything else, including a normal value reply, fails; the message
                        // names the two not-a-list forms and the reply received.
                        MarkDiagnosticFailed(string.Format("tpde01694 - For ReadRange {0}.{1}, expected error {2}, or {3}", inst, PROPERTY_ID.PROP_OBJECT_NAME, Diagnostic.cm_FormatError(MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.PROPERTY_IS_NOT_A_LIST), Diagnostic.cm_FormatError(MessageTypeApp.ERROR_CLASS.SERVICES, MessageTypeApp.ERROR_CODE.PROPERTY_IS_NOT_A_LIST)));
                        MarkDiagnosticFailed(string.Format("but got: [{0}]", Diagnostic.cm_FormatError(resp)));
                        anyErrors = true;
                    }

                }
                catch (Exception exc)
                {
                    // An exception is reported and the loop moves to the next object without
                    // setting anyErrors.
                    Reports.MessagePanic("m2302", exc);
                }

            }

            // Success is marked only when no object failed.
            if (!anyErrors) MarkDiagnosticSuccess();
        }
    }
}
