/*
 * Runs a write-based check over the device's objects that carry Out_Of_Service. For each candidate
 * object it saves Present_Value and Reliability, sets Out_Of_Service true, and confirms that the
 * Status_Flags out-of-service bit follows. It then writes a spread of Present_Value values and
 * reads each one back, exercises Reliability against the Status_Flags fault bit, and finally
 * clears Out_Of_Service and checks again. Execute drives the loop, and each helper returns false
 * after marking the diagnostic failed or skipped. Execute folds those results into one foundFail
 * flag shared by all objects, and it calls RestoreProperties in a finally block for every object
 * it builds.
 */
namespace Diagnostics
{
    using DiagnosticSupport;
    using DiagnosticSupport.Dashboard;
    using BACnetLibrary;
    using GUILibrary;
    using Reporters;
    using System;
    using System.Linq;
    using System.Windows.Forms;

    /// <summary>
    /// BC Tests 7-3-1-11 Out_Of_Service Propertytests Tests 7 Mar 2016 ASHRAE Standard 135-2016
    /// </summary>
    public class BC_7_3_1_1_Out_Of_Service_comma_Status_Flags_comma_and_Reliability_Tests : DiagnosticNew
    {
        /// <summary>
        /// Flags the diagnostic as one that writes to the device and needs the device object. It
        /// also sets rough per-object durations in seconds, with a separate, larger figure for
        /// MSTP.
        /// </summary>
        public BC_7_3_1_1_Out_Of_Service_comma_Status_Flags_comma_and_Reliability_Tests(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            this.isWriteDiagnostic = true;
            requiresDeviceObject = true;
            approximateDurationSecondsPerObject = 2;
            approximateDurationSecondsPerObjectMSTP = 8;
        }

