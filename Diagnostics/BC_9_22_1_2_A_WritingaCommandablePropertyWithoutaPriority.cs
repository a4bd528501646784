/*
 * For each commandable object type the device supports, picks one object of that type whose
 * Status_Flags do not show it overridden, then checks that writing Present_Value with no priority
 * lands in priority slot 16. ExecuteHelper first tries to set Out_of_Service and shelves the
 * original Priority_Array and Present_Value. It then writes NULL to every slot that is not already
 * NULL and confirms all 16 slots read back NULL. It writes a value with no priority and checks
 * slot 16, Present_Value, and that slots 1–15 stay NULL. Execute combines the per-type results
 * into one outcome: success, ignore when there are no candidate types, or failure.
 */
using GUILibrary;
using System;
using BaseLibrary;
using DiagnosticLibrary;

using System.Linq;
using System.Windows.Forms;

using BACnetLibrary;
using DiagnosticSupport;

namespace Diagnostics
{
    /// <summary>
    /// Runs under the older DiagnosticOld base; the constructor sets its labels, help link and
    /// timing, and Execute drives one ExecuteHelper call per candidate type.
    /// </summary>
    public class BC_9_22_1_2_A_WritingaCommandablePropertyWithoutaPriority : DiagnosticSupport.DiagnosticOld
    {
        string helpString = "http://www.diagwiki.example/wiki/index.php?title=BC 9.22.1.2";
        /// <summary>
        /// The duration estimates differ by link type (17 for MS/TP, 10 otherwise), and the test
        /// requires the Device object to be present.
        /// </summary>
        public BC_9_22_1_2_A_WritingaCommandablePropertyWithoutaPriority(GUILibrary.myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.22.1.2-A", "Writing a Commandable Property Without a Priority", helpString);
            approximateDurationSecondsMSTP = 17;
            approximateDurationSeconds = 10;

            requiresDeviceObject = true;
        }
        /// <summary>
        /// Flags the diagnostic as one that writes to the device under test.
        /// </summary>
        protected override bool isWriteDiagnostic { get { return true; } }
        protected override void Execute()
        {
            // The candidate list holds only the commandable object types the builder finds
            // supported by this device.
            DiagnosticSupport.CandidateBuilder builder = new DiagnosticSupport.CandidateBuilder(device);
            builder.AddSupportedCommandableTypes();

            // success starts true and is combined with &=, which still evaluates ExecuteHelper on
            // every pass. Every type is therefore tested, but once one type fails the result stays
            // false.
            bool success = true;

            foreach (BACnetEnums.OBJECT_TYPE type in builder.candidateTypeList)
            {
                Diagnostic.Log(String.Format("Testing {0} Object Type", type), true);
                Diagnostic.LogStepIn();
                success &= ExecuteHelper(type);
                Diagnostic.LogStepOut();

                // Receives true as soon as any earlier type has failed, because success never
                // returns to true.
                CheckStopOnError(!success);
            }

            if (success)
            {
                // With an empty candidate list the loop never runs and success stays true, so this
                // check turns "nothing to test" into Ignore instead of Success.
                if (builder.candidateTypeList.Count == 0)
                {
                    MarkDiagnosticIgnore("No suitable supported BACnet Types in the IUT that needs testing. Ignoring test.");
                }
                else
                {
                    MarkDiagnosticSuccess();
                }
            }
            else
            {
                MarkDiagnosticFailed("At least one test failed.");
            }
        }
        /// <summary>
        /// Returns false on a failure. Returns true when the test passes, and also when no usable
        /// object or Priority_Array is found, so those cases do not fail Execute.
        /// </summary>
        protected bool ExecuteHelper(BACnetEnums.OBJECT_TYPE objType)
        {
            if (DependencyCheckFails("tpde00755", typeof(BITS_00046_Check_for_Minimum_Services))) return false;
            
            Diagnostic.Log("Confirming Object Types supported list has been read", true);
            if (!device.ConfirmObjectTypesSupportedRead(false))
            {
                MarkDiagnosticFailed("tpde00032 - Could not read Object Types Supported list");
                return false;
            }

            // Returns false after marking Ignore, and Execute folds that false into its overall
            // result.
            if (!device.propertyObjectTypesSupported.isSupported(objType))
            {
                MarkDiagnosticIgnore("tpde00033 - This device does not support AO Object Types. Ignoring test.");
                return false;
            }

            Diagnostic.Log("Finding suitable Analog Output object that is not Overridden", true);
            BACnetDatatypeObjectIdentifier bacnetObject = FindFirstDesiredBACnetObject(objType);
            BACnetObject BACnetObject = null;

            // Walks the objects of objType with FindFirst/FindNext and stops at the first one
            // whose overridden flag is clear. That object is kept in BACnetObject for the rest of
            // the test.
            while (bacnetObject != null)
            {
                BACnetObject v = BACnetObject.Factory(device, bacnetObject);
                BACnetPropertyStatusFlags flags = v.ReadProperty(PROPERTY_ID.STATUS_FLAGS, -1, false) as BACnetPropertyStatusFlags;
                if (!flags.Value.overridden)
                {
                    BACnetObject = v;
                    break;
                }
                bacnetObject = FindNextDesiredBACnetObject(objType);
            }

            // Returning true here means the absence of a usable object does not count as a failure
            // for this type.
            if (bacnetObject == null)
            {
                MarkDiagnosticSkipOrIgnoreAccordingToDeviceType(String.Format("tpde00259 - No {0} Object found, that is not overridden or out-of-service, to test with. Test exiting", objType), false);
                return true;
            }

            Diagnostic.Log(String.Format("Selected : {0}", bacnetObject), true);
            // Read the PRIORITY_ARRAY from the Object.
            Diagnostic.Log("Reading Original Priority Array Settings", true);
            // The finally block below runs on every exit from this point on, including each early
            // return and any exception, so RestoreProperties is always called once the object has
            // been chosen.
            try
            {
                Diagnostic.Log("Attempt to write OOS=true", true);
                // changeOOS records whether Out_of_Service could be set. It later decides whether
                // the original Out_of_Service value is written back.
                bool changeOOS = BACnetObject.PushProperty(new BACnetPropertyOutOfService(true));
                if (!changeOOS)
                {
                    Diagnostic.LogStepInOnce("tpde01300 - Could not set OOS flag, test will continue, but some aspects may be ignored.");
                }

                // After a successful write, both the Out_of_Service property and the
                // out-of-service bit in Status_Flags must read true; otherwise the test cannot go
                // on.
                if (changeOOS)
                {
                    if (!BACnetObject.ReadPropertyBool(PROPERTY_ID.OUT_OF_SERVICE))
                    {
                        MarkDiagnosticFailed("tpde01301 - We wrote {0}.Out_of_Service=true, but the OOS property remains false. Test fails", BACnetObject);
                        return false;
                    }

                    BACnetPropertyStatusFlags statusFlags = BACnetObject.ReadProperty(PROPERTY_ID.STATUS_FLAGS, -1, true) as BACnetPropertyStatusFlags;
                    if (statusFlags == null || !statusFlags.Value.outOfService)
                    {
                        MarkDiagnosticFailed("tpde01302 - We wrote {0}.Out_of_Service=true, but the OOS flag of the Status_Flags property remains false. Test cannot continue and therefore fails", BACnetObject);
                        return false;
                    }
                }

                // A missing Priority_Array is treated as "not commandable", and the method returns
                // true, so this object is ignored rather than failed.
                BACnetPropertyPriorityArray priorityArrayOriginal =
                    BACnetObject.ReadProperty(PROPERTY_ID.PRIORITY_ARRAY, -1, true) as BACnetPropertyPriorityArray;
                if (priorityArrayOriginal == null)
                {
                    MarkDiagnosticIgnore("Could not read {0}.Priority_Array, perhaps the Object is not Commandable, ignoring test for this Object.", BACnetObject);
                    return true;
                }
                // Shelving the original array lets RestoreProperties in the finally block hand it
                // back to RestoreProperties' own handling after the NULL writes below.
                BACnetObject.ShelveProperty(priorityArrayOriginal);

                RespType resp = BACnetObject.ReadPropertyResp(PROPERTY_ID.OUT_OF_SERVICE, accessor: 3, backoff: 5000);
                if (resp is RespTypeError)
                {
                    MarkDiagnosticFailed("tpde00536 - Failed to read Out-Of-Service Property from {0}", bacnetObject);
                    return false;
                }
                RespTypeComplexAck rAck = resp as RespTypeComplexAck;
                BACnetPropertyOutOfService originalOOS = rAck.propertyRead as BACnetPropertyOutOfService;
                if (originalOOS == null)
                {
                    MarkDiagnosticFailed("tpde00505 - Expecting a BACnetPropertyOutOfService in response");
                    return false;
                }

                // If this write returns an error, changeOOS is cleared, and the Out_of_Service
                // value captured above is not written back at the end.
                resp = BACnetObject.WritePropertyResp(new BACnetPropertyOutOfService(true), accessor: 3);
                if (resp is RespTypeError)
                {
                    changeOOS = false;
                    MarkDiagnosticNote("tpde00777 - Could not write Out-of-service. Won't stop this test, but BTL recommends writable OOS");
                }

                // Write Null values to all priorities...
                Diagnostic.Log("Writing NULL to all Priorities that are not already NULL", true);
                // p runs from 1 to 16 while the array is 0-based. For example, p = 1 reads
                // values[0], and p = 16 reads values[15]. Any ERROR response ends the test for
                // this type.
                for (int p = 1; p <= 16; p++)
                {
                    BACnetDatatype content = priorityArrayOriginal.values[p - 1];
                    if (content.GetType() == typeof(BACnetDatatypeNull)) // orocedure stipulates test vendors to NOT write NULL to locked priorities.
                        continue;
                    BACnetInPacket packet = WritePresentValue(BACnetObject.propObjectID, new BACnetDatatypeNull(), p);
                    if (packet.messageAPDU.pduType == APDU.PDU_TYPE.ERROR)
                    {
                        MarkDiagnosticFailed("tpde00064 - Could not write NULL to all priorities");
                        return false;
                    }
                }

                // Check to see if the values are as expected...
                Diagnostic.Log("Confirming that Priorities are now all NULL", true);
                // Each read asks for a single element, Priority_Array[p], so the reply carries
                // that element alone in values[0]. For example, p = 5 checks values[0] of the
                // reply to index 5.
                for (int p = 1; p <= 16; p++)
                {
                    BACnetInPacket packet = ReadProperty(BACnetObject.propObjectID, PROPERTY_ID.PRIORITY_ARRAY, p);
                     if (packet.messageAPDU.pduType == APDU.PDU_TYPE.COMPLEX_ACK)
                    {
                        BACnetPropertyPriorityArray receivedArray = packet.bacnetProperty as BACnetPropertyPriorityArray;
                        if (receivedArray?.values == null)
                        {
                            MarkDiagnosticFailed("tpde01646 - Invalid (empty) entry for {0}, index {1}", Diagnostic.cm_ObjectPropertyPair(BACnetObject, PROPERTY_ID.PRIORITY_ARRAY), p);
                            return false;
                        }

                        BACnetDatatype bacnetData = receivedArray?.values[0];
                        if (bacnetData == null)
                        {
                            MarkDiagnosticFailed("tpde01647 - {0} should never be empty. Did you mean to fill it with BACnet NULL values?", Diagnostic.cm_ObjectPropertyPair(BACnetObject, PROPERTY_ID.PRIORITY_ARRAY));
                            return false;
                        }

                        if (bacnetData.GetType() != typeof(BACnetDatatypeNull))
                        {
                            MarkDiagnosticFailed("tpde00065 - Priority {0}, (priArray[{1}]) failed to be set to NULL", p, p - 1);
                            return false;
                        }
                    }
                    else
                    {
                        // Any reply that is not a ComplexAck, such as an error, reject or timeout,
                        // fails here.
                        MarkDiagnosticFailed("tpde00164 - Could not Null out the priority array");
                        return false;
                    }
                }
                Diagnostic.Log("Priorities are all NULL, continuing test.", true);

                // Write a Present Value...
                BACnetObject.ShelveProperty(PROPERTY_ID.PRESENT_VALUE, true, "tpde00179");
                BACnetDatatype desiredPresentValue = BACnetObject.GetHiMed();
                Diagnostic.Log("Writing Present value, with NO priority, so the value should be written to priority 16", true);
                // Passing null sends the write without a priority parameter. Under BACnet a
                // commandable property then takes the value at priority 16, the lowest.
                BACnetInPacket result = WritePresentValue(BACnetObject.propObjectID, desiredPresentValue, null);
                if(result.messageAPDU.pduType == APDU.PDU_TYPE.ERROR)
                {
                    MarkDiagnosticFailed(Diagnostic.cm_WriteErrorResponse("tpde00073", "Could not write", BACnetObject, PROPERTY_ID.PRESENT_VALUE, desiredPresentValue, 
                        result.ResponseAllocator()));
                    return false;
                }


                // Check Priority Array[16] to ensure the proper value was written...
                Diagnostic.Log("Checking that Priority Array 16 has the correct value", true);
                // Only element 16 is read, so the reply is checked against the single value
                // written above.
                result = ReadProperty(BACnetObject.propObjectID, PROPERTY_ID.PRIORITY_ARRAY, 16);
                BACnetPropertyPriorityArray paRead = result.bacnetProperty as BACnetPropertyPriorityArray;
                if (paRead == null)
                {
                    MarkDiagnosticFailed("tpde00537 - Expected to be able to read a value of {0} value from {1}", desiredPresentValue,
                        Diagnostic.cm_ObjectPropertyPair(BACnetObject, PROPERTY_ID.PRIORITY_ARRAY, 16));
                    MarkDiagnosticFailed("            Instead, received: {0}", result.bacnetProperty.ToString());
                    return false;
                }
                BACnetDatatype compareType = result.GetBACnetApplicationDatatype();
                if (compareType is BACnetDatatypeArray) // special code to read "self-disclosing" arrays
                    compareType = (compareType as BACnetDatatypeArray).values[0];
                // The datatype is compared before the value so that a type mismatch gets its own
                // failure message.
                if(compareType.GetType() != desiredPresentValue.GetType())
                {
                    MarkDiagnosticFailed("tpde01600 - Returned [{0}] is not the same BACnet Datatype as [{1}]. Test fails.", compareType.GetType(), desiredPresentValue.GetType());
                    return false;
                }
                if(!result.Equals(desiredPresentValue))
                {
                    MarkDiagnosticFailed("tpde01628 - Returned {0} not equal to written value [{1}]. Test fails.", 
                        Diagnostic.cm_ObjectPropertyValue(BACnetObject, PROPERTY_ID.PRIORITY_ARRAY, result.GetBACnetApplicationDatatype()),
                        desiredPresentValue);
                    return false;
                }

                // Check the Present value to ensure the proper value was written was written...
                Diagnostic.Log("Priority Array 16 has the correct value, now checking the Present Value", true);
                // Present_Value must match too. With slots 1–15 NULL, slot 16 is the highest
                // active priority.
                result = ReadProperty(BACnetObject.propObjectID, PROPERTY_ID.PRESENT_VALUE);
                if (!result.Equals(desiredPresentValue))
                {
                    MarkDiagnosticFailed("tpde00165 - Returned {0} not equal to written value {1}. Test fails.", 
                        Diagnostic.cm_ObjectPropertyValueWrite(BACnetObject, PROPERTY_ID.PRESENT_VALUE, result, -1), desiredPresentValue);
                    return false;
                }


                // Check the rest of the values to ensure they are NULL...
                Diagnostic.Log("Present Value Shows the correct value, now checking the other Priorites (1-15, NOT 16), they should all be NULL", true);
                // fail_15 collects failures across all 15 slots, so every non-NULL slot is
                // reported before the method returns false.
                bool fail_15 = false;
                for (int p = 1; p <= 15; p++)
                {
                    result = ReadProperty(BACnetObject.propObjectID, PROPERTY_ID.PRIORITY_ARRAY, p);
                    BACnetPropertyPriorityArray bppa = result.bacnetProperty as BACnetPropertyPriorityArray;
                    // Unlike the earlier check loop, a reply that is not a priority array throws
                    // here instead of marking the test failed.
                    if (bppa == null)
                        throw new ProgrammingException("m0766");

                    if (!(bppa.values[0] is BACnetDatatypeNull))
                    {
                        MarkDiagnosticFailed("tpde00538 - Priority Array[{0}] should be NULL, but it is [{1}]", p,
                            result.bacnetProperty.ToString());
                        fail_15 = true;
                    }
                }

                if (fail_15)
                    return false;

                // Write the values back..
                Diagnostic.Log("Restoring all original values to the Priority Array", true);
                // The original Out_of_Service value is written back only when both Out_of_Service
                // writes succeeded.
                if (changeOOS)
                    BACnetObject.WriteProperty(PROPERTY_ID.OUT_OF_SERVICE, originalOOS);

            }
            finally
            {
                BACnetObject.RestoreProperties();
            }
            Diagnostic.Log(String.Format("Test for {0} successful.", BACnetObject), true);
            return true;
        }
    }
}
