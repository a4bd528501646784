/*
 * Checks that a device's AddListElement service appends one element to a list property. The test
 * reads the Recipient List of the first suitable Notification Class object and builds an element
 * that is not already in it. It adds that element, reads the list back, and expects one more
 * entry, including the new one. Unsupported objects, properties or services are marked as ignored
 * rather than failed, and the write-and-verify path reports failure. Execute marks success only
 * when ExecuteHelper returns true and nothing has already marked the result.
 */
using System;
using System.Collections.Generic;
using System.Runtime;
using System.Linq;
using BACnetLibrary;
using Reporters;
using BaseLibrary;
using BDT_Functions;
using DiagnosticSupport;
using GUILibrary;

namespace Diagnostics
{
    public class BC_9_14_1_1_A_Adding_a_single_element_to_a_list_by_OID : DiagnosticNew
    {
        #region Initialisation code

        protected void SetupCommon()
        {
            // This diagnostic changes the device's list property, so it is flagged as a write
            // diagnostic.
            isWriteDiagnostic = true;
            isDeveloperOnly = false;
            requiresDeviceObject = true;
            approximateDurationSeconds = 2;
            Reports.MessageTodo("m0901 - Review this in 9 months (after my release of the Schedule code)" );
            // Extends the list of users this diagnostic is included for.
            includedUserList.Add("@vendor-one.example");
            includedUserList.Add("@vendor-two.example");
            includedUserList.Add("testuser");
            includedUserList.Add("@partner.example");
        }

        public BC_9_14_1_1_A_Adding_a_single_element_to_a_list_by_OID(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            SetupCommon();
        }

        #endregion Initialisation code

        #region Diagnotic User Interface code

        #endregion Diagnotic User Interface code

        /// <summary>
        /// Turns a read response into a typed list and stops the diagnostic on bad input. A null
        /// property is a diagnostic failure, while a generic or non-list property is a programming
        /// error. A negative expected count, which is the default -1, skips the size check. For
        /// example, with expected 4 and 3 values returned, it throws a diagnostic failure.
        /// </summary>
        protected BACnetPropertyTypeList SanityCheckList(string tpde, RespType resp, int expected=-1)
        {
            BACnetProperty resp_as_property = resp.GetBACnetProperty();
            if (resp_as_property == null)
            {
                throw new ExceptionDiagFail("m0919 at " + tpde);
            }
            else if (resp_as_property is BACnetPropertyGeneric)
            {
                throw new ProgrammingException("m1663 - Cannot deal with generic properties of this type. Make a BACnetProperty class: " + resp_as_property.propertyID.ToString(), null);
            }
            else if (!(resp_as_property is BACnetPropertyTypeList))
            {
                throw new ProgrammingException("m1051 - Make this BACnetProperty a BACnetPropertyTypeList", null);
            }

            BACnetPropertyTypeList resp_as_types = resp_as_property as BACnetPropertyTypeList;
            if (expected >= 0)
            {
                if (!(resp_as_types.values.Count == expected))
                {
                    throw new ExceptionDiagFail(String.Format(tpde + " - Expected {0} but received {1} items in Recipient List", expected, resp_as_types.values.Count));
                }
            }
            return resp_as_types;
        }

        [Obsolete("class.MakeUniqueItem is a better way of doing this")]
        protected BACnetDatatype MakeUniqueDatatype(IEnumerable<BACnetDatatype> rlist, Type bacnetDatatype_Type)
        {
            // Creates a default instance of the given type by reflection and then calls
            // MakeMeUnique so it differs from the entries in rlist.
            BACnetDatatype retVal;
            try
            {
                retVal = (BACnetDatatype)Activator.CreateInstance(bacnetDatatype_Type);
            }
            catch
            {
                // Reflection fails when the type has no parameterless constructor, and that is
                // reported as a programming error.
                throw new ProgrammingException("m1052 - Create a parameterless constructor for " + bacnetDatatype_Type, null);
            }
            retVal.MakeMeUnique(rlist);
            return retVal;
        }

        protected override void Execute()
        {
            // A true result alone is not enough for success, because ignore paths also return true
            // after marking the diagnostic.
            if (ExecuteHelper(BACnetEnums.OBJECT_TYPE.OBJECT_NOTIFICATION_CLASS, PROPERTY_ID.PROP_RECIPIENT_LIST, typeof(BACnetDestination)) && !diagnosticMarked)
            {
                MarkDiagnosticSuccess();
            }
        }

