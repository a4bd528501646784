/*
 * Runs a write-support diagnostic against a BACnet device. It takes one sample object of each
 * supported type and reads every property on that object's list. It writes the value back
 * unchanged, then writes a different value and reads it back, then restores the original and reads
 * again to confirm. ExecuteHelper walks the candidate objects and their property lists, calling
 * TestProp for each property. TestProp returns true when the outcome should count toward stopping,
 * and false for a pass or an accepted skip. The boolean passed into ExecuteHelper picks between
 * WriteProperty and WritePropertyMultiple for every write TestProp makes.
 */
using System;
using BACnetLibrary;
using BaseLibrary;
using DiagnosticSupport;
using GUILibrary;
using Reporters;
using System.Collections.Generic;
using System.Diagnostics;
using static BACnetLibrary.BACnetEnums;
using static BACnetLibrary.MessageTypeApp;
namespace Diagnostics
{
    /// <summary>
    /// Used directly for the WriteProperty run; the WritePropertyMultiple procedure derives from it
    /// and reuses ExecuteHelper.
    /// </summary>
    class BC_7_2_2_A_WriteProperty_Support_Test_Procedure : DiagnosticNew
    {
        public BC_7_2_2_A_WriteProperty_Support_Test_Procedure(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            // Set because the test writes to the device's properties, including values that differ
            // from what the device held.
            isWriteDiagnostic = true;
            base.approximateDurationSeconds = 60 * 5; // 5 minutes
        }

