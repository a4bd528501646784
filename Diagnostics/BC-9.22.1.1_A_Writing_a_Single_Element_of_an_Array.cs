/*
 * Checks that a device accepts a write to one element of an array property and keeps the written
 * value, then puts the original value back. ExecuteHelper collects sample objects of the supported
 * focus object types and gathers their focus properties that are arrays, leaving out the priority
 * array. It calls Runtest once per object and property pair. Runtest reads the whole array and
 * calls RuntestIndex for the first element, the last element and a middle element, then writes the
 * original value back. RuntestIndex writes one element and reads the whole array back to compare
 * it. Success also requires that every supported focus object type had a sample object.
 */
using BACnetLibrary;
using GUILibrary;
using System;
using System.Collections.Generic;
using DiagnosticSupport;
using Reporters;
using BaseLibrary;

namespace Diagnostics
{
    public class BC_9_22_1_1_A_Writing_a_Single_Element_of_an_Array : DiagnosticNew
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="deviceTreeNode"></param>
        public BC_9_22_1_1_A_Writing_a_Single_Element_of_an_Array( myTreeNode deviceTreeNode )
            : base(deviceTreeNode)
        {
            // The test writes to the device, and the per-test duration feeds CheckDurationPerTest
            // in ExecuteHelper, scaled by the number of candidate arrays.
            isWriteDiagnostic = true;
            approximateDurationSecondsPerTest = 3;
        }

        /// <summary>
        ///     Main entry into functions specific to this diagnostic
        /// </summary>
        protected override void Execute()
        {
            ExecuteHelper();
        }

		/// <summary>
		/// index is 1-based, as BACnet array indexes are, so element index - 1 of the property's
		/// data is the one addressed. It returns true on a matching readback or on
		/// write-access-denied, and false after marking the diagnostic failed.
		/// </summary>
		private bool RuntestIndex( BACnetObject testObject, PROPERTY_ID propertyID, BACnetProperty prop, int index )
        {
            if (index == 0)
            {
                // Index 0 addresses the array size, not an element, so it is refused before
                // anything is written.
                throw new ExceptionTodo("m1956 - Invalid size used");
            }
            
			Reports.MessageTodo("m2049 - Create a test, so when a single item is written, all the others in the array are checked for corruption");
			Reports.MessageTodo("m2050 - Create a test writing off the end of an array (eg exception_schedule)");
			Reports.MessageTodo("m2051 - Create a test writing a null array");
			Reports.MessageTodo("m2052 - Create a test writing a null array, then write at position 10 and see what happens.");



			if (!prop.isArrayType)
				throw new ProtocolException($"tpde01636 - Expected Array Datatype, not {cm_ObjectPropertyValue(testObject, prop)}", ProtocolException.ExceptionType.Invalid);

			BACnetDatatype newValue;
            // An empty array has no element to copy, so a dummy value is used. Otherwise the
            // current element is cloned into a different value so that the readback can show the
            // write took effect. For example, index 1 reads element 0 of the data from the earlier
            // read.
            if (((BACnetPropertyTypeArray)prop).size == 0)
            {
                // getting the Dummy data type should write a Null-able array, which is the reset for the array
                newValue = prop.GetDummyDatatypeForWrite();
            }
            else
            {
                // To make sure we are writing a different value than the one it already is...
                // Start by Getting the data... (remember index in reference to ChristmasTree (as returned), 
                // not an array index (Counting from zero))
                BACnetDatatype yo = prop.GetBACnetApplicationData(index - 1);

                // Clone it...
                BACnetDatatype yours = yo.CloneDifferent();

                // Write it...
                newValue = yours;
            }

            RespType resp;

            // We're trying to write a single item of a list at a time.
            resp = testObject.WriteProperty(propertyID, newValue, null, index);

            // Write-access-denied counts as a pass for this property. Any other error PDU fails
            // the test.
            if (resp is RespTypeErrorPDU)
            {
                if (resp.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.WRITE_ACCESS_DENIED, out string explaination))
                {
                    Log($"Unable to write {cm_ObjectPropertyValueWrite(testObject, prop.propertyID.Value, newValue)} due to [{resp}], this is an OK response, ignoring this property");
                    return true;
                }

                MarkDiagnosticFailed(cm_WriteErrorResponse("tpde01734",
                    "Unexpected response when writing",
                    testObject, propertyID, newValue, resp, index));
                return false;
            }
            
            // Error responses that did not match the error-PDU branch above also fail the test.
            if (resp is RespTypeError )
            {
                MarkDiagnosticFailed(
                    $"Unable to write {cm_ObjectPropertyValueWrite(testObject, prop.propertyID.Value, newValue)} due to [{resp}]. Test fails.");
                return false;
            }



            Log($"Write {cm_ObjectPropertyValueWrite(testObject, propertyID, newValue, index)} succeeded, now read back whole array (if possible) and check");

            // The whole array is read back, without an index, and the written element is then
            // taken out of it.
            resp = testObject.ReadPropertyResp(propertyID);