        // Returns TRUE if this test is important enough to keep going with the overall test
        // False if it has failed in a way thta means we should not continue
        protected Boolean ExecuteHelper(
            BACnetEnums.OBJECT_TYPE objectType
            , PROPERTY_ID propertyId
            , Type dataType
            )
        {
            // [0]	Ignore this Subtest if no objects of data-type x are supported
            Boolean testIsNecessary = ConfirmObjectTypesSupported(objectType, true);
            if (!testIsNecessary)
            {
                // Returning true means the overall test may go on even though this subtest does
                // not apply.
                return true;
            }

            ConfirmProtocolRevisionRead();

            CandidateBuilder cb = new CandidateBuilder(device);
            BACnetObject o = cb.FindFirstSuitableObject(objectType, true, true, false);

            Diagnostic.Log(String.Format("Step 1: Testing Object Type [{0}], Property [{1}]", objectType, propertyId), true);

            // The abort and error checks below both inspect this single response, in order.
            RespType resp = o.ReadPropertyResp(propertyId, -1, true);
            ErrorChecker em_unsupportedProperty = new ErrorChecker(this, "tpde01730");
            // A segmentation-not-supported abort means the list could not be read at all, so the
            // test is ignored instead of failed.
            em_unsupportedProperty.MarkIgnoreAndQuit("tpde01725", MessageTypeApp.ABORT_REASON.SEGMENTATION_NOT_SUPPORTED);
            if (em_unsupportedProperty.CheckForQuitDueToAbort("tpde01726", resp))
            {
                MarkDiagnosticIgnore(String.Format("tpde01727 - Unable to read Object Type [{0}], Property [{1}]. Ignoring this particular test.", objectType, propertyId));
                return true;
            }

            ErrorChecker em_unknownProperty = new ErrorChecker(this, "tpde00620");
            // An unknown-property error also leads to ignoring the test.
            em_unknownProperty.JustIgnoreAndQuit("tpde00492", MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.UNKNOWN_PROPERTY);
            if (em_unknownProperty.CheckForQuit("tpde01480", resp))
            {
                MarkDiagnosticIgnore(String.Format("tpde01728 - Unable to read Object Type [{0}], Property [{1}]. Ignoring this particular test.", objectType, propertyId));
                return true;
            }

            BACnetPropertyTypeList rlist_temp = SanityCheckList("tpde00622", resp);
            // The new element is built from a clone, so rlist_temp keeps the list exactly as it
            // was first read, and its count stays the baseline for the readback.
            BACnetPropertyTypeList rlist = rlist_temp.Clone() as BACnetPropertyTypeList;

            Diagnostic.Log(String.Format("Step 2: ReadProperty ACK received: {0}", Diagnostic.cm_ObjectPropertyValue(rlist_temp)), true);

            BACnetDatatype newRecipient = rlist.MakeUniqueItem();

            Diagnostic.Log(String.Format("Step 3: Writing AddListElement {0}", Diagnostic.cm_ObjectPropertyValueWrite(o, propertyId, newRecipient)), true);

            RespType rt5 = o.AddListElement(propertyId, newRecipient);
            ErrorChecker respType5_errorMessage = new ErrorChecker(this, "tpde00621");
            // Only when the device does not claim the AddListElement service is an
            // unrecognized-service reject tolerated.
            if (!this.ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.addListElement, false, false))
            {
                respType5_errorMessage.MarkIgnoreAndQuit("tpde01481", BACnetLibrary.APDURejectPDU.REJECT_REASON.UNRECOGNIZED_SERVICE);
            }
            // A write-access-denied error is tolerated too. For any response that CheckForQuit
            // reports as quitting, the helper returns false.
            respType5_errorMessage.MarkIgnoreAndQuit("tpde01482", MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.WRITE_ACCESS_DENIED);
            if (respType5_errorMessage.CheckForQuit("tpde01483 - When attempting ADD_LIST_ELEMENT: ", rt5)) return false;

            Diagnostic.Log("Step 4: Good reponse: " + rt5, true);

            Diagnostic.Log("Step 5: Reading back freshly written " + propertyId.ToString(), true);
            rt5 = o.ReadPropertyResp(propertyId);
            // The readback must hold exactly one more item. For example, 3 recipients before the
            // add means 4 are required here.
            BACnetPropertyTypeList rlist2 = SanityCheckList("tpde00624", rt5, rlist_temp.values.Count + 1);
            Boolean foundExpectedNewValue = false;
            foreach (BACnetDatatype destinationReturned in rlist2.values)
            {
                // Matching relies on the datatype's Equals override, so a device that reorders the
                // list still passes.
                if (destinationReturned.Equals(newRecipient))
                {
                    foundExpectedNewValue = true;
                    break;
                }
            }
            if (!foundExpectedNewValue)
            {
                // A correct count is not enough. The element that was written must appear, or the
                // diagnostic fails.
                MarkDiagnosticFailed(String.Format("tpde00625 - Expected value [{0}] not found.", newRecipient));
                return false;
            }
            return true;
        }
    }
}