        /// <summary>
        /// Can return true
        /// if a major exception occurr
        /// </summary>
        bool TestProp(BACnetObject testObject, PROPERTY_ID pid, bool writePropertyMultiple)
        {
            // LOG_BUFFER is skipped outright; returning false means it neither fails the run nor
            // sets the stop flag.
            if (pid == PROPERTY_ID.LOG_BUFFER)
            {
                return false;
            }

            // The special-cased object and property pairs below return false before a fixed cutoff
            // date. After that date the diagnostic is marked failed and execution falls through,
            // so the property is still tested.
            if (pid == PROPERTY_ID.LIGHTING_COMMAND
                || ((int)testObject.propObjectID.objectID.objectType == 53 && pid == PROPERTY_ID.PRESENT_VALUE))
            {
                Reports.MessageTodo("m1953 - implement");
                if (DateTime.Now < new DateTime(2019, 11, 22)) return false;
                MarkDiagnosticFailed("m1893 - time to investigate again");
            }
            if ((int)testObject.propObjectID.objectID.objectType == 26 && pid == PROPERTY_ID.PRESENT_VALUE)
            {
                if (DateTime.Now < new DateTime(2019, 8, 22))
                {
                    return false;
                }
                MarkDiagnosticFailed("m1831 - time to investigate again");
            }
            if ((int)testObject.propObjectID.objectID.objectType == 26 && pid == (PROPERTY_ID)345)
            {
                if (DateTime.Now < new DateTime(2019, 8, 22))
                {
                    return false;
                }
                MarkDiagnosticFailed("m1832 - time to investigate again");
            }

            if ((int)testObject.propObjectID.objectID.objectType == OBJECT_TYPE_INTEGER.EVENT_ENROLLMENT && pid == PROPERTY_ID.OBJECT_PROPERTY_REFERENCE)
            {
                if (DateTime.Now < new DateTime(2019, 8, 22))
                {
                    return false;
                }
                MarkDiagnosticFailed("m1833 - time to investigate again");
            }
            if (((int)testObject.propObjectID.objectID.objectType == OBJECT_TYPE_INTEGER.TREND_LOG_MULTIPLE && pid == PROPERTY_ID.LOG_DEVICE_OBJECT_PROPERTY)
                || ((int)testObject.propObjectID.objectID.objectType == OBJECT_TYPE_INTEGER.LOAD_CONTROL && pid == PROPERTY_ID.PRESENT_VALUE)
                )
            {
                Reports.MessageTodo("m1954");
                if (DateTime.Now < new DateTime(2019, 11, 10)) return false;
                MarkDiagnosticFailed("m1834 - time to investigate again");
            }

            // Present_Value returns false here, so it counts as neither a failure nor a stop.
            if (pid == PROPERTY_ID.PRESENT_VALUE)
            {
                Diagnostic.Log("We will not test Present_Value here, this is tested more carefully in other tests.");
                return false;
            }

            Diagnostic.Log("Testing property " + pid);
            // Opens a nested log level; the exits below close it with LogStepOut.
            Diagnostic.LogStepIn();



            Diagnostic.Log(string.Format("Reading original {0}", Diagnostic.cm_ObjectPropertyPair(testObject, pid)));
            try
            {
                // The first read may be served from the cache and is retried up to 3 times. An
                // error counts as a failure because the property came from the object's own
                // property list.
                RespType read = testObject.ReadPropertyResp(pid, arrayIndex: -1, shelveReadFromReference: true, useCache: true, retry: 3);
                if (BaseLib.CheckBreakPointFlag(BreakType.Test)) Debugger.Break();
                if (read is RespTypeError)
                {
                    MarkDiagnosticFailed(Diagnostic.cm_GenErrorResponse("tpde01550", "Failed to read property that was on the Property_List", testObject, pid, read));
                    Diagnostic.LogStepOut();
                    return true;
                }


                Reports.MessageTodo("m1955-disperse this metacomment functionality over ALL other tests!");
                // If the response packet carries any meta comment list, each comment marks a
                // failure once past a fixed cutoff. The property is then abandoned with true, even
                // when the list holds no comments.
                if (read.bacnetInPacket.metaComments != null)
                {
                    foreach (var m in read.bacnetInPacket.metaComments.commentList)
                    {
                        if (DateTime.Now > new DateTime(2017, 8, 26, 16, 0, 0))
                        {
                            MarkDiagnosticFailed(Diagnostic.cm_GenErrorResponse("tpde01551", "When reading", testObject, pid, m));
                        }
                    }
                    Diagnostic.LogStepOut();
                    return true;
                }

                BACnetProperty bacProp = read.GetBACnetProperty() as BACnetProperty;
                // Hands the property as read to the object's shelf; ExecuteHelper calls
                // RestoreProperties on the same object in its finally block.
                testObject.ShelveProperty(bacProp);

                BACnetDatatype originalData = bacProp.GetBACnetApplicationData();
                // replacementData is taken before bacProp can be changed for RECORD_COUNT. This
                // keeps the restore and the final comparison using the value as read.
                BACnetDatatype replacementData = originalData.Clone();

                Diagnostic.Log(Diagnostic.cm_ReadValue("Reading Original Value OK", bacProp));


                // For RECORD_COUNT the first write sends 0 instead of the read value. Once that
                // write succeeds, the method stops before the different-value round trip.
                if (pid == PROPERTY_ID.RECORD_COUNT)
                {
                    bacProp.SetValue(new BACnetDatatypeUnsignedInt(0));
                }

                Diagnostic.Log(Diagnostic.cm_WriteTextObjectPropertyValue("Writing Original Value", bacProp));
                int? index = null;
                if (pid == PROPERTY_ID.PRESENT_VALUE)
                {
                    index = 1;
                }

                RespType write;
                // The first write sends back the value just read, with confirmation and comparison
                // required and 3 retries.
                if (writePropertyMultiple)
                {
                    write = testObject.WritePropertyMultipleResp(bacProp, requireConfirm: true, requireCompare: true, index: index, retry: 3);
                }
                else
                {
                    write = testObject.WritePropertyResp(bacProp, requireConfirm: true, requireCompare: true, index: index, retry: 3);
                }
                // Errors are sorted in order. An UNRECOGNIZED_SERVICE reject is accepted. Archive
                // fails without setting the stop flag. WRITE_ACCESS_DENIED is accepted, and
                // OPTIONAL_FUNCTIONALITY_NOT_SUPPORTED is accepted only for
                // LIST_OF_OBJECT_PROPERTY_REFERENCES. UNKNOWN_PROPERTY and VALUE_OUT_OF_RANGE
                // fail. The TRIGGER case depends on the value sent, and anything else fails.
                if (write is RespTypeError)
                {

                    if (write is RespTypeRejectPDU)
                    {
                        if (write.CheckRejectReason(APDURejectPDU.REJECT_REASON.UNRECOGNIZED_SERVICE))
                        {
                            Diagnostic.Log("Wholly acceptable UNRECOGNIZED_SERVICE Reject PDU received. Skipping property");
                            Diagnostic.LogStepOut();
                            return false;
                        }
                        // Before a fixed cutoff date an INVALID_TAG reject is also skipped; after
                        // it, this check no longer applies.
                        if (DateTime.Now < new DateTime(2017, 8, 18))
                        {
                            if (write.CheckRejectReason(APDURejectPDU.REJECT_REASON.INVALID_TAG))
                            {
                                Diagnostic.Log("m1836 - Dodging Cimetrics issue");
                                Diagnostic.LogStepOut();
                                return false;
                            }
                        }
                    }
                    // Because this check comes before WRITE_ACCESS_DENIED, any write error on
                    // Archive is a failure. It returns false, so it is recorded without feeding
                    // the stop flag.
                    if (pid == PROPERTY_ID.ARCHIVE)
                    {
                        MarkDiagnosticFailed(string.Format("{0}.{1} must be writeable, the error [{2}] is not acceptable.", testObject, pid, write));
                        Diagnostic.LogStepOut();
                        return false;
                    }
                    string errorText;
                    if (write.CheckErrorPDU(ERROR_CLASS.PROPERTY, ERROR_CODE.WRITE_ACCESS_DENIED, out errorText))
                    {
                        Diagnostic.Log(string.Format("Wholly acceptable error [{0}] received when attempting write {1}. Skipping property", Diagnostic.cm_FormatError(write), Diagnostic.cm_ObjectPropertyValueWrite(bacProp)));
                        Diagnostic.LogStepOut();
                        return false;
                    }

                    // Only this property may answer OPTIONAL_FUNCTIONALITY_NOT_SUPPORTED; for any
                    // other property the same error reaches the final catch-all failure.
                    if (pid == PROPERTY_ID.LIST_OF_OBJECT_PROPERTY_REFERENCES)
                    {
                        if (write.CheckErrorPDU(ERROR_CLASS.PROPERTY, ERROR_CODE.OPTIONAL_FUNCTIONALITY_NOT_SUPPORTED, out errorText))
                        {
                            Diagnostic.Log(string.Format("Wholly acceptable error [{0}] received when attempting write {1}. Skipping property", Diagnostic.cm_FormatError(write), Diagnostic.cm_ObjectPropertyValueWrite(bacProp)));
                            Diagnostic.LogStepOut();
                            return false;
                        }
                    }


                    // The property was just read successfully, so the device cannot claim it is
                    // unknown.
                    if (write.CheckErrorPDU(ERROR_CLASS.PROPERTY, ERROR_CODE.UNKNOWN_PROPERTY, out errorText))
                    {
                        MarkDiagnosticFailed(string.Format("tpde00864 - {0} is not an acceptable error when writing {1}, we know that the Property exists, we have just read it! WRITE_ACCESS_DENIED would have been appropriate.", Diagnostic.cm_FormatError(write), Diagnostic.cm_ObjectPropertyValue(testObject, bacProp)));
                        Diagnostic.LogStepOut();
                        return true;
                    }
                    // The value being written is the one the device itself returned, so it cannot
                    // be out of range.
                    if (write.CheckErrorPDU(ERROR_CLASS.PROPERTY, ERROR_CODE.VALUE_OUT_OF_RANGE, out errorText))
                    {
                        MarkDiagnosticFailed(string.Format("tpde01243 - {0} is not an acceptable error when attempting to write {1}. How can the value be out of range? We are writing back the value we just read from the IUT", Diagnostic.cm_FormatError(write), Diagnostic.cm_ObjectPropertyValueWrite(testObject, pid, bacProp)));
                        Diagnostic.LogStepOut();
                        return true;
                    }
                    // This error is allowed only when the value written back is TRUE. Writing back
                    // FALSE and getting it fails with true; writing back TRUE and getting it
                    // returns false as an accepted skip.
                    if (pid == PROPERTY_ID.TRIGGER && write.CheckErrorPDU(ERROR_CLASS.PROPERTY, ERROR_CODE.NOT_CONFIGURED_FOR_TRIGGERED_LOGGING, out errorText))
                    {
                        if (bacProp.ToBool() == false)
                        {
                            MarkDiagnosticFailed(string.Format("tpde01244 - {0} is not an acceptable error when trying to write {1}. The spec provides for this error message only when attempting to write TRUE to this property.", Diagnostic.cm_FormatError(write), Diagnostic.cm_ObjectPropertyValueWrite(testObject, pid, bacProp)));
                            Diagnostic.LogStepOut();
                            return true;
                        }
                        Diagnostic.LogStepOut();
                        return false;
                    }





                    // Any error not matched above fails the property and counts toward stopping.
                    MarkDiagnosticFailed(string.Format("tpde01639 - Expected ACK, or [{0}] to {1}, but not [{2}]", Diagnostic.cm_FormatError(ERROR_CLASS.PROPERTY, ERROR_CODE.WRITE_ACCESS_DENIED), Diagnostic.cm_ObjectPropertyValueWrite(bacProp), write));
                    Diagnostic.LogStepOut();
                    return true;
                }

                if (pid == PROPERTY_ID.RECORD_COUNT)
                {
                    Diagnostic.LogStepOut();
                    return false;
                }

                // Object_Identifier gets only the write-back of its original value, not the
                // different-value round trip.
                if (pid == PROPERTY_ID.OBJECT_IDENTIFIER)
                {
                    Reports.MessageTodo("m1917 - Implement a new test for testing writes to object ID");
                    return false;
                }

                // MAC_ADDRESS, MAX_INFO_FRAMES and MAX_MASTER also stop after the unchanged
                // write-back; every other property goes through a different value, a read-back, a
                // restore and a second read-back.
                if (pid != PROPERTY_ID.MAC_ADDRESS && pid != PROPERTY_ID.MAX_INFO_FRAMES && pid != PROPERTY_ID.MAX_MASTER)
                {
                    // introduce a new value, which we then need to write back to the device

                    BACnetDatatype differentData = bacProp.GetBACnetApplicationData().CloneUnique();

                    // For FILE_SIZE the new value is forced to 0 instead of the unique value from
                    // CloneUnique.
                    if (pid == PROPERTY_ID.FILE_SIZE) differentData.SaveValue(0);
                    RespType write2;
                    if (writePropertyMultiple)
                    {
                        // Unlike the first write and the restore, this write is sent with
                        // requireConfirm false.
                        write2 = testObject.WritePropertyMultipleResp(pid, differentData, requireConfirm: false, requireCompare: true, index: index, retry: 3);
                    }
                    else
                    {
                        write2 = testObject.WritePropertyResp(pid, differentData, requireConfirm: false, requireCompare: true, index: index, retry: 3);
                    }
                    // Here OPTIONAL_FUNCTIONALITY_NOT_SUPPORTED fails, since the unchanged write
                    // already succeeded. VALUE_OUT_OF_RANGE marks the step ignored and returns
                    // false. Any other error fails, and these failures return true.
                    if (write2 is RespTypeError)
                    {
                        string errorText;
                        if (write2.CheckErrorPDU(ERROR_CLASS.PROPERTY, ERROR_CODE.OPTIONAL_FUNCTIONALITY_NOT_SUPPORTED, out errorText))
                        {
                            MarkDiagnosticFailed(string.Format("tpde01245 - Failed to write value [{3}] to {0}.{1}, error response is [{2}], but we KNOW Write_Property is supported, so test fails.", testObject, pid, write2, differentData));
                        }
                        else if (write2.CheckErrorPDU(ERROR_CLASS.PROPERTY, ERROR_CODE.VALUE_OUT_OF_RANGE, out errorText))
                        {
                            MarkDiagnosticIgnore(string.Format("tpde01002 - Failed to write value {0}, error response is {1}, we just have to ignore this step.", Diagnostic.cm_ObjectPropertyValueWrite(testObject, PROPERTY_ID.PRESENT_VALUE, differentData), write2));



                            return false;
                        }
                        else
                        {
                            MarkDiagnosticFailed(string.Format("tpde00501 - Failed to write value [{3}] to {0}.{1}, error response is {2}. Test fails.", testObject, pid, write2, differentData));
                        }
                        Diagnostic.LogStepOut();
                        return true;
                    }
                    else
                    {
                        Diagnostic.Log(Diagnostic.cm_WriteTextObjectPropertyValue("Writing New Value", testObject, pid, differentData));

                        if (pid == PROPERTY_ID.PRESENT_VALUE)
                        {

                            Delay(1500);
                            Reports.MessageTodo("m1750 remember to tune this down");
                        }

                        // Read-back uses useCache false and does not shelve, unlike the first
                        // read, so the shelf keeps the original value.
                        RespType readRespType = testObject.ReadPropertyResp(pid, arrayIndex: -1, shelveReadFromReference: false, useCache: false, retry: 3);
                        if (readRespType is RespTypeError)
                        {
                            MarkDiagnosticFailed(string.Format("Failed to read {0}.{1}, error response is {2}. Test fails.", testObject, pid, readRespType));
                            Diagnostic.LogStepOut();
                            return true;
                        }
                        BACnetDatatype readbackData = readRespType.GetBACnetDatatype();

                        // The comparison uses the datatype's Equals against the value sent, not
                        // against the log text.
                        if (false == readbackData.Equals(differentData))
                        {
                            // For Archive a mismatch gets its own message, since the device
                            // accepted the write instead of refusing it.
                            if (pid == PROPERTY_ID.ARCHIVE)
                            {
                                MarkDiagnosticFailed(string.Format("tpde01616 - The read-back value [{0}] does not match the written value [{1}]. Did you mean to respond earlier with WRITE_ACCESS_DENIED? Test fails.", readbackData, Diagnostic.cm_ObjectPropertyValueWrite(testObject, pid, differentData)));
                            }
                            else
                            {
                                MarkDiagnosticFailed(string.Format("tpde00582 - The read-back value [{0}] does not match the written value [{1}], test fails.", readbackData, Diagnostic.cm_ObjectPropertyValueWrite(testObject, pid, differentData)));
                            }
                            Diagnostic.LogStepOut();
                            return true;
                        }



                        // The restore sends replacementData with confirmation required but
                        // comparison off; the read below does the comparison instead.
                        Diagnostic.Log(string.Format("Restoring the original {0}.{1}<-[{2}]", testObject, pid, replacementData));
                        RespType write3;
                        if (writePropertyMultiple)
                        {
                            write3 = testObject.WritePropertyMultipleResp(pid, replacementData, requireConfirm: true, requireCompare: false, index: index, retry: 3);
                        }
                        else
                        {
                            write3 = testObject.WritePropertyResp(pid, replacementData, requireConfirm: true, requireCompare: false, index: index, retry: 3);
                        }
                        if (write3 is RespTypeError)
                        {
                            MarkDiagnosticFailed(string.Format("tpde00583 - Failed to restore [{3}] to {0}.{1}, error response is {2}. Test fails.", testObject, pid, write3, replacementData));
                            Diagnostic.LogStepOut();
                            return true;
                        }
                        Diagnostic.Log("Confirming the original Property wrote back OK");
                        readRespType = testObject.ReadPropertyResp(pid, arrayIndex: -1, shelveReadFromReference: false, useCache: false, retry: 3);
                        if (readRespType is RespTypeError)
                        {
                            MarkDiagnosticFailed(string.Format("Failed to read {0}.{1}, error response is {2}. Test fails.", testObject, pid, readRespType));
                            Diagnostic.LogStepOut();
                            return true;
                        }

                        readbackData = readRespType.GetBACnetDatatype();

                        // The second read-back must equal the value as originally read; any
                        // difference fails with true.
                        if (false == readbackData.Equals(replacementData))
                        {
                            MarkDiagnosticFailed(string.Format("The read-back value [{0}] does not match the written value [{1}], test fails for {2}.{3}", readRespType.GetBACnetProperty(), bacProp, testObject, pid));
                            Diagnostic.LogStepOut();
                            return true;
                        }
                        Diagnostic.Log(Diagnostic.cm_ReadValue("Read back replaced original OK", readRespType.GetBACnetProperty()));
                    }
                }
                Diagnostic.LogStepOut();



            }
            catch (ExceptionUserCancel)
            {
                throw;
            }
            catch (System.TimeoutException)
            {
                throw;
            }
            catch (ProtocolException e)
            {
                // A protocol exception marks the failure but falls through to return false, so it
                // does not set the stop flag.
                MarkDiagnosticFailed("tpde01121 - Protocol Exception: " + e.cosmeticMessage2);
            }
            catch (System.Exception e)
            {
                // Any other exception is logged with its full text, raised as a panic message, and
                // returns true.
                MarkDiagnosticFailed("tpde00659 - " + e);
                Diagnostic.LogStepInOnce(e.ToString());
                Reports.MessagePanic("m1751", e);
                Diagnostic.LogStepOut();
                return true;

            }
            Diagnostic.LogStepOut();
            return false;
        }

