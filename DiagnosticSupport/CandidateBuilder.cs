using System;
using System.Collections.Generic;
using System.Linq;
using BACnetLibrary;
using BaseLibrary;
using Reporters;
using System.Windows.Forms;
using static BACnetLibrary.BACnetEnums;
using static BACnetLibrary.RespType;
using Diagnostics;

namespace DiagnosticSupport
{
    /// <summary>
    /// Holds candidate types, candidate object IDs and one sample ID per type.
    /// Diagnostic.testEveryObject decides whether the candidate list or the sample list is walked
    /// and counted. The Add methods append without checking for duplicates.
    /// </summary>
    public class CandidateBuilder
    {   // A class for building lists of candidate objects for testing

        private BACnetDevice device;
        // Lists of candidates to build

        public List<OBJECT_TYPE> candidateTypeList = new List<OBJECT_TYPE>();        // list of object types to test
        public List<BACnetDatatypeObjectIdentifier> candidateObjectIDlist = new List<BACnetDatatypeObjectIdentifier>();      // list of Object id currently identified for test

        // maybe these guys should really be private.
        public List<BACnetDatatypeObjectIdentifier> sampleObjectIDlist = new List<BACnetDatatypeObjectIdentifier>();     // list of sample object IDs.  Allows user to specify to test every example of all the objectID in a device and return a sample of each objecttype

        //
        // some properties to hide the detail of this list less of several choices.
        //

        public CandidateBuilder(BACnetDevice device)
        {
            this.device = device;

        }

        /// <summary>
        /// In sampled mode this is 0 until NextObject_Sampled or AddAllObjects has filled the
        /// sample list, even when there are candidates.
        /// </summary>
        public int testObjectCount
        {
            get
            {
                if (Diagnostic.testEveryObject)
                {
                    return candidateObjectIDlist.Count;
                }
                else
                {
                    return sampleObjectIDlist.Count;
                }
            }
        }

        /// <summary>
        /// Lazy: nothing runs until the result is enumerated. The stop flag is checked before each
        /// object, so a stop ends the sequence early with no exception. Only focus types are
        /// yielded, even if the list holds others.
        /// </summary>
        public IEnumerable<BACnetObject> NextObject_Sampled()
        {
            // figure out which list of objects to use, then try traversing that list
            if (Diagnostic.testEveryObject)
            {
                // Use all the candidates
                if (candidateObjectIDlist.Count != 0)
                {
                    foreach (BACnetDatatypeObjectIdentifier boi in candidateObjectIDlist)
                    {
                        if (staticsForBaseLib.stopDiagnosticsAndScans) { yield break; }

                        if (isFocusObjectType(boi.objectType))
                        {
                            Reports.MessageTodo("m2303 - Did I think about checking and using the list of discovered objects if available?");
                            var testObject = BACnetObject.Factory(device, boi);
                            yield return testObject;
                        }
                    }
                }
            }
            else
            {
                // create the sample if empty
                if (sampleObjectIDlist.Count == 0)
                {
                    // The sample is built only while it is empty, so candidates added after the
                    // first build are never sampled here.
                    AddOneSampleOIDofEachType();
                }

                // Still empty when there were no candidates; the sequence is then empty.
                if (sampleObjectIDlist.Count != 0)
                {
                    foreach (BACnetDatatypeObjectIdentifier boi in sampleObjectIDlist)
                    {
                        if (staticsForBaseLib.stopDiagnosticsAndScans) { yield break; }

                        if (isFocusObjectType(boi.objectType))
                        {
                            Reports.MessageTodo("m2304 - Did I think about checking and using the list of discovered objects if available?");
                            var testObject = BACnetObject.Factory(device, boi);
                            yield return testObject;
                        }
                    }
                }
            }
        }
        // end of Method

