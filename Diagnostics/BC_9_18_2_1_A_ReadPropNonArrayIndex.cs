/*
 * For one sample object of each supported type, tries every non-array property with array index 1
 * through a given confirmed service and expects a Property / Property_is_not_an_Array error.
 * Execute runs ExecuteHelper with ReadProperty, and ExecuteHelper holds the logic for all four
 * services. A CandidateBuilder supplies the object IDs. BACnetObject.Factory and
 * EstablishListOfProperties give each object's properties, and BACnetProperty.Factory lets
 * array-typed ones be skipped. One bFoundProblem flag collects failures over the whole run; it
 * decides the final mark and, with stopOnError, ends the run early.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using BACnetLibrary;
using BACnetErrorClasses = BACnetLibrary.MessageTypeApp.ERROR_CLASS;
using BACnetErrorCodes = BACnetLibrary.MessageTypeApp.ERROR_CODE;
using BaseLibrary;
using BACnetLibrary.DataObjects;
using GUILibrary;
using DiagnosticSupport;
using Reporters;

namespace Diagnostics
{
    public class BC_9_18_2_1_A_ReadPropNonArrayIndex : Diagnostic
    {
        string helpString = "http://www.devicewiki.example/wiki/index.php?title=BC 9.18.2.1";

        public BC_9_18_2_1_A_ReadPropNonArrayIndex(CommChannelBACnet bnm, myTreeNode device)
            : base(bnm, device)
        {
            ConfigureDiagnosticLabels("BC 135.1",
                            "9.18.2.1-A",
                            "Read Non-Array Property with Array Index",
                            helpString);
            // Estimated seconds needed per object under test.
            approximateDurationSecondsPerObject = 2; // estimate time required
        }

        protected override void Execute()
        {
            ExecuteHelper(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY);
        }

        protected void ExecuteHelper(APDUConfirmedService.CONFIRMED_SERVICE serviceToTest)
        {
            // Set on any failure and never cleared, so one bad property fails the whole diagnostic
            // at the end; it is also tested before each property to honour stopOnError.
            bool bFoundProblem = false;

            // Protocol Revision is required for this Diag and is used to tell
            // the number of arguments in an error Packet
            ConfirmProtocolRevisionRead(true);

            string serviceName;

            CandidateBuilder cb = new CandidateBuilder(device);
            cb.AddOneSampleObjectIDofEachSupportedType(this);

            // A true result ends the diagnostic before any request is sent; the count passed is
            // the number of sampled objects, not properties.
            if (CheckDurationPerObject(cb.candidateObjectIDlist.Count)) return;

            LogStepIn();
            foreach (BACnetDatatypeObjectIdentifier objectIDToTest in cb.candidateObjectIDlist)
            {
                // instantiate BACnetObject at this ID, which has been confirmed to be supported by the target
                BACnetObject objectSpecificObject = BACnetObject.Factory(device, objectIDToTest);
                // create a test for each object prop
                string errorMsg;
                // An empty list means this object contributes no requests.
                List<PROPERTY_ID> propsToRead = objectSpecificObject.EstablishListOfProperties(out errorMsg);
                foreach (PROPERTY_ID prop in propsToRead)
                {
                    // The global stop flag is checked before every property, so a user stop takes
                    // effect between requests; it returns without marking any result.
                    if (staticsForBaseLib.stopDiagnosticsAndScans) return;  // break out of tests
                    BACnetProperty bacnetProperty = BACnetProperty.Factory(objectSpecificObject, prop);

                    // An array index is legitimate on array properties, so only non-array
                    // properties are expected to produce the error.
                    if (bacnetProperty is BACnetPropertyTypeArray) continue;

                    // The flag is checked before the next request, so the property that failed
                    // still finishes its own handling and logging first.
                    if (bFoundProblem && stopOnError)
                    {
                        Log("Stopping because 'Settings->Stop Test on Error' option is set");
                        return;
                    }


                    RespType response = null;
                    try
                    {
                        // Every request uses index 1, so the log line reads like "ReadProperty
                        // <objectID>.<property>[1]".
                        int indexToWrite = 1;

                        // This first switch only maps the service to a display name; an
                        // unsupported service throws ProgrammingException, which the catch blocks
                        // below report as a failure.
                        switch (serviceToTest)
                        {
                            case APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY:
                                serviceName = "ReadProperty";
                                break;
                            case APDUConfirmedService.CONFIRMED_SERVICE.READ_PROP_MULTIPLE:
                                serviceName = "ReadPropertyMultiple";
                                break;
                            case APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROPERTY:
                                serviceName = "WriteProperty";
                                break;
                            case APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROP_MULTIPLE:
                                serviceName = "WritePropertyMultiple";
                                break;
                            default:
                                throw new ProgrammingException("m2672 - " + serviceToTest.ToString());
                        }
                        // Since we're expecting a failed result to this read, we can allow all of the logging to be "internal".
                        Log(String.Format("{2} {0}.{1}[{3}]", objectIDToTest, prop, serviceName, indexToWrite));

                        // The write cases send a dummy value from GetDummyDatatypeForWrite, with
                        // arrayIndex set to 1, so only the index makes the request wrong.
                        switch (serviceToTest)
                        {
                            case APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY:
                                response = objectSpecificObject.ReadPropertyResp(prop,
                                                                    indexToWrite, true, false);
                                break;
                            case APDUConfirmedService.CONFIRMED_SERVICE.READ_PROP_MULTIPLE:
                                response = objectSpecificObject.ReadPropertyMultipleResp(prop,
                                                                    indexToWrite,
                                                                    true,
                                                                    false);
                                break;
                            case APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROPERTY:
                                response = objectSpecificObject.WritePropertyResp(prop,
                                        bacnetProperty.GetDummyDatatypeForWrite(), false, true, null, arrayIndex: indexToWrite);
                                break;
                            case APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROP_MULTIPLE:
                                response = objectSpecificObject.WritePropertyMultipleResp(prop,
                                            bacnetProperty.GetDummyDatatypeForWrite(),
                                            false, true, null, arrayIndex: indexToWrite);
                                break;
                            default:
                                throw new ProgrammingException("m1839 - " + serviceToTest.ToString());
                        }



                        switch (serviceToTest)
                        {
                            case APDUConfirmedService.CONFIRMED_SERVICE.READ_PROP_MULTIPLE:
                                // With ReadPropertyMultiple the error comes back inside the
                                // complex ack's read-access result rather than as an Error PDU, so
                                // the object ID and the first result's error are checked there.
                                if (response is RespTypeComplexAck)
                                {
                                    RespTypeComplexAck r = response as RespTypeComplexAck;
                                    if (r.readAccessResult != null)
                                    {
                                        // Exactly one object was requested, so any other count is
                                        // treated as a programming error; the throw is handled by
                                        // the generic catch below.
                                        if (r.readAccessResult.results.Count() != 1)
                                        {
                                            // we demand 1, because we asked about exactly one object
                                            throw new ProgrammingException("m1923");
                                        }
                                        ReadAccessResult obj = r.readAccessResult.results[0];
                                        // After marking the failure, continue moves on to the next
                                        // property of the same object.
                                        if (!obj.objectIdentifier.Equals(objectIDToTest))
                                        {
                                            MarkDiagnosticFailed(String.Format("tpde01594 - Unexpected Object ID returned in the ReadAccessResult, expecting [{0}] but received [{1}]", objectIDToTest, obj.objectIdentifier));
                                            bFoundProblem = true;
                                            continue;
                                        }
                                        else if (obj.listOfResults[0].error==null)
                                        {
                                            MarkDiagnosticFailed(String.Format("tpde01556 - Expected Error {0} is missing when reading {1}, using {2} with an ArrayIndex, received [{3}]",
                                                Diagnostic.cm_FormatError(BACnetErrorClasses.ERROR_CLASS_PROPERTY, BACnetErrorCodes.ERROR_CODE_PROPERTY_IS_NOT_AN_ARRAY),
                                                Diagnostic.cm_ObjectPropertyPair(objectIDToTest, prop,-1),
                                                serviceName,
                                                response));
                                            bFoundProblem = true;
                                            continue;
                                        }
                                        else
                                        {
                                            try
                                            {
                                            // Both the class and the code must match; a mismatch
                                            // marks a failure, and the try/catch around it
                                            // rethrows unchanged so the outer handlers still see
                                            // any exception.
                                            if (obj.listOfResults[0].error.errorClass != BACnetErrorClasses.ERROR_CLASS_PROPERTY ||
                                                obj.listOfResults[0].error.errorCode != BACnetErrorCodes.ERROR_CODE_PROPERTY_IS_NOT_AN_ARRAY)
                                            {
                                                MarkDiagnosticFailed(String.Format("tpde01595 - {3} {0}.{1}[1], Expecting an Error PDU (Property/Property_is_not_an_Array), but received: {2}", objectIDToTest, prop, Diagnostic.cm_FormatError(obj.listOfResults[0].error.errorClass, obj.listOfResults[0].error.errorCode),serviceName));
                                                bFoundProblem = true;
                                            }
                                            }
                                            catch (Exception)
                                            {
                                                throw;
                                            }
                                        }
                                    }
                                }
                                break;
                            case APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY:
                            case APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROPERTY:
                                // ReadProperty and WriteProperty expect a plain Error PDU; any
                                // other response type fails in the else branch below.
                                if (response is RespTypeErrorPDU)
                                {
                                    if (response.CheckErrorPDU(BACnetErrorClasses.ERROR_CLASS_PROPERTY, BACnetErrorCodes.ERROR_CODE_PROPERTY_IS_NOT_AN_ARRAY))
                                    {
                                        // expected happy case
                                    }
                                    else
                                    {
                                        // Writes also accept WRITE_ACCESS_DENIED; the continue
                                        // there skips to the next property, while the break only
                                        // leaves this inner switch and falls through to the checks
                                        // below.
                                        switch (serviceToTest)
                                        {
                                            case APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROPERTY:
                                            case APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROP_MULTIPLE:
                                                if (response.CheckErrorPDU(BACnetErrorClasses.ERROR_CLASS_PROPERTY, BACnetErrorCodes.ERROR_CODE_WRITE_ACCESS_DENIED))
                                                {
                                                    // expected happy case
                                                    continue;
                                                }
                                                break;
                                        }

                                        // For LOG_BUFFER under a read service, READ_ACCESS_DENIED
                                        // is also accepted, and the break leaves the outer switch,
                                        // skipping the generic failure below; for example, an
                                        // Object/Unknown_Object error here only sets bFoundProblem
                                        // and logs no message.
                                        if (prop == PROPERTY_ID.PROP_LOG_BUFFER)
                                        {
                                            if (serviceToTest == APDUConfirmedService.CONFIRMED_SERVICE.READ_PROP_MULTIPLE ||
                                                serviceToTest == APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY)
                                            {
                                                if (response.CheckErrorPDU(BACnetErrorClasses.ERROR_CLASS_PROPERTY, BACnetErrorCodes.ERROR_CODE_READ_ACCESS_DENIED))
                                                {
                                                    // expected happy case
                                                }
                                                else
                                                {
                                                    bFoundProblem = true;
                                                }
                                                break;
                                            }
                                        }

                                        // in all cases where we didn't hit a check, log a failure
                                        MarkDiagnosticFailed(String.Format("tpde00645 - {3} {0}.{1}[1], Expecting an Error PDU (Property/Property_is_not_an_Array), but received: {2}", objectIDToTest, prop, response, serviceName));
                                        bFoundProblem = true;
                                    }
                                }
                                else
                                {
                                    MarkDiagnosticFailed(String.Format("tpde01479 - {3} {0}.{1}[1], Expecting an Error PDU (Property/Property_is_not_an_Array), but received: {2}", objectIDToTest, prop, response, serviceName));
                                    bFoundProblem = true;
                                }
                                break;
                        } // switch on ex.serviceToTest - find if we're expecting an error PDU

                    }
                    catch (BaseLibrary.ProtocolException)
                    {
                        // Each catch covers a single property, so the loop goes on to the next
                        // property after recording the failure; unexpected exceptions are also
                        // passed to Reports.MessagePanic with their text.
                        MarkDiagnosticFailed(Diagnostic.cm_GenError("tpde01596","Error attempting " + String.Format("{0}",serviceToTest) + " on", objectSpecificObject, prop));
                        bFoundProblem = true;
                    }
                    catch (System.TimeoutException)
                    {
                        MarkDiagnosticFailed(Diagnostic.cm_GenError("tpde01597","Timeout attempting " + String.Format("{0}",serviceToTest) + " on", objectSpecificObject, prop));
                        bFoundProblem = true;
                    }
                    catch (Exception ex)
                    {
                        string s = String.Format("{0} - Exception {1}", Diagnostic.cm_GenError("tpde01598","Error reading", objectSpecificObject, prop),ex);
                        MarkDiagnosticFailed(s);
                        Reports.MessagePanic("m1924 - " + s);
                        bFoundProblem = true;
                    }
                }
            } // foreach objectID
            LogStepOut();
            // Individual failures were already marked with messages above, so a failed run makes
            // one more MarkDiagnosticFailed call with no message.
            if (!bFoundProblem)
            {
                MarkDiagnosticSuccess();
            }
            else
            {
                MarkDiagnosticFailed();
            }
        } // Execute
    }
}