        /// <summary>
        /// Writes one value to Present_Value and reads it back for comparison. A null value counts
        /// as a pass, so a range point the object cannot supply simply drops out. A
        /// Value_Out_Of_Range error also passes, but without a read-back. Every other outcome
        /// returns false only after MarkDiagnosticFailed.
        /// </summary>
        private bool WritePV(BACnetObject testObject, BACnetDatatype value)
        {
            if (value == null)
                return true;
            using (new LogStep())
            {
                Diagnostic.Log(String.Format("Writing {0}.{1} <- {2}", testObject, PROPERTY_ID.PROP_PRESENT_VALUE, value), Diagnostic.verboseLogOnly);
                RespType responseWritePV = testObject.WritePresentValue(value, 1, true, true, 3);
                // Only the Property/Value_Out_Of_Range error class and code pair is excused; any
                // other error response fails this write.
                if (responseWritePV is RespTypeError)
                {
                    Reports.MessageTodo("We are going to tolerate any out-of-range errors, for now. One day, we will 'discover limits' and also deal with epics");
                    string errorReason;
                    if (responseWritePV.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.ERROR_CLASS_PROPERTY, MessageTypeApp.ERROR_CODE.ERROR_CODE_VALUE_OUT_OF_RANGE, out errorReason))
                    {
                        Diagnostic.Log(String.Format("Value-out-of-range error is tolerated for this test"), Diagnostic.verboseLogOnly);
                        return true;
                    }
                    MarkDiagnosticFailed("tpde01529 - Attempting to write {0}.{1} <- {2} failed with [{3}] response", testObject, PROPERTY_ID.PROP_PRESENT_VALUE, value, responseWritePV);
                    return false;
                }
                Diagnostic.Log(String.Format("Reading back and confirming"), Diagnostic.verboseLogOnly);
                BACnetDatatype valueReadBack = testObject.ReadPresentValue();
                // The read-back must equal the written value exactly. A device that silently
                // clamps or rounds the value, instead of rejecting it with Value_Out_Of_Range,
                // fails here.
                if (!valueReadBack.Equals(value))
                {
                    Reports.MessageTodo("m1973 - Implement a test where we try write value greater than MSI/MSO/MSV max size... (if this can be determined (e.g length of state_text array?", Reporters.ReleaseTarget.V2_RELEASE);
                    MarkDiagnosticFailed("tpde01530 - Returned value {0}.{1}=[{2}] does not match written value [{3}] (Hint: Did you overlook responding with a VALUE_OUT_OF_RANGE to an earlier write?)", testObject, PROPERTY_ID.PROP_PRESENT_VALUE, valueReadBack, value);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sets Out_Of_Service to condition, reads it back, then checks that the Status_Flags
        /// out-of-service bit equals condition. Command, Load_Control, Calendar and File objects
        /// return true without any write. A rejected write marks the test skipped but still returns
        /// false, so Execute folds it into foundFail like a failure.
        /// </summary>
        private bool ValidateOutOfService(BACnetObject testObject, bool condition)
        {
            if (testObject.propObjectID.objectID.objectType == BACnetEnums.OBJECT_TYPE.OBJECT_COMMAND
             || testObject.propObjectID.objectID.objectType == BACnetEnums.OBJECT_TYPE.OBJECT_LOAD_CONTROL
             || testObject.propObjectID.objectID.objectType == BACnetEnums.OBJECT_TYPE.OBJECT_CALENDAR
             || testObject.propObjectID.objectID.objectType == BACnetEnums.OBJECT_TYPE.OBJECT_FILE
            )
                return true;

            using (new LogStep())
            {
                Diagnostic.Log(Diagnostic.cm_WriteTextObjectPropertyValue("Writing", testObject, PROPERTY_ID.PROP_OUT_OF_SERVICE, condition));
                if (!testObject.WriteProperty(PROPERTY_ID.PROP_OUT_OF_SERVICE, condition))
                {
                    MarkDiagnosticSkippingTest("tpde01229 - Could not set Property {0}, cannot complete this test. Skipping test.", Diagnostic.cm_ObjectPropertyValueWrite(testObject, PROPERTY_ID.PROP_OUT_OF_SERVICE, condition));
                    return false;
                }
                Diagnostic.Log(String.Format("Reading back {0} Property and ensuring it is {1}", Diagnostic.cm_ObjectPropertyPair(testObject, PROPERTY_ID.PROP_OUT_OF_SERVICE), condition));
                // The read-back must match condition; writing true and reading false fails before
                // Status_Flags is looked at.
                bool value = testObject.ReadPropertyBool(PROPERTY_ID.PROP_OUT_OF_SERVICE);
                if (value != condition)
                {
                    MarkDiagnosticFailed("tpde01531 - {0} is not set to {1}, test fails.", Diagnostic.cm_ObjectPropertyValue(testObject, PROPERTY_ID.PROP_OUT_OF_SERVICE, value), condition);
                    return false;
                }
                Diagnostic.LogStepInOnce(Diagnostic.cm_ReadValue("Successful read", testObject, PROPERTY_ID.PROP_OUT_OF_SERVICE, value));
                Diagnostic.Log(String.Format("{0} is as expected.", Diagnostic.cm_ObjectPropertyValue(testObject, PROPERTY_ID.PROP_OUT_OF_SERVICE, value)));

                Diagnostic.Log(String.Format("Reading Status_Flags Property and ensuring they are [?,False,?,{0}]", condition ? "True" : "False"));
                BACnetStatusFlags valueReadBack = testObject.ReadBACnetData(PROPERTY_ID.PROP_STATUS_FLAGS) as BACnetStatusFlags;
                Diagnostic.Log(String.Format("Reading {0}.", Diagnostic.cm_ObjectPropertyValue(testObject, PROPERTY_ID.PROP_STATUS_FLAGS, valueReadBack)));
                // Only the outOfService member of Status_Flags is compared; the other positions
                // shown as "?" or False in the log are not checked.
                if (valueReadBack.outOfService != condition)
                {
                    MarkDiagnosticFailed("tpde01532 - {0} Status_Flags [{1}] Out_of_Service not found to be [{2}]. Test fails.", testObject, valueReadBack, condition);
                    return false;
                }
                Diagnostic.Log("All good " + Diagnostic.cm_ObjectPropertyValue(testObject, PROPERTY_ID.PROP_STATUS_FLAGS, valueReadBack));
            }
            return true;
        }

        /// <summary>
        /// Reads Reliability and requires it to equal expectedReliability. It then requires the
        /// Status_Flags fault bit to be set exactly when the expected value is anything other than
        /// No_Fault_Detected. A read that does not yield a BACnetPropertyReliability counts as a
        /// pass, so objects without the property are not failed here.
        /// </summary>
        private bool ConfirmReliabilityState(BACnetObject testObject, BACnetPropertyReliability.RELIABILITY expectedReliability)
        {
            BACnetPropertyReliability valueReadBack = (testObject.ReadProperty(PROPERTY_ID.PROP_RELIABILITY) as BACnetPropertyReliability);
            if (valueReadBack == null)
            {
                Diagnostic.Log(String.Format("Assuming Object {0} is not supported, moving on.", Diagnostic.cm_ObjectPropertyPair(testObject, PROPERTY_ID.PROP_RELIABILITY)));
                return true;
            }
            // Compares the enumeration by integer value, so any Reliability other than the
            // expected one fails.
            if (valueReadBack.ToInt() != (int)expectedReliability)
            {
                MarkDiagnosticFailed("tpde01535 - {0} is not {1}. Test fails.", Diagnostic.cm_ObjectPropertyValue(testObject, valueReadBack), expectedReliability);
                return false;
            }
            // Example: expected Open_Loop gives reliabilityWasSet true, so the fault bit must read
            // true. Expected No_Fault_Detected gives false, so the fault bit must be clear.
            bool reliabilityWasSet = (expectedReliability != BACnetPropertyReliability.RELIABILITY.RELIABLE_NO_FAULT_DETECTED);
            Diagnostic.Log(String.Format("Reading Status_Flags Property and ensuring they are [{0}],?,?,?", reliabilityWasSet));
            BACnetStatusFlags valueStatusReadBack = testObject.ReadBACnetData(PROPERTY_ID.PROP_STATUS_FLAGS) as BACnetStatusFlags;
            if (valueStatusReadBack.fault != reliabilityWasSet)
            {
                MarkDiagnosticFailed("tpde01536 - {0} Status_Flags [{1}] Fault not set to [{2}]. Test fails.", testObject, valueStatusReadBack, reliabilityWasSet);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Probes Reliability, confirms it reports no fault, then tries writing Open_Loop. If the
        /// write is denied, the value must stay No_Fault_Detected. If the write is accepted,
        /// Open_Loop and the fault bit must show, and No_Fault_Detected is then written back and
        /// confirmed. An Unknown_Property error on the first read ends the check with a pass.
        /// </summary>
        private bool SanityCheckReliability(BACnetObject testObject)
        {
            using (new LogStep())
            {
                Diagnostic.Log("Reading RELIABILITY to see if it has been implemented");
                string errorReason;
                // Uses a 5000 ms response timeout for this probe read, longer than the default
                // call form.
                RespType responseReliability = testObject.ReadPropertyResp(PROPERTY_ID.PROP_RELIABILITY, responseTimeoutMs: 5000);
                if (responseReliability.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.ERROR_CLASS_PROPERTY, MessageTypeApp.ERROR_CODE.ERROR_CODE_UNKNOWN_PROPERTY, out errorReason))
                {
                    Diagnostic.Log(String.Format("{0} not implemented, moving on..", Diagnostic.cm_ObjectPropertyPair(testObject, PROPERTY_ID.PROP_RELIABILITY)));
                    return true;
                }
                Diagnostic.Log("Reading Reliability Property - confirming Reliability is Good");
                if (!ConfirmReliabilityState(testObject, BACnetPropertyReliability.RELIABILITY.RELIABLE_NO_FAULT_DETECTED))
                {
                    return false;
                }
                // Any other error response from the probe read fails the step. This runs after
                // ConfirmReliabilityState, which performs its own read.
                if (responseReliability is RespTypeError)
                {
                    MarkDiagnosticFailed(Diagnostic.cm_GenErrorResponse("tpde00369", "Unexpected error reading", testObject, PROPERTY_ID.PROP_RELIABILITY, responseReliability));
                    return false;
                }
                BACnetProperty givenReliabilityValue = new BACnetPropertyReliability(BACnetPropertyReliability.RELIABILITY.RELIABILITY_OPEN_LOOP);
                Diagnostic.Log(String.Format("Change Reliability, {0} and either confirm Write_Access_Denied, or confirm that it does change.", Diagnostic.cm_ObjectPropertyValueWrite(testObject, PROPERTY_ID.PROP_RELIABILITY, givenReliabilityValue)));
                RespType responsePriorityWrite = testObject.WritePropertyResp(givenReliabilityValue);
                // Write_Access_Denied is the one error accepted for the Open_Loop write; any other
                // error class or code fails.
                if (responsePriorityWrite is RespTypeError)
                {
                    if (!responsePriorityWrite.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.ERROR_CLASS_PROPERTY, MessageTypeApp.ERROR_CODE.ERROR_CODE_WRITE_ACCESS_DENIED, out errorReason))
                    {
                        MarkDiagnosticFailed(Diagnostic.cm_WriteErrorResponse("tpde00770", "Could not write, a Write_Access_Denied message would have been OK.", testObject, PROPERTY_ID.PROP_RELIABILITY, givenReliabilityValue, responsePriorityWrite));
                        return false;
                    }
                    Diagnostic.Log("Since write access was denied, we now make sure that the Reliability condition did NOT change.");
                    // A denied write must leave Reliability at No_Fault_Detected with the fault
                    // bit clear.
                    if (!ConfirmReliabilityState(testObject, BACnetPropertyReliability.RELIABILITY.RELIABLE_NO_FAULT_DETECTED))
                    {
                        return false;
                    }
                    return true;
                }
                Diagnostic.Log(String.Format("Changing Reliability succeeded, so make sure that the properties are as expected."));
                // An accepted write must now read back as Open_Loop with the Status_Flags fault
                // bit set.
                if (!ConfirmReliabilityState(testObject, BACnetPropertyReliability.RELIABILITY.RELIABILITY_OPEN_LOOP))
                {
                    return false;
                }
                Diagnostic.Log(String.Format("The properties are as expected, changing back to No_Fault_Detected"));
                // Writes No_Fault_Detected back as a plain enumerated datatype. Whether it took
                // effect is judged by the reads that follow, not by this response.
                responsePriorityWrite = testObject.WritePropertyResp(PROPERTY_ID.PROP_RELIABILITY, new BACnetDatatypeEnumerated((uint)BACnetPropertyReliability.RELIABILITY.RELIABLE_NO_FAULT_DETECTED));
                if (!ConfirmReliabilityState(testObject, BACnetPropertyReliability.RELIABILITY.RELIABLE_NO_FAULT_DETECTED))
                {
                    return false;
                }
                Diagnostic.Log(String.Format("Changing Reliability succeeded, so make sure that the properties are now No_Fault_Detected."));
                if (!ConfirmReliabilityState(testObject, BACnetPropertyReliability.RELIABILITY.RELIABLE_NO_FAULT_DETECTED))
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Picks candidate objects, checks the time budget, then runs the per-object steps. Each
        /// object's property changes are undone in the finally block, even when a step continues,
        /// returns or throws.
        /// </summary>
        protected override void Execute()
        {

            // Accumulates with |= and is never reset. Once one object fails, every later object
            // stops right after its Out_Of_Service validation, even if that object itself passes.
            bool foundFail = false;
            // Set only when Reliability cannot be forced to No_Fault_Detected. It withholds the
            // success mark when nothing failed.
            bool skipped = false;

            CandidateBuilder candidateObjectChooser = new CandidateBuilder(device);
            // The protocol revision read from the device decides which properties count as
            // required, both for candidate selection and for the Reliability presence check below.
            uint IUTprotocolRevision = ConfirmProtocolRevisionRead();

            // No candidate carrying Out_Of_Service means the diagnostic is ignored rather than
            // failed, and no object is touched.
            if (!candidateObjectChooser.AddOneSampleObjectIDhavingRequiredProperty(PROPERTY_ID.PROP_OUT_OF_SERVICE, IUTprotocolRevision))
            {
                Reports.MessageTodo("m2216 - A non-router _should_ have objects to test, be a bit more thorough here", Reporters.ReleaseTarget.V2_RELEASE);
                MarkDiagnosticIgnore("tpde01538 - There are no Objects that support OUT_OF_SERVICE in your IUT. Ignoring.");
                return;
            }
            // A true result from the duration check ends Execute before any object is tested.
            if (CheckDurationPerObject(candidateObjectChooser.candidateObjectIDlist.Count)) return;

            foreach (BACnetDatatypeObjectIdentifier candidateObjectID in candidateObjectChooser.candidateObjectIDlist)
            {
                // Checked before each object, so a stop-on-error or shutdown request takes effect
                // between objects rather than mid-object.
                CheckStopOnError(foundFail);
                CheckShutdownRequested();

                BACnetObject testObject = BACnetObject.Factory(this.device, candidateObjectID);
                try
                {
                    Diagnostic.Log(String.Format("Testing {0}", testObject));
                    Diagnostic.LogStepIn();
                    Diagnostic.Log("Saving current values");
                    // Present_Value and Reliability are saved before anything is written, so
                    // RestoreProperties in the finally block has values to put back.
                    testObject.ShelveProperty(PROPERTY_ID.PROP_PRESENT_VALUE, false, "tpde00179");
                    // Null here means Reliability could not be read as a
                    // BACnetPropertyReliability. Later steps take that as the property being
                    // absent and skip the Reliability checks.
                    BACnetPropertyReliability valueReadBackReliability = testObject.ShelveProperty(PROPERTY_ID.PROP_RELIABILITY, false, "tpde00238") as BACnetPropertyReliability;
                    // 1-3  Write OoS 
                    Diagnostic.Log(Diagnostic.cm_WriteTextObjectPropertyValue("1-3. Setting Out_Of_Service to TRUE", testObject, PROPERTY_ID.PROP_OUT_OF_SERVICE, true));
                    // A refused Out_Of_Service write is taken as non-essential support. The object
                    // is marked ignored and the loop moves on, and the finally block still
                    // restores the object.
                    if (!testObject.PushProperty(PROPERTY_ID.PROP_OUT_OF_SERVICE, true, false))
                    { // non-essential object support - ignore the rest of the test.
                        MarkDiagnosticIgnore("tpde01228 - Could not set Property [{0}], ignoring for this Object Type.", Diagnostic.cm_ObjectPropertyValueWrite(testObject, PROPERTY_ID.PROP_OUT_OF_SERVICE, true));
                        continue; // to the next object - ignore the rest of this test.
                    }
                    // 2. Ensure that Reliability is No_Fault_Detected
                    if (valueReadBackReliability != null)
                    {
                        // A nonzero value is treated as a Reliability other than
                        // No_Fault_Detected, as the log message states, and the code tries to
                        // reset it before testing.
                        if (valueReadBackReliability.ToInt() != 0)
                        {
                            Diagnostic.Log(String.Format("{0} is not 'No_Fault_Detected'. We are going to _attempt_ to set it so", Diagnostic.cm_ObjectPropertyValue(testObject, valueReadBackReliability)));
                            if (!testObject.WriteProperty(PROPERTY_ID.PROP_RELIABILITY, new BACnetDatatypeEnumerated((uint)BACnetPropertyReliability.RELIABILITY.RELIABLE_NO_FAULT_DETECTED)))
                            {
                                MarkDiagnosticSkippingTest("Failed to write {0}, we have to mark this test skipped.", Diagnostic.cm_ObjectPropertyValue(testObject, PROPERTY_ID.PROP_RELIABILITY, BACnetEnums.EnumToDescription(BACnetPropertyReliability.RELIABILITY.RELIABLE_NO_FAULT_DETECTED))); // this expects Reliability to result in "CONFIGURATION_ERROR", so we cannot move on if it was not writable.
                                skipped = true;
                                continue;// to the next object - ignore the rest of the test.
                            }
                            // Reads Reliability again after the reset write; the result is not
                            // kept, and the earlier saved value is still used below.
                            testObject.ReadProperty(PROPERTY_ID.PROP_RELIABILITY, -1, true, 3, "tpde00227");
                        }
                    }
                    else
                    { // it would be a bit hard to be sure that CONFIGURATION_ERROR is read correctly, without an Industry Authority. Have raised an ECR to see that this is for non-essential object support only.
                        // A missing Reliability fails only when the property is required for this
                        // object at the device's protocol revision. The return then ends Execute
                        // for all remaining objects, after the finally block runs.
                        if (testObject.isPropertyRequired(PROPERTY_ID.PROP_RELIABILITY, IUTprotocolRevision))
                        {
                            MarkDiagnosticFailed("tpde01645 - BACnet Property RELIABILITY is required for this object, but is not present. Test fails.");
                            return;
                        }
                    }
                    // 3.  Confirm OoS accepted
                    foundFail |= !ValidateOutOfService(testObject, true);
                    // foundFail is sticky, so this also fires for objects after an earlier
                    // failure, not only for this object's own result.
                    if (foundFail)
                    {
                        Diagnostic.LogStepOut();
                        continue; // to next object
                    }
                    // 4. ((Change PV to low, low-middle, high-middle, high))
                    if (testObject.propObjectID.objectID.objectType == BACnetEnums.OBJECT_TYPE.OBJECT_SCHEDULE
                     || testObject.propObjectID.objectID.objectType == BACnetEnums.OBJECT_TYPE.OBJECT_LIFE_SAFETY_POINT
                     || testObject.propObjectID.objectID.objectType == BACnetEnums.OBJECT_TYPE.OBJECT_CHANNEL
                     || testObject.propObjectID.objectID.objectType == BACnetEnums.OBJECT_TYPE.OBJECT_LOAD_CONTROL
                       )
                        Reports.MessageTodo("m1897 - Need to implement Present value tests for " + testObject, Reporters.ReleaseTarget.V3_RELEASE);
                    else
                    {
                        // Present_Value writes apply only to objects that are
                        // BACnetObjectWithPresentValue. Binary objects get false then true; others
                        // get four points from their own range.
                        if (testObject is BACnetObjectWithPresentValue)
                        {
                            Diagnostic.Log("4. Writing PV low, low-middle, high-middle, high values within allowable range.");
                            if (testObject.isBinary)
                            {
                                // Both binary writes run even if the first fails, since each
                                // result is ORed into foundFail without an early exit.
                                foundFail |= !WritePV(testObject, new BACnetDatatypeBinaryPV(false));
                                foundFail |= !WritePV(testObject, new BACnetDatatypeBinaryPV(true));
                            }
                            else
                            {
                                BACnetDatatype min, loMed, hiMed, max;
                                // Any of these four may be null for an object that cannot supply
                                // it; WritePV then passes that point without writing.
                                min = testObject.GetMinVal();
                                loMed = testObject.GetLoMed();
                                hiMed = testObject.GetHiMed();
                                max = testObject.GetMaxVal();
                                foundFail |= !WritePV(testObject, min);
                                foundFail |= !WritePV(testObject, loMed);
                                foundFail |= !WritePV(testObject, hiMed);
                                foundFail |= !WritePV(testObject, max);
                            }
                        }
                        else
                        {
                            Diagnostic.Log(String.Format("Object Type {0} does not support Present_Value, moving on", testObject.propObjectID.objectID.objectType));
                        }
                    }
                    // 5. Check R = F
                    if (valueReadBackReliability == null)
                    {
                        Diagnostic.Log(String.Format("4. {0} does not exist, cannot do a sanity check", Diagnostic.cm_ObjectPropertyPair(testObject, PROPERTY_ID.PROP_RELIABILITY)));
                    }
                    else
                    {
                        // 5. a) Change to LOOP, level 7 (i.e also try to change - but don't choke if a perfect RTU decides that it is read-only and rejects w/ Write_Access_Denied)
                        Diagnostic.Log(String.Format("4. Sanity Check {0}.", Diagnostic.cm_ObjectPropertyPair(testObject, PROPERTY_ID.PROP_RELIABILITY)));
                        // Runs only when Reliability was present at the start. A failure, or any
                        // earlier sticky failure, skips the final Out_Of_Service clearing for this
                        // object.
                        foundFail |= !SanityCheckReliability(testObject);
                        if (foundFail)
                        {
                            Diagnostic.LogStepOut();
                            continue; // to next object
                        }
                    }
                    // 5. Confirm OoS, and Reliability are as before
                    // 6. then write Out_of_Service to False. 
                    // 7. Then read Present_Value, Reliability, Out_of_Service, Status_Flags and verify the correct values are returned
                    Diagnostic.Log("6-8. Setting and validating Out_of_Service property to False");
                    // Clears Out_Of_Service and checks that the Status_Flags out-of-service bit
                    // drops with it. No continue is needed afterwards, since the object's steps
                    // end here.
                    foundFail |= !ValidateOutOfService(testObject, false);
                    //9. Change, Reliability [x], Value [x], Out_of_Service [x] back to the original values that were read >> replaces Shelve
                    Diagnostic.LogStepOut();
                }
                finally
                {
                    // Runs on every exit from the try block, including the ignore and skip
                    // continues and the early return, so each tested object gets
                    // RestoreProperties.
                    testObject.RestoreProperties();
                }
                //10. Repeat steps 1 through 9 for each BACnet Object instance. 
                Reports.MessageTodo("m1952 - we must generalise all loops to stop on error, watch for cancellations, time overages..", Reporters.ReleaseTarget.V3_RELEASE);
                // Re-checked after the object's properties are restored, so a stop-on-error halts
                // with the device left as it was found.
                CheckStopOnError(foundFail);
            }
            // Any failure gives an overall fail. Success is marked only when nothing failed and no
            // object was skipped for an unwritable Reliability.
            if (foundFail)
                MarkDiagnosticFailed("At least one test failed.");
            else
                if (!skipped)
                MarkDiagnosticSuccess();
        }
    }
}