        public IEnumerable<BACnetObject> NextObject_NotSampled()
        {
            // iterate over all candidates, regardless of the wish of the user, so all have to be put into the list based circumstances
            if (candidateObjectIDlist.Count != 0)
            {
                // Unlike NextObject_Sampled, there is no focus-type filter; every candidate is
                // yielded.
                foreach (BACnetDatatypeObjectIdentifier boi in candidateObjectIDlist)
                {
                    if (staticsForBaseLib.stopDiagnosticsAndScans) { yield break; }

                    Reports.MessageTodo("m2056 - Did I think about checking and using the list of discovered objects if available?");
                    var testObject = BACnetObject.Factory(device, boi);
                    yield return testObject;
                }
            }
        }


        /// <summary>
        /// Each type enters at most once, and only if it is the focus type; the list keeps the
        /// order of first addition.
        /// </summary>
        public void AddCandidateType(OBJECT_TYPE candidateObjectType)
        {
            // common pattern of what we do for all these.
            if (!isFocusObjectType(candidateObjectType)) return;

            // also, making the candidate type list a behavior of a set will name away from there being two similiar methods.
            if (candidateTypeList.Contains(candidateObjectType)) return;

            candidateTypeList.Add(candidateObjectType);
        }
        // end of method

        public void AddCandidateCOVtypes()
        {
            // I realize we could do this with an interating foreach counting on Enum for the index, but we can't know that 
            // we diagnose all of these types, so this waty we can stop early as we improve the set we have tested.
            AddCandidateType(OBJECT_TYPE.BINARY_INPUT);
            AddCandidateType(OBJECT_TYPE.BINARY_OUTPUT);
            AddCandidateType(OBJECT_TYPE.BINARY_VALUE);

            AddCandidateType(OBJECT_TYPE.ANALOG_INPUT);
            AddCandidateType(OBJECT_TYPE.ANALOG_OUTPUT);
            AddCandidateType(OBJECT_TYPE.ANALOG_VALUE);

            AddCandidateType(OBJECT_TYPE.MULTI_STATE_INPUT);
            AddCandidateType(OBJECT_TYPE.MULTI_STATE_OUTPUT);
            AddCandidateType(OBJECT_TYPE.MULTI_STATE_VALUE);

            AddCandidateType(OBJECT_TYPE.LIFE_SAFETY_POINT);
            AddCandidateType(OBJECT_TYPE.LIFE_SAFETY_ZONE);

            AddCandidateType(OBJECT_TYPE.LOOP);
        }

        public void AddSupportedCommandableTypes()
        {
            AddCandidateType(OBJECT_TYPE.ACCESS_DOOR);

            AddCandidateType(OBJECT_TYPE.ANALOG_OUTPUT);
            AddCandidateType(OBJECT_TYPE.BINARY_OUTPUT);
            AddCandidateType(OBJECT_TYPE.MULTI_STATE_OUTPUT);
            AddCandidateType(OBJECT_TYPE.LIGHTING_OUTPUT);

            AddCandidateType(OBJECT_TYPE.ANALOG_VALUE);
            AddCandidateType(OBJECT_TYPE.BINARY_VALUE);
            AddCandidateType(OBJECT_TYPE.MULTI_STATE_VALUE);

            AddCandidateType(OBJECT_TYPE.BITSTRING_VALUE);
            AddCandidateType(OBJECT_TYPE.CHARACTERSTRING_VALUE);
            AddCandidateType(OBJECT_TYPE.INTEGER_VALUE);
            AddCandidateType(OBJECT_TYPE.LARGE_ANALOG_VALUE);
            AddCandidateType(OBJECT_TYPE.OCTETSTRING_VALUE);
            AddCandidateType(OBJECT_TYPE.TIME_VALUE);
            AddCandidateType(OBJECT_TYPE.DATE_VALUE);
            AddCandidateType(OBJECT_TYPE.POSITIVE_INTEGER_VALUE);
            AddCandidateType(OBJECT_TYPE.TIME_PATTERN_VALUE);
            AddCandidateType(OBJECT_TYPE.DATETIME_PATTERN_VALUE);
            AddCandidateType(OBJECT_TYPE.DATETIME_VALUE);
            AddCandidateType(OBJECT_TYPE.DATE_PATTERN_VALUE);
            // Drops types the device does not list in Object_Types_Supported. The COV and
            // out-of-service builders do not filter this way.
            RemoveUnsupportedTypes();
        }





