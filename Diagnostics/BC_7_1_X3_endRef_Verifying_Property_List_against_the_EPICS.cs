/*
 * Sanity-checks each object's Property_List on the device under test; no EPICS is compared.
 * Execute reads the protocol revision once, then reads Property_List for every object in turn. An
 * error response ends the whole run at that object: Unknown_Property makes it an ignore and any
 * other error a failure. A successful read is scanned for the four properties that must not be
 * listed, and each one found is recorded as a failure while the loop moves on to later objects.
 * Success is marked only when the loop finishes with no such failure recorded.
 */
using System;
using System.Collections.Generic;
using BACnetLibrary;
using BaseLibrary;
using DiagnosticSupport;
using GUILibrary;

using static BACnetLibrary.BACnetEnums;
using static BACnetLibrary.MessageTypeApp;
using static DiagnosticSupport.CommunicationsLibrary;
using static DiagnosticSupport.DConstants;
using static Reporters.Constants;
using Reporters;

namespace Diagnostics
{
    public class BC_7_1_X3_endRef_Verifying_PropertyǂList_against_the_EPICS : DiagnosticNew
    {
        // constructor

        public BC_7_1_X3_endRef_Verifying_PropertyǂList_against_the_EPICS(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            isWriteDiagnostic = false;
            isDeveloperOnly = false;
            // Needed because Execute walks device.allObjects and reads the device's protocol
            // revision.
            requiresDeviceObject = true;
            approximateDurationSeconds = 2;
            approximateDurationSecondsMSTP = 21;
        }

        #region DIAGNOSTIC CODE  -------------------------------------------


        protected override void Execute()
        {
            bool diagFailed = false;

            Diagnostic.Log("Note: This test does not (yet) test against an actual EPICS. It just does a quick sanity test.");
            Diagnostic.Log("Check if Revision 14 or less");
            // Kept as protRev so the Unknown_Property branch below can tell an old device from a
            // newer one.
            uint protRev = ConfirmProtocolRevisionRead(false);
            Diagnostic.Log("Reading Property_List (Should return Unknown_Property if Rev < 14)");
            foreach (BACnetObject obj in device.allObjects) {
                Reports.MessageTodo("m1744 - check against actual loaded EPICS", ReleaseTarget.Future);

                List<PROPERTY_ID> propList = BACnetObject.GetPropertyListUsingRPM(PROPERTY_ID.PROP_REQUIRED, obj.propObjectID.objectID.objectType, device.protocolRevision.value.ToUInt());

                // An index of -1 gives no array index, so the whole list is requested in one
                // response.
                RespType resp = obj.ReadPropertyResp(PROPERTY_ID.PROP_PROPERTY_LIST, -1, true);
                if (resp is RespTypeError) {
                    if (resp.CheckErrorPDU(ERROR_CLASS.PROPERTY, ERROR_CODE.UNKNOWN_PROPERTY, out string description)) {
                        // see Clause 19.2.4 "hould also return an Unknown_Property error if this revision of the BACnet protocol does not support this property."
                        if (protRev < 14) {
                            // Unknown_Property from a device below revision 14 is the expected
                            // answer, so the whole diagnostic is ignored and no further objects
                            // are checked.
                            MarkDiagnosticIgnore(String.Format("Ignoring test because Protocol Revision is {0} and Property_List only introduced in Revision 14", protRev));
                            return;
                        }
                    }
                    // This branch is reached when Unknown_Property came from a device at revision
                    // 14 or later, because it tests the same error class and code as above; the
                    // outcome is again an ignore, not a failure.
                    if (resp.CheckErrorPDU(expectedClass: ERROR_CLASS.PROPERTY, expectedCode: ERROR_CODE.UNKNOWN_PROPERTY, out description)) {
                        MarkDiagnosticIgnore($"tpde01285 - Cannot read due to packet size limits. Please contact us.. info@vendor.example");

                        Reports.MessageTodo("m1742 - implement individual reads");
                        return;
                    }
                    else {
                        // Any other error fails, and the return after the if/else stops the test
                        // at this object in both cases.
                        MarkDiagnosticFailed($"tpde01286 - Unexpected response [{resp}] received. Either the property list or Unknown Property to be returned");
                    }

                    return;
                }

                // The cast yields null when the response carries some other property type.
                BACnetPropertyPropertyList pLresp = resp.GetBACnetProperty() as BACnetPropertyPropertyList;
                if (pLresp == null) {
                    MarkDiagnosticProgramError("m1743");
                    return;
                }

                Diagnostic.Log(String.Format("Property_List read successfully, checking {0} for common properties that should be excluded..", obj));
                foreach (var foundPropertyDatatype in pLresp.values) {
                    // 75 = object_identifier
                    // 79 = object_name
                    // 77 = Object_Type
                    // 371 = Property_List
                    if (foundPropertyDatatype.ToInt() == 75 || foundPropertyDatatype.ToInt() == 79 || foundPropertyDatatype.ToInt() == 77 || foundPropertyDatatype.ToInt() == 371) {
                        // The failure is recorded but the scan continues, so several offending
                        // properties and objects can each be reported in one run.
                        MarkDiagnosticFailed($"tpde01287 - Property [{foundPropertyDatatype}] should not appear in Property_List");
                        diagFailed = true;
                    }
                }

            }

            // diagFailed only records failures from the property scan; the early returns above
            // never reach this point.
            if (diagFailed == false) {
                MarkDiagnosticSuccess();
            }
        }

        #endregion

        #region REFERENCE AND SUPPORT
        #endregion

    }
}
