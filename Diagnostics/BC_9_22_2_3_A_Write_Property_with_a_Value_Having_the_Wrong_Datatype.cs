/*
 * Checks that a device rejects a write carrying the wrong datatype and leaves the property
 * unchanged. Each candidate object's Property_List, plus three properties the list omits, is
 * tested one property at a time. The test reads a baseline value, writes a deliberately
 * wrong-typed value with WriteProperty or WritePropertyMultiple, classifies the reply, and then
 * reads the property again to compare it with the baseline. somethingFailed collects failures
 * across all properties, and atLeastOneSuccess records whether any property was tested at all.
 * Together they choose success, a silent end after failures already marked, or ignore.
 */
using GUILibrary;
using System;

using BaseLibrary;
using DiagnosticLibrary;

using System.Windows.Forms;

using BACnetLibrary;
using DiagnosticSupport;
using System.Linq;
using System.Collections.Generic;

using DeviceKnowledgeBase;

namespace Diagnostics
{
    /// <summary>
    /// Built on DiagnosticNew. Execute fixes the service to WriteProperty, and ExecuteHelper holds
    /// all the logic, parameterised by the service.
    /// </summary>
    public class BC_9_22_2_3_A_Write_Property_with_a_Value_Having_the_Wrong_Datatype : DiagnosticSupport.DiagnosticNew
    {
        public BC_9_22_2_3_A_Write_Property_with_a_Value_Having_the_Wrong_Datatype(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            // These durations are per object, since the run time grows with the number of objects
            // tested.
            approximateDurationSecondsPerObject = 1;       // IP
            approximateDurationSecondsPerObjectMSTP = 4;   // MSTP

            isWriteDiagnostic = true;
        }

        override protected void Execute()
        {
            ExecuteHelper(APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROPERTY);
        }