        public void AddCandidateOutOfServiceTypes()
        {
            AddCandidateType(OBJECT_TYPE.ACCUMULATOR);

            AddCandidateType(OBJECT_TYPE.ANALOG_INPUT);
            AddCandidateType(OBJECT_TYPE.ANALOG_OUTPUT);
            AddCandidateType(OBJECT_TYPE.ANALOG_VALUE);

            AddCandidateType(OBJECT_TYPE.BINARY_INPUT);
            AddCandidateType(OBJECT_TYPE.BINARY_OUTPUT);
            AddCandidateType(OBJECT_TYPE.BINARY_VALUE);

            AddCandidateType(OBJECT_TYPE.LIFE_SAFETY_POINT);
            AddCandidateType(OBJECT_TYPE.LIFE_SAFETY_ZONE);

            AddCandidateType(OBJECT_TYPE.LOOP);

            AddCandidateType(OBJECT_TYPE.MULTI_STATE_INPUT);
            AddCandidateType(OBJECT_TYPE.MULTI_STATE_OUTPUT);
            AddCandidateType(OBJECT_TYPE.MULTI_STATE_VALUE);

            AddCandidateType(OBJECT_TYPE.PULSE_CONVERTER);

            AddCandidateType(OBJECT_TYPE.SCHEDULE);

            AddCandidateType(OBJECT_TYPE.ACCESS_DOOR);

            AddCandidateType(OBJECT_TYPE.CREDENTIAL_DATA_INPUT);

            AddCandidateType(OBJECT_TYPE.CHARACTERSTRING_VALUE);
            AddCandidateType(OBJECT_TYPE.DATETIME_VALUE);
            AddCandidateType(OBJECT_TYPE.LARGE_ANALOG_VALUE);
            AddCandidateType(OBJECT_TYPE.BITSTRING_VALUE);
            AddCandidateType(OBJECT_TYPE.OCTETSTRING_VALUE);
            AddCandidateType(OBJECT_TYPE.TIME_VALUE);
            AddCandidateType(OBJECT_TYPE.INTEGER_VALUE);
            AddCandidateType(OBJECT_TYPE.POSITIVE_INTEGER_VALUE);
            AddCandidateType(OBJECT_TYPE.DATE_VALUE);
            AddCandidateType(OBJECT_TYPE.DATETIME_PATTERN_VALUE);
            AddCandidateType(OBJECT_TYPE.TIME_PATTERN_VALUE);

            AddCandidateType(OBJECT_TYPE.GLOBAL_GROUP);

            AddCandidateType(OBJECT_TYPE.NOTIFICATION_FORWARDER);

            AddCandidateType(OBJECT_TYPE.CHANNEL);
            AddCandidateType(OBJECT_TYPE.LIGHTING_OUTPUT);
        }
        // end of method


        public static bool isFocusObjectType(OBJECT_TYPE objectType)
        {
            // if "All" was selected then any object type is the focus

            if (Properties.Settings.Default.focusObjectType.Equals("All")) return true;

            // Any setting other than the exact, case-sensitive text "All" must be an OBJECT_TYPE
            // description that DescriptionToEnum accepts.
            OBJECT_TYPE wantedOt = DescriptionToEnum<OBJECT_TYPE>(Properties.Settings.Default.focusObjectType);
            return wantedOt == objectType;
        }