        /// <summary>
        /// stopFlag collects any true from TestProp, and skipFlag records an object whose property
        /// list could not be read. Both decide the final verdict after all objects are tried.
        /// </summary>
        protected void ExecuteHelper(bool writePropMultiple = false)
        {
            bool stopFlag = false;
            bool skipFlag = false;

            Diagnostic.Log("For each Object in the Device, for each Property, attempt a write to that Property");
            CandidateBuilder cb = new CandidateBuilder(device);

            // False when the device lacks a sample of some supported type. This blocks a success
            // verdict but does not stop testing.
            bool allTypesPresent = cb.AddOneSampleObjectIDofEachSupportedType(this);

            foreach (var o in cb.candidateObjectIDlist)
            {
                CheckShutdownRequested();
                // A new object wrapper is built per candidate; its shelved properties are restored
                // in the finally below.
                BACnetObject testObject = BACnetObject.Factory(device, o);
                try
                {
                    Diagnostic.Log("Establishing list of Properties for " + testObject);
                    string error;
                    List<PROPERTY_ID> propertiesToConsider = testObject.EstablishListOfProperties(out error);
                    // A null list fails the diagnostic and sets skipFlag. continue still runs the
                    // finally, so the restore is attempted.
                    if (propertiesToConsider == null)
                    {
                        MarkDiagnosticFailed(string.Format("Could not read PropertyList for {0}, retry test later.", testObject));
                        skipFlag = true;
                        continue;
                    }

                    // A list missing Object_Type, Object_Identifier or Object_Name only raises a
                    // panic message; the properties are still tested.
                    if (false == propertiesToConsider.Contains(PROPERTY_ID.OBJECT_TYPE)
                        || false == propertiesToConsider.Contains(PROPERTY_ID.OBJECT_IDENTIFIER)
                        || false == propertiesToConsider.Contains(PROPERTY_ID.OBJECT_NAME))
                    {
                        Reports.MessagePanic("m1975 - property list missing properties");
                    }

                    foreach (PROPERTY_ID pid in propertiesToConsider)
                    {
                        CheckShutdownRequested();
                        // f starts true, so an exception escaping TestProp counts as a stop, just
                        // like a returned true.
                        bool f = true;
                        try
                        {
                            f = TestProp(testObject, pid, writePropMultiple);
                        }
                        catch (Exception)
                        { }

                        // The |= keeps stopFlag set once any property returns true.
                        stopFlag |= f;
                        CheckStopOnError(stopFlag);
                        // The break leaves only the property loop; the restore still runs, and the
                        // next object is tried after its shutdown check.
                        if (staticsForBaseLib.stopDiagnosticsAndScans) break;
                    }
                }
                finally
                {
                    Diagnostic.Log("Restoring all Properties for " + testObject);
                    // Runs after normal completion, continue, break or an escaping exception, so
                    // every object tried gets a restore.
                    testObject.RestoreProperties();

                    Diagnostic.Log("");

                }

            }
            // Success needs no stop, all types present and no skipped object. For example, with
            // all types present but one unreadable property list, skipFlag leaves the run with
            // only that failure and no success mark.
            if (stopFlag == false)
            {
                if (allTypesPresent == false)
                {
                    MarkDiagnosticSkippingTest("tpde01292 - Not all supported Object Types were present in the IUT, cannot mark 'success'.");
                }
                else
                {
                    if (skipFlag == false)
                    {
                        MarkDiagnosticSuccess();

                    }
                }
            }



        }

        protected override void Execute()
        {
            Diagnostic.Log("Running test with \"WriteProperty\"");
            // Passing false makes every write in TestProp use single WriteProperty.
            ExecuteHelper(false);

        }
    }


}