        /// <summary>
        /// The svc argument picks both the write call and the name used in messages. Any value
        /// other than WRITE_PROPERTY is treated as WritePropertyMultiple.
        /// </summary>
        protected void ExecuteHelper(APDUConfirmedService.CONFIRMED_SERVICE svc)
        {
            // The protocol revision is read once up front. Below revision 4, a write that is
            // accepted instead of refused is not counted as a failure.
            uint rev = ConfirmProtocolRevisionRead();
            bool somethingFailed = false;

            string servicename;
            if (svc == APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROPERTY)
                servicename = "WriteProperty";
            else
                servicename = "WritePropertyMultiple";

            if (!ConfirmProtocolServiceSupported(svc))
            {
                MarkDiagnosticIgnore("tpde00282 - Device does not support {0}, ignoring test", servicename);
                return;
            }
                                // Find an object and write to it/read from it.
            ConfirmObjectListRead();

            if (DependencyCheckFails("tpde00835", typeof(BITS_00220_Read_then_write_all_of_each_Object_aposs_Property_List_aposs_Properties))) return;

            bool atLeastOneSuccess = false;

            DiagnosticSupport.CandidateBuilder builder = new DiagnosticSupport.CandidateBuilder(device);
            builder.AddAllObjects();

            // Without a focus setting this falls through. The empty loop then leaves
            // atLeastOneSuccess false, and the final branch marks Ignore a second time.
            if(builder.bacnetObjectList.Count() == 0)
            {
                MarkDiagnosticIgnore("tpde00295 - No suitable BACnet Objects found to test.");

                if (builder.isObjectTypeFocusSet)
                {
                    MarkDiagnosticIgnore("   Note: Object Type focus has been set in settings to [{0}]", Diagnostic.focusObjectType);
                    return;
                }
            }

            foreach (BACnetObject bacnetObject in builder.bacnetObjectList)
            {
                BACnetProperty property = null;             // the one that we will write to
                BACnetDatatype presentValue = null;         // the value of that property a lil' bit ago

                BACnetPropertyPropertyList bacnetPropertyPropertyList = bacnetObject.ReadProperty(PROPERTY_ID.PROPERTY_LIST, -1, false) as BACnetPropertyPropertyList;

                // Property_List values are copied into a new list, so the three added identifiers
                // do not change the property object that was read.
                List<PROPERTY_ID> candidateProperties = new List<PROPERTY_ID>(bacnetPropertyPropertyList.Values);
                // force-add the properties that Property_List does not contain
                candidateProperties.Add(PROPERTY_ID.OBJECT_IDENTIFIER);
                candidateProperties.Add(PROPERTY_ID.OBJECT_NAME);
                candidateProperties.Add(PROPERTY_ID.OBJECT_TYPE);

                foreach (PROPERTY_ID j in candidateProperties)
                {
                    bool iterationFail = false;

                    // Filter out properties that don't fit with the specified commandline flags
                    if (!builder.isFocusProperty(j))
                        continue;

                    // Log_Buffer requires a ReadRange, whereas other types require a ReadProperty, resulting in a wrong tag/type combination and an exception
                    if (j == PROPERTY_ID.LOG_BUFFER)
                    {
                        Diagnostic.Log("Skipping Log_Buffer, this can only be read using ReadRange.", true);
                        continue;
                    }

                    Diagnostic.Log("Testing: " + Diagnostic.cm_ObjectPropertyPair(bacnetObject, j), true);

                    // Read it
                    BACnetProperty currentlyPresent = bacnetObject.ReadProperty(j, -1, false);
                    // presentValue is the baseline that the post-write read is compared against to
                    // prove the bad write changed nothing.
                    presentValue = currentlyPresent.GetBACnetApplicationData();
                    property = currentlyPresent;

                    // The base property supplies a datatype that it considers illegal for itself,
                    // which is used as the wrong-typed write value.
                    BACnetDatatype illegalForProperty = currentlyPresent.GetIllegalDummyDatatypeForWriteTest();

                    // Write a ?bad? value...
                    Diagnostic.Log(String.Format("Attempting bad {0} to {1}.{2} <- {3}", servicename, bacnetObject, property.propertyID, illegalForProperty), true);

                    RespType resp;
                    if (svc == APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROPERTY)
                        resp = bacnetObject.WriteProperty((PROPERTY_ID)property.propertyID.Value, illegalForProperty, null, -1, true, false, 3, true);
                    else
                        resp = bacnetObject.WritePropertyMultiple((PROPERTY_ID)property.propertyID.Value, illegalForProperty, null, -1, true);


                    // A timeout fails outright. Error-type replies are then judged by their reject
                    // reason or error class and code, and anything else is handled as an accepted
                    // write.
                    if (resp as RespTypeTimeout != null)
                    {
                        MarkDiagnosticFailed("tpde00178 - Timeout");
                        somethingFailed = true;
                        iterationFail = true;
                    }
                    else if (resp as RespTypeError != null)  // which includes RespTypeRejectPDU and RespTypeErrorPDU
                    {
                        // Reject PDUs or Error PDUs are the expected behaviors - if it accepted the wrong datatype being written we will fail the test
                        if (resp as RespTypeRejectPDU != null)
                        {
                            // Check if the device sends back a valid reason rejecting the illegal access
                            RespTypeRejectPDU rPDU = resp as RespTypeRejectPDU;

                            // Only INVALID_PARAMETER_DATATYPE and INVALID_TAG are accepted as
                            // reject reasons; any other reason fails this property.
                            if (rPDU._rejectReason != APDURejectPDU.REJECT_REASON.INVALID_PARAMETER_DATATYPE
                                && rPDU._rejectReason != APDURejectPDU.REJECT_REASON.INVALID_TAG)
                            {
                                somethingFailed = iterationFail = true;
                            }
                        }
                        else if (resp as RespTypeErrorPDU != null)
                        {
                            string isRecommended;
                            // Either PROPERTY/WRITE_ACCESS_DENIED or PROPERTY/INVALID_DATATYPE is
                            // accepted. WRITE_ACCESS_DENIED covers properties that cannot be
                            // written at all.
                            if (!resp.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.WRITE_ACCESS_DENIED, out isRecommended)
                                && !resp.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.INVALID_DATATYPE, out isRecommended))
                            {
                                // Everything else raises a failure
                                somethingFailed = iterationFail = true;
                            }
                        }
                        else
                        {
                            MarkDiagnosticFailed("tpde01425 - Unexpected message: " + resp);
                            somethingFailed = iterationFail = true;
                        }
                        // iterationFail is reset for each property, so this detailed message
                        // reports only this property's reply.
                        if(iterationFail)
                        {
                            MarkDiagnosticFailed("tpde01424 - Error PDU [{0}] is not an appropriate response for invalid data write to {1}.{2}<-[{3}]", resp, bacnetObject, property.propertyID, illegalForProperty);
                            MarkDiagnosticFailed("    ASHRAE 135.1 - 9.22.2.3 requires one of the following responses (IF the property is writable):");
                            MarkDiagnosticFailed("        BACnet-Error PDU  - Error Class = PROPERTY, Error Code = INVALID_DATATYPE");
                            MarkDiagnosticFailed("        BACnet-Reject-PDU - Reject Reason = INVALID_PARAMETER_DATATYPE");
                            MarkDiagnosticFailed("        BACnet-Reject-PDU - Reject Reason = INVALID_TAG");
                        }
                    } 
                    else
                    {
                        // If it's not an error, then MarkDiagnosticFailed
                        // Devices below protocol revision 4 are not failed here.
                        if(rev >= 4)
                        {
                            MarkDiagnosticFailed("tpde00180 - Did not receive an Error PDU for illegal data format write to {0}.{1}<-[{2}], received: {3}", bacnetObject, property.propertyID.Value, illegalForProperty, resp);
                            somethingFailed = iterationFail = true;
                        }

                        if(resp as RespTypeRejectPDU != null)
                        {
                            RespTypeRejectPDU rPDU = resp as RespTypeRejectPDU;
                            if (rPDU._rejectReason != APDURejectPDU.REJECT_REASON.INVALID_PARAMETER_DATATYPE &&
                                rPDU._rejectReason != APDURejectPDU.REJECT_REASON.INVALID_TAG)
                            {
                                MarkDiagnosticFailed("tpde00181 - Wrong Reject Reason {0}", rPDU.ToString());
                                
                                somethingFailed = iterationFail = true;

                            }
                        }

                    }
                    
                    // Check to see if the property that we attempted to write has been changed...
                    BACnetProperty readPropertyPostCheck = bacnetObject.ReadProperty((PROPERTY_ID)property.propertyID.Value, -1, true);
                    // The property is read again whatever the reply was. A write that was refused
                    // must still leave the value unchanged.
                    if (readPropertyPostCheck == null)
                    {
                        MarkDiagnosticFailed("tpde01429 - Could not read {0}.{1}, test fails.", bacnetObject, property.propertyID);
                        somethingFailed = iterationFail = true;
                    }
                    else
                    {

                        BACnetDatatype postCheck = readPropertyPostCheck.GetBACnetApplicationData();
                        // Local_Time changes over time, so it is compared with a tolerance
                        if (j == PROPERTY_ID.LOCAL_TIME)
                        {
                            // Local_Time moves on between the two reads, so it is compared with
                            // the tolerance of 10 passed to BACnetTime.Equals instead of an exact
                            // match.
                            BACnetTime t1 = postCheck as BACnetTime;
                            if (!t1.Equals(presentValue as BACnetTime, 10))
                            {
                                MarkDiagnosticFailed(
                                    "tpde01565 - The data for {0}.{1} was changed to {2}, test fails.", bacnetObject, property.propertyID, readPropertyPostCheck);
                                somethingFailed = iterationFail = true;

                            }
                        }
                        else if (!postCheck.Equals(presentValue))
                        {
                            MarkDiagnosticFailed("tpde01430 - The data for {0}.{1} was changed to {2}, test fails.", bacnetObject, property.propertyID, readPropertyPostCheck);
                            somethingFailed = iterationFail = true;
                        }
                    }

                    // This is set for every property that was tested, passed or failed. It only
                    // proves the test ran against something.
                    atLeastOneSuccess = true;     // if we have run this test against at least one field, at least once, then we have a valid test.
                }   // candidateProperties
            }   // bacnetObject
            // Success is marked only when nothing failed. Failures were already reported one by
            // one, so nothing more is marked here in that case.
            if (atLeastOneSuccess)
            {
                if (!somethingFailed)
                    MarkDiagnosticSuccess();
            }
            else
            {
                MarkDiagnosticIgnore("tpde00296 - No suitable Object and Property found, ignoring test.");
            }
        }
    }
}