        //
        //  Several forms of "AddCandidate.." methods added to fill candidates in different ways
        //  May be split up at some point for clarity. Perhaps better way to structure which objects to auto-test.
        //
        public bool AddCandidateObjectOfType(OBJECT_TYPE candidateObjectType)
        {
            // can't hide this yet.
            if (!device.ConfirmObjectListRead()) throw new ProgrammingException("m1934 - Could not confirm that Object List was read");

            // With four arguments, the four-parameter overload needs no defaults and is chosen. So
            // these mean logError, throwSkippingMessage and logCandidate, and the first object of
            // the type is taken with no property reads.
            BACnetDatatypeObjectIdentifier oid = FindFirstSuitableObjectID(candidateObjectType, true, false, false);
            if (oid == null) {  // assume got message already.
                return false;
            }
            candidateObjectIDlist.Add(oid);
            return true;
        }


        public bool AddOneSampleOfEachCandidateType(bool failIfAnyMissing=true)
        {
            // can't hide this yet.
            if (!device.ConfirmObjectListRead()) throw new ProgrammingException("m1935");

            foreach (OBJECT_TYPE ot in candidateTypeList)
            {
                // Same overload choice as in AddCandidateObjectOfType: only the first object of
                // each type, with no property reads.
                BACnetDatatypeObjectIdentifier oids= FindFirstSuitableObjectID(ot, true, false, false);
                // Returns at the first missing type, but IDs already added for earlier types stay
                // in candidateObjectIDlist.
                if (oids == null && failIfAnyMissing) { // assume got message already.
                    return false;
                }
                if (oids!=null) candidateObjectIDlist.Add(oids);
            }
            return true;
        }

        public void AddAllObjectsOfType(OBJECT_TYPE ot)
        {
            // This method and the two below throw ExceptionDiagSkip when the list cannot be
            // confirmed; the two above throw ProgrammingException.
            if(!device.ConfirmObjectListRead()) throw new ExceptionDiagSkip("Timeout attempting to Confirm Object List");

            BACnetDatatype[] read = device.propertyObjectList.values;
            foreach (BACnetDatatypeObjectIdentifier boi in device.propertyObjectList.Values)
            {
                if (boi.objectType == ot) candidateObjectIDlist.Add(boi);
            }
        }

        /// <summary>
        /// Adds the first object of type ot to the sample, or every object of that type when
        /// testEveryObject is set. For example, with AI1, AI2 and BI1 and ot analog input, the
        /// sample gets AI1, or AI1 and AI2. Repeated calls add duplicates only in every-object
        /// mode.
        /// </summary>
        public void AddSampledObjectsOfType(OBJECT_TYPE ot)
        {
            if (!device.ConfirmObjectListRead()) throw new ExceptionDiagSkip("Timeout attempting to Confirm Object List");

            foreach(var boi in device.propertyObjectList.Values)
            {
                if (isFocusObjectType(boi.objectType))
                {
                    var soi = sampleObjectIDlist.FindAll(p => p.objectType.Equals(boi.objectType));
                    if(boi.objectType == ot)
                    {
                        if (soi.Count == 0)
                        {
                            sampleObjectIDlist.Add(boi);
                        }
                        else if (Diagnostic.testEveryObject)
                        {
                            sampleObjectIDlist.Add(boi);                            
                        }
                    }
                }
            }
        }

        public void RemoveAllObjectsOfType(OBJECT_TYPE ot)
        {
            // compiler goes off by side effect if we use the better match a ForEach loop.
            List<BACnetDatatypeObjectIdentifier> newList = new List<BACnetDatatypeObjectIdentifier>();
            foreach (BACnetDatatypeObjectIdentifier boi in candidateObjectIDlist)
            {
                if (boi.objectType != ot) newList.Add(boi);
            }
            // The list is replaced, not edited in place. An enumeration already running keeps
            // walking the old contents without a collection-modified error.
            candidateObjectIDlist = newList;
        }

        public bool isObjectTypeFocusSet
        {
            get
            {
                return !Properties.Settings.Default.focusObjectType.Equals("All");
            }
        }

