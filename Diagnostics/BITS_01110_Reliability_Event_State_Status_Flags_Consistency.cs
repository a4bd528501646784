/*
 * Checks, for every object except Device and Network Port objects, that Reliability, Status_Flags
 * and Event_State agree. A NO_FAULT_DETECTED reliability needs the fault flag clear and an
 * Event_State other than FAULT; any other reliability needs the fault flag set and Event_State
 * equal to FAULT. Objects that answer Unknown-Property for Reliability are skipped, and so are
 * Schedule objects that answer it for Event_State. Any failure is reported and the loop moves to
 * the next object, and the shared passFail flag decides at the end whether success is marked.
 */
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;
using static BACnetLibrary.BACnetEnums;
using static BACnetLibrary.MessageTypeApp;

namespace Diagnostics
{
    public class BITS_01110_Reliability_EventǂState_StatusǂFlags_Consistency : DiagnosticNew
    {
        public BITS_01110_Reliability_EventǂState_StatusǂFlags_Consistency(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            isWriteDiagnostic = false;
            isDeveloperOnly = false;
            this.requiresDeviceObject = true;
            // A fixed 40-second estimate is used, since the number of reads grows with the object
            // count.
            this.approximateDurationSeconds = 40;
        }

        protected override void Execute()
        {
            // Despite its name, true here means that at least one object has failed.
            bool passFail = false;

            CandidateBuilder cb = new CandidateBuilder(device);
            cb.AddAllObjects();
            // don't want to test on the Device objects, because they're not required to be consistent.
            cb.RemoveAllObjectsOfType(OBJECT_TYPE.OBJECT_DEVICE);
            // Network Port objects are dropped as well, so neither type is read below.
            cb.RemoveAllObjectsOfType(OBJECT_TYPE.OBJECT_NETWORK_PORT);


            /* For each object... */
            foreach (BACnetDatatypeObjectIdentifier oid in cb.candidateObjectIDlist)
            {
                BACnetObject bo = BACnetObject.Factory(device, oid);
                /* Read Reliability and Status_Flags */
                RespType reliabilityResponse = bo.ReadPropertyResp(PROPERTY_ID.PROP_RELIABILITY);
                // Any error PDU ends this object. Unknown-Property skips it silently; any other
                // error is reported with the text that CheckErrorPDU produced.
                if (reliabilityResponse is RespTypeErrorPDU)
                {
                    string errorString;
                    if (!(reliabilityResponse as RespTypeErrorPDU).CheckErrorPDU(ERROR_CLASS.ERROR_CLASS_PROPERTY, ERROR_CODE.ERROR_CODE_UNKNOWN_PROPERTY, out errorString))
                    {
                        MarkDiagnosticFailed(errorString);
                        passFail = true;
                    }
                    // objects without Reliability are skipped
                    continue;
                }
                // This is reached only by error responses that are not error PDUs, because the
                // error-PDU case has already moved on.
                if (reliabilityResponse is RespTypeError)
                {
                    MarkDiagnosticFailed(string.Format("tpde00591 - Unexpected Response trying to read Reliability for [{0}] : {1}", bo, reliabilityResponse));
                    passFail = true;
                    continue;
                }
                RespType statusFlagsResponse = bo.ReadPropertyResp(PROPERTY_ID.PROP_STATUS_FLAGS);
                // Unlike Reliability, no Unknown-Property case is tested for Status_Flags, so an
                // error response here fails the object.
                if ((statusFlagsResponse is RespTypeError) || (statusFlagsResponse is RespTypeError))
                {
                    MarkDiagnosticFailed(string.Format("tpde00594 - Unexpected Response trying to read Status_Flags for [{0}] : {1}", bo, statusFlagsResponse));
                    passFail = true;
                    continue;
                }
                RespType eventStateResponse = bo.ReadPropertyResp(PROPERTY_ID.PROP_EVENT_STATE);
                if (eventStateResponse is RespTypeErrorPDU)
                {
                    string errorString;
                    // schedules are allowed to be missing Event_State
                    if ((eventStateResponse as RespTypeErrorPDU).CheckErrorPDU(ERROR_CLASS.ERROR_CLASS_PROPERTY, ERROR_CODE.ERROR_CODE_UNKNOWN_PROPERTY, out errorString))
                    {
                        if( oid.objectType == OBJECT_TYPE.OBJECT_SCHEDULE)
                            continue;

                        MarkDiagnosticFailed(string.Format("tpde01448 - Could not read {0}, received {1}",
                            Diagnostic.cm_ObjectPropertyPair(bo, PROPERTY_ID.PROP_EVENT_STATE), Diagnostic.cm_FormatError(eventStateResponse) ));
                        passFail = true;
                        continue;
                    }
                }
                if (eventStateResponse is RespTypeError)
                {
                    MarkDiagnosticFailed(string.Format("tpde00610 - Unexpected Response trying to read Event_State for [{0}] : {1}", bo, eventStateResponse));
                    passFail = true;
                    continue;
                }

                /* test for consistency, according to BITS If a device supports Reliability, Event_State and Status_Flags then for all objects these properties are consistent */
                BACnetDatatypeEnumerated reliability = reliabilityResponse.GetBACnetDatatypeEnumerated();
                // The cast yields null if the decoded value is not a status-flags value.
                BACnetStatusFlags statusFlags = statusFlagsResponse.GetBACnetDatatype() as BACnetStatusFlags;
                BACnetDatatypeEnumerated eventState = eventStateResponse.GetBACnetDatatypeEnumerated();

                // Example: NO_FAULT_DETECTED with the fault flag set fails with tpde00611 and
                // skips the Event_State test; with the flag clear but Event_State FAULT, it fails
                // with tpde00612.
                if (reliability.value == (uint)BACnetReliability.NO_FAULT_DETECTED)
                {
                    if (statusFlags.fault)
                    {
                        MarkDiagnosticFailed(string.Format("tpde00611 - For [{0}] If the Reliability *IS* NO_FAULT_DETECTED, then status.fault cannot be true", bo));
                        // The note adds the values actually received, so the mismatch can be seen
                        // in the log.
                        MarkDiagnosticNote(string.Format("We received {0} and {1}", cm_ObjectPropertyValue(bo, reliabilityResponse.GetBACnetProperty()), cm_ObjectPropertyValue(bo, statusFlagsResponse.GetBACnetProperty())));
                        passFail = true;
                        continue;
                    }

                    if (eventState.value == (uint) EVENT_STATE.FAULT)
                    {
                        MarkDiagnosticFailed(string.Format("tpde00612 - For [{0}] If the Reliability *IS* NO_FAULT_DETECTED, then Event_State cannot be EVENT_STATE.FAULT", bo));
                        MarkDiagnosticNote(string.Format("We received {0} and {1}", cm_ObjectPropertyValue(bo, reliabilityResponse.GetBACnetProperty()), cm_ObjectPropertyValue(bo, eventStateResponse.GetBACnetProperty())));
                        passFail = true;
                    }
                }
                else // Reliability is NOT NO_FAULT_DETECED 
                {
                    // Example: any other reliability with the fault flag clear fails with
                    // tpde00613 and skips the Event_State test. With the flag set, Event_State
                    // must still equal FAULT, or tpde00614 is reported.
                    if( !statusFlags.fault)
                    {
                        MarkDiagnosticFailed(string.Format("tpde00613 - For [{0}] If the Reliability is *NOT* NO_FAULT_DETECTED, then status.fault must be true", bo));
                        MarkDiagnosticNote(string.Format("We received {0} and {1}", cm_ObjectPropertyValue(bo, reliabilityResponse.GetBACnetProperty()), cm_ObjectPropertyValue(bo, statusFlagsResponse.GetBACnetProperty())));
                        passFail = true;
                        continue;
                    }
                    if(eventState.value != (uint)EVENT_STATE.FAULT)
                    {
                        MarkDiagnosticFailed(string.Format("tpde00614 - For [{0}] If the Reliability is *NOT* NO_FAULT_DETECTED, then Event_State must be EVENT_STATE.FAULT", bo));
                        MarkDiagnosticNote(string.Format("We received {0} and {1}", cm_ObjectPropertyValue(bo, reliabilityResponse.GetBACnetProperty()), cm_ObjectPropertyValue(bo, eventStateResponse.GetBACnetProperty())));
                        passFail = true;
                    }
                }

            }
            // Success is marked only when no object failed. An empty candidate list also ends here
            // with success.
            if (!passFail)
                MarkDiagnosticSuccess();
        }

    }
}