            if (!(resp is RespTypeComplexAck))
            {
                MarkDiagnosticFailed("tpde00163 - Not the expected Simple ACK reponse, but " + resp);
                return false;
            }

            Log(cm_ReadValue("Successfully read", resp.GetBACnetProperty()));

            BACnetProperty response = resp.GetBACnetProperty();
            // The same index - 1 conversion is used as when the value was chosen, so the
            // comparison looks at the element that was written.
            BACnetDatatype datum = response.GetBACnetApplicationData(index - 1);

            Log($"Making sure that readback item {index} matches the recently written item {newValue}");
            if (!newValue.Equals(datum))
            {
                // we wrote something and it didn't take
                MarkDiagnosticFailed(
                    $"tpde01246 - Readback value {cm_ObjectPropertyValue(response)} does not match what was written {cm_ObjectPropertyValueWrite(testObject, propertyID, newValue, index)}. Test fails.");
                return false;
            }

			return true;
		}

		/// <summary>
		/// Returns true when the property cannot be tested (abort, or unknown property) and when
		/// every index test passes. Returns false on other read errors or any failed index. In
		/// every case it tries to restore the original value, except the early returns.
		/// </summary>
		private bool Runtest( BACnetObject testObject, PROPERTY_ID propertyID )
        {
			Reports.MessageTodo("m2053 - Review these");


			Log($"Testing {cm_ObjectPropertyPair(testObject, propertyID)}");
            RespType oldValue = testObject.ReadPropertyResp(propertyID, alsoLogResult: true);
            // An abort is only logged and treated as a pass, so it does not fail the diagnostic.
            if (oldValue is RespTypeAbortPDU)
            {
				Reports.MessageTodo("m1957 - expand this test");
                Log($"{cm_GenErrorResponse("tpde", "Could not read", testObject, propertyID, oldValue)}");
                return true;
            }
            
            if (oldValue is RespTypeError )
            {
                if (oldValue.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.PROPERTY,MessageTypeApp.ERROR_CODE.UNKNOWN_PROPERTY))
                {
                    Log($"{cm_ObjectPropertyPair(testObject, propertyID)} not known for this object, ignoring this particular test.");
                    return true;
                }
                MarkDiagnosticFailed(cm_GenErrorResponse("tpde01435","Read operation failed",testObject,propertyID,oldValue));
                return false;
            }
            

            Log(cm_ReadValue("Successfully read", oldValue.GetBACnetProperty()));

            BACnetProperty prop = oldValue.GetBACnetProperty();

            // The cast assumes the read returned an array property, since only array-typed
            // properties are passed in from ExecuteHelper.
            BACnetPropertyTypeArray propArray = (BACnetPropertyTypeArray)prop;

            // A size is needed to choose the last and middle indices, so an unknown size fails
            // this property.
            int? sizeOriginal = propArray.size;
            if (!sizeOriginal.HasValue)
            {
                MarkDiagnosticFailed($"Unable to determine ArraySize of {cm_ObjectPropertyPair(testObject, prop)}");
                return false;
            }

            bool somethingFailed = false;

            BACnetDatatypeArray original = prop.GetBACnetApplicationData() as BACnetDatatypeArray;
            if (original==null)
                throw new Exception("m2674");
            // An empty array has no element to write, so the whole, empty property is written back
            // instead. Only write-access-denied is logged as acceptable here.
            if (original.values.Length == 0)
            {
                Log("Original Array is empty, writing empty array back");
                // we want to write a blank array back.
                RespType resp = testObject.WritePropertyResp(prop);
                if (resp.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.WRITE_ACCESS_DENIED, out string explaination))
                {
                    Log($"Unable to write {cm_ObjectPropertyValueWrite(testObject, prop.propertyID.Value, prop)} due to [{resp}], this is an OK response, ignoring this property");
                }
                else
                {
                    MarkDiagnosticFailed(cm_WriteErrorResponse(
                    "tpde00874", "Unexpected response when writing",
                    testObject, propertyID, prop, resp));
                    somethingFailed = true;
                }
                
            }
            else
            {
                // Indices tested are 1, then the last, then size / 2 + 1. For size 5 these are 1,
                // 5 and 3. For size 2 they are 1 and 2, and size 1 tests only index 1. Each call
                // is given the value from the first read, not from a readback.
                Log("Testing Index " + 1);
                LogStepIn();
                if (!RuntestIndex(testObject, propertyID, prop, 1))
                    somethingFailed = true;
                LogStepOut();
                if (sizeOriginal.Value > 1)
                {
                    Log("Testing Index " + sizeOriginal.Value);
                    LogStepIn();

                    if (!RuntestIndex(testObject, propertyID, prop, sizeOriginal.Value))
                        somethingFailed = true;

                    LogStepOut();
                }

                if (sizeOriginal.Value > 2)
                {
                    Log("Testing Index " + ((sizeOriginal.Value / 2) + 1));
                    LogStepIn();

                    if (!RuntestIndex(testObject, propertyID, prop, (sizeOriginal.Value / 2) + 1))
                        somethingFailed = true;

                    LogStepOut();
                }
            }

            Log($"Restoring {cm_ObjectPropertyValueWrite(testObject,  propertyID,  prop)} (if possible)");
            // The restore writes the value from the first read. Its response is not checked, and
            // the result depends only on the index tests.
            testObject.WriteProperty(propertyID, prop);
            return !somethingFailed;

        }

        protected void ExecuteHelper()
        {
            // When writing is not enabled, the diagnostic returns before anything is read or
            // written.
            if (!CheckWriteEnabled())
                return;

            // get all the object types
            // get all Points (and other focus objects)
            // look at their focus properties
            // if their is some sizeable array, with no subsets,


            //and then try to write a single element...

            // then try to put it back.
            uint revision = ConfirmProtocolRevisionRead(false);
            ConfirmObjectTypesSupportedRead();
            // The supported object types come from the device object and are cut down to focus
            // types. The list then tracks which of them still lack a sample object.
            BACnetPropertyObjectTypesSupported propObjectTypesSupported = ((BACnetObject)device.bacnetDeviceObject).FindProperty(PROPERTY_ID.PROP_OBJECT_TYPES_SUPPORTED) as BACnetPropertyObjectTypesSupported;

            List<BACnetEnums.OBJECT_TYPE> types = new List<BACnetEnums.OBJECT_TYPE>();
            foreach (BACnetEnums.OBJECT_TYPE type in propObjectTypesSupported.objectTypesSupportedList)
            {
                if (CandidateBuilder.isFocusObjectType(type))
                {
                    // add it to the list of things we need to see
                    types.Add(type);
                }
            }

            CandidateBuilder candidates = new CandidateBuilder(device);
            // One sample object of each supported type is enough, because the test only needs one
            // instance of each array property.
            candidates.AddOneSampleObjectIDofEachSupportedType();

            List<BACnetObjectPropertyTypePair> candidateArrays = new List<BACnetObjectPropertyTypePair>();

            Log("Building a list of Object.Property pairs to test with.");
            foreach (BACnetDatatypeObjectIdentifier candidateObject in candidates.candidateObjectIDlist)
            {
                CheckShutdownRequested();
                BACnetObject obj = BACnetObject.Factory(device, candidateObject);

                // Each type found among the samples is removed, so whatever remains at the end is
                // a focus type with no object on the device.
                if (types.Contains(obj.propObjectID.objectID.objectType))
                {
                    types.Remove(obj.propObjectID.objectID.objectType);
                }

                List<PROPERTY_ID> possibleProperties = obj.EstablishListOfProperties(out string explain9);

                List<PROPERTY_ID> properties = new List<PROPERTY_ID>();
                foreach (PROPERTY_ID possibleProperty in possibleProperties)
                {
                    if (candidates.isFocusProperty(possibleProperty))
                    {
                        // add it to the list of things we need to see
                        properties.Add(possibleProperty);
                    }
                }

                foreach (PROPERTY_ID propID in properties)
                {
                    // The priority array is left out even though it is an array.
                    if (propID == PROPERTY_ID.PROP_PRIORITY_ARRAY)
                        continue;
                    // The property is built only to test its type. Just the object and property id
                    // are kept for the later read.
                    BACnetProperty prop = BACnetProperty.Factory(obj, propID);
                    if (prop is BACnetPropertyTypeArray)
                    {
                        candidateArrays.Add(new BACnetObjectPropertyTypePair(obj,propID));
                    }
                }
            }

            // When no array property is found, the diagnostic is marked ignored, not failed.
            if (candidateArrays.Count==0)
            {
                MarkDiagnosticIgnore("No Array-type Properties found in this Device. Ignoring test.");
                return;
            }

            // When CheckDurationPerTest returns true, the diagnostic stops before any write is
            // made.
            if (CheckDurationPerTest(candidateArrays.Count))
                return;


            bool failed = false;
            // A failing pair does not stop the loop. Every candidate is tested and restored in
            // turn.
            foreach (var x in candidateArrays)
            {
                CheckShutdownRequested();
                BACnetObject obj = x.bacnetObject;
                PROPERTY_ID prop = x.bacnetProperty;

                LogStepIn();
                if (!Runtest(obj, prop))
                {
                    failed = true;
                }

                LogStepOut();
            }

            // Missing object types produce skipping-test messages instead of success, even when
            // every tested pair passed. Failures were already marked inside Runtest.
            if (types.Count != 0)
            {
                MarkDiagnosticSkippingTest($"tpde01314 - Test would have passed, but some some supported Object Types are missing test Objects. Make sure there is at least one Object of each Object Type and retest.");
                foreach (BACnetEnums.OBJECT_TYPE type in types)
                {
                    MarkDiagnosticSkippingTest("            Add missing type " + type);
                }
            }
            else if (!failed)
            {
                MarkDiagnosticSuccess();
            }

        }

    }
}