        public void AddAllObjects()
        {
            if (!device.ConfirmObjectListRead()) throw new ExceptionDiagSkip("Timeout attempting to Confirm Object List");

            if (isObjectTypeFocusSet)
            {
                OBJECT_TYPE ot = DescriptionToEnum<OBJECT_TYPE>(Properties.Settings.Default.focusObjectType);
                // The explicit loop type casts each element, so an element that is not an object
                // identifier throws InvalidCastException; the same holds for the cast below.
                foreach (BACnetDatatypeObjectIdentifier boi in device.propertyObjectList.values)
                {
                    if (boi.objectType == ot)
                    {
                        candidateObjectIDlist.Add(boi);
                    }
                }
            }
            else
            {
                // Takes the whole object list in device order, with no type filter.
                candidateObjectIDlist.AddRange(Array.ConvertAll<BACnetDatatype,BACnetDatatypeObjectIdentifier>(device.propertyObjectList.values,item => (BACnetDatatypeObjectIdentifier)item));
            }
            // Samples come from all candidates, including those added before this call; types
            // already sampled are not added again.
            AddOneSampleOIDofEachType();
        }

        private void AddOneSampleOIDofEachType()
        {
            // The first ID of each type, in candidate order, becomes its sample. For example,
            // candidates AV3, AV1 and BI2 give the sample AV3 and BI2.
            foreach(BACnetDatatypeObjectIdentifier boi in candidateObjectIDlist)
            {
                var soid = sampleObjectIDlist.FindAll(p => p.objectType.Equals(boi.objectType));
                if (soid.Count == 0)
                {
                    sampleObjectIDlist.Add(boi);
                }
            }
        }

        /// <summary>
        /// Returns false if any supported focus type has no object, but still adds samples for the
        /// types that have one.
        /// </summary>
        public bool AddOneSampleObjectIDofEachSupportedType(Diagnostic refDiag=null)
        {
            bool isSuccess = true;
            device.ConfirmObjectListRead();
            device.ConfirmObjectTypesSupportedRead();

            BACnetPropertyObjectTypesSupported typesSupported = device.propertyObjectTypesSupported;
            // Push and Pop must pair; missing types use continue, so every path reaches the Pop
            // below.
            Diagnostic.LogStepInPush();
            foreach (OBJECT_TYPE ot in typesSupported.objectTypesSupportedList)
            {
                if (!isFocusObjectType(ot)) continue;   // only make for types in scope for tests we're doing
                BACnetDatatypeObjectIdentifier oidSample = FindFirstSuitableObjectID(ot);
                if (oidSample == null)
                {
                    isSuccess = false;
                    Diagnostic.Log($"No {ot} object type found");

                    // tell any diagnostic that an object type is missing, but keep adding
                    if (refDiag != null)
                    {
                        refDiag.MarkDiagnosticNote(
                            $"An instance of Object Type {ot} is missing from IUT, test will be marked as skipped");

                    }
                    continue;   // keep gathering statistics, we don't know how tolerant the diagnostics being run are about missing types and were called in different ways.
                }
                candidateObjectIDlist.Add(oidSample);
            }
            Diagnostic.LogStepPop();
            return isSuccess;
        }



        /// <summary>
        /// A type counts only if pid is in its required properties for bacnetRevision. The result
        /// is true whenever the list is non-empty, including candidates added before this call.
        /// </summary>
        public bool AddOneSampleObjectIDhavingRequiredProperty(PROPERTY_ID pid, uint bacnetRevision)
        {
            device.ConfirmObjectListRead();
            device.ConfirmObjectTypesSupportedRead();

            BACnetPropertyObjectTypesSupported typesSupported = device.propertyObjectTypesSupported;
            Diagnostic.LogStepInPush();
            foreach (OBJECT_TYPE ot in typesSupported.objectTypesSupportedList)
            {
                BACnetDatatypeObjectIdentifier oidSample = FindFirstSuitableObjectID(ot);
                if (oidSample == null) continue;

                List<PROPERTY_ID> required = BACnetObject.PropertiesRequired(ot, bacnetRevision);
                if(required.Contains(pid))
                {
                    candidateObjectIDlist.Add(oidSample);
                }
            }
            return (candidateObjectIDlist.Count != 0);
        }


        public string FocusObjectTypeToString()
        {
            return Properties.Settings.Default.focusObjectType;
        }

        public bool isFocusProperty(PROPERTY_ID pid)
        {
            if (Properties.Settings.Default.focusProperty.Equals("All")) return true;
            PROPERTY_ID wantPid = DescriptionToEnum<PROPERTY_ID>(Properties.Settings.Default.focusProperty);
            return wantPid == pid;
        }






        //
        //
        //      Alarm Everything Definition and Utility routines.
        //

        public bool isAlarmableType(OBJECT_TYPE type)
        {
            // does the object have event time stamps
            return BACnetObject.couldHaveProperty(type, PROPERTY_ID.EVENT_TIME_STAMPS);
        }

        public void AddAllAlarmableObjects()
        {
            device.ConfirmObjectListRead();

            foreach (BACnetDatatypeObjectIdentifier boi in device.propertyObjectList.values)
            {
                if (!isAlarmableType(boi.objectType)) continue;

                // Only an error PDU excludes the object; any other response adds it to the
                // candidates.
                var result = device.ReadProperty(boi, PROPERTY_ID.EVENT_ENABLE, timeout: 5000, retries: 3);
                if (result is RespTypeErrorPDU) continue;
                candidateObjectIDlist.Add(boi);
            }

        }
        // end of method

        public bool AddOneSampleOfEachAlarmableType()
        {
            bool rtnSuccess = true;
            device.ConfirmObjectListRead();
            device.ConfirmObjectTypesSupportedRead();

            BACnetPropertyObjectTypesSupported typesSupported = device.propertyObjectTypesSupported ;
            foreach (OBJECT_TYPE ot in typesSupported.objectTypesSupportedList)
            {
                // Unlike AddOneSampleObjectIDofEachSupportedType, this does not filter by focus
                // type.
                if (!isAlarmableType(ot)) continue;
                BACnetDatatypeObjectIdentifier oidSample = FindFirstSuitableObjectID(ot);
                if (oidSample == null)
                {
                    rtnSuccess = false;
                    Diagnostic.Log($"No object of type {ot} found");
                    continue;   // we want to run this to the end to increase quality of diagnostic messages for the rest of build.
                }
                candidateObjectIDlist.Add(oidSample);
            }
            return rtnSuccess;
        }

        public void RemoveUnsupportedTypes()
        {
            device.ConfirmObjectTypesSupportedRead();
            BACnetPropertyObjectTypesSupported oot = device.propertyObjectTypesSupported; // start of debugging aid.

            List<OBJECT_TYPE> newList = new List<OBJECT_TYPE>();
            foreach (OBJECT_TYPE ot in candidateTypeList)
            {
                if (device.propertyObjectTypesSupported.isSupported(ot)) newList.Add(ot);
            }
            // Replaced, not edited in place; the order of the remaining types is kept.
            candidateTypeList = newList;
        }

        /// <summary>
        /// Removes the type and its candidate IDs but not its entry in sampleObjectIDlist, so a
        /// sampled walk can still yield that type.
        /// </summary>
        public void RemoveUnsupportedType(OBJECT_TYPE ot)
        {
            // also remove any candidates identified
            candidateTypeList.Remove(ot);

            // compiler goes off by side effect if we use the better match a ForEach loop.
            List<BACnetDatatypeObjectIdentifier> newList = new List<BACnetDatatypeObjectIdentifier>();
            foreach (BACnetDatatypeObjectIdentifier boi in candidateObjectIDlist)
            {
                if (!boi.objectType.Equals(ot)) newList.Add(boi);
            }
            candidateObjectIDlist = newList;
        }

        //
        //  Utility functions
        //

        public BACnetDatatypeObjectIdentifier FindFirstSuitableObjectID(OBJECT_TYPE ot, bool logError = true, bool throwSkippingMessage = false, bool logCandidate = false)
        {
            device.ConfirmObjectListRead();
            // With no object list, the search falls through to the not-found handling.
            if (device.propertyObjectList != null)
            {
                foreach (BACnetDatatypeObjectIdentifier boi in device.propertyObjectList.values)
                {
                    if (boi.objectType.Equals(ot)) return boi;
                }
            }

            // Throwing takes precedence, so nothing is logged when throwSkippingMessage is set.
            if(throwSkippingMessage)
            {
                throw new ExceptionDiagSkip("tpde01624 - Could not find a suitable Object of Object Type " + ot.ToString());
            }
            if (logError) Diagnostic.Log("tpde01625 - Could not find a suitable Object of Object Type " + ot.ToString(), logCandidate);
            return null;
        }

        /// <summary>
        /// The first object of type ot that fits: any (readAccessOnly), one with a Priority_Array (presentValueCommandable),
        /// one a Schedule may reference, i.e. with a Present_Value (schedulable); null (logged with logError) if none
        /// </summary>
        public BACnetDatatypeObjectIdentifier FindFirstSuitableObjectID(OBJECT_TYPE ot, bool readAccessOnly, bool presentValueCommandable, bool schedulable, bool logError = true)
        {
            device.ConfirmObjectListRead();
            if (device.propertyObjectList != null)
            {
                foreach (BACnetDatatypeObjectIdentifier boi in device.propertyObjectList.values)
                {
                    if (!boi.objectType.Equals(ot)) continue;
                    BACnetObject obj = BACnetObject.Factory(device, boi);
                    // A null read is taken to mean the property is absent. Each object of the type
                    // may cost up to two reads before one fits.
                    if (presentValueCommandable && obj.ReadProperty(PROPERTY_ID.PROP_PRIORITY_ARRAY, -1, true) == null) continue;
                    if (schedulable && obj.ReadProperty(PROPERTY_ID.PROP_PRESENT_VALUE, -1, true) == null) continue;
                    return boi;
                }
            }
            if (logError) Diagnostic.Log("tpde01625 - Could not find a suitable Object of Object Type " + ot.ToString(), false);
            return null;
        }

        public BACnetObject FindFirstSuitableObject(OBJECT_TYPE ot, bool logError = true, bool throwSkipMessage = false, bool logCandidate = false)
        {
            // The ID finder is told not to log the candidate; it is logged once below, after the
            // object is created.
            BACnetDatatypeObjectIdentifier oid = FindFirstSuitableObjectID(ot, logError, throwSkipMessage, false);
            if (oid == null) return null;
            BACnetObject rtn = BACnetObject.Factory(device, oid);
            if (logCandidate) {
                Diagnostic.Log($"Found Candidate Object [{rtn}]");
            }
            return rtn;
        }

        /// <summary>
        /// Creates a list of ObjectIDs to test.  (alternatively of AddCandidate(OBJECT_TYPE) and FindAllSuitableObjectIDToTest
        /// Requires that the device object list (datastructure) has already been created host side.
        /// Requires that candidateTypeList has already been created.
        /// </summary>
        public void FindSuitableObjectIDsToTest()
        {
            // Appends at most one ID per type; calling this twice duplicates them.
            foreach (OBJECT_TYPE ot in candidateTypeList)
            {
                BACnetDatatypeObjectIdentifier oid = FindFirstSuitableObjectID(ot);
                if (oid != null)
                {
                    candidateObjectIDlist.Add(oid);
                }
            }
        }

        /// <summary>
        /// Creates a new BACnetObject for each ID on every enumeration; nothing is cached here.
        /// </summary>
        public IEnumerable<BACnetObject> bacnetObjectList
        {
            get
            {
                foreach(var boi in candidateObjectIDlist)
                {
                    var onebo = BACnetObject.Factory(device, boi);
                    yield return onebo;
                }
            }
        }
    }
}
