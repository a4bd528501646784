using System;
using System.Linq;
using BACnetLibrary;
using DiagnosticPrivate;
using BaseLibrary;
using Diagnostics;
using System.Windows.Forms;
using Reporters;
using GUILibrary;
using DiagnosticSupport;

namespace Diagnostics
{
    /// <summary>
    /// Diagnostic BITS_00501
    /// Some of the subtests are taken from the Classic Diagnostic 9.10.1 as that test is now deprecated
    /// </summary>
    public class BITS_00501_If_Subscribe___COV_allowed_comma_confirm_COV_related_Properties_exist : DiagnosticNew
    {
        public BITS_00501_If_Subscribe___COV_allowed_comma_confirm_COV_related_Properties_exist(myTreeNode deviceTreeNode) : base(deviceTreeNode) {
            approximateDurationSecondsPerObject = 2;
            // The MS/TP estimate is four times the per-object time: 2 * 4 = 8 seconds.
            approximateDurationSecondsPerObjectMSTP = 2 * 4;

        }

        /// <summary>
        /// Confirm that the COV related properties exist for the given object
        /// </summary>
        /// <param name="testObject">Object we are checking</param>
        private bool ValidateCOVtrue(BACnetObject testObject)
        {
            // Binary objects return true without a read, so they never fail here.
            if(testObject.isBinary == true)
            {
                // Binary object covered seprately 
                return true;
            }

            // Objects whose type cannot have COV_Increment pass unread. Only a ComplexAck passes,
            // so an error, reject or timeout all fail.
            if (testObject.couldHaveProperty(PROPERTY_ID.PROP_COVINCREMENT))
            {
                Log(string.Format("Confirming that {0} exist", cm_ObjectPropertyPair(testObject, PROPERTY_ID.PROP_COVINCREMENT)));
                RespType resp = testObject.ReadPropertyResp(PROPERTY_ID.PROP_COVINCREMENT);
                if (resp is RespTypeComplexAck)
                    return true;
                else
                {
                    MarkDiagnosticFailed(cm_GenErrorResponse("tpde01574", "Reading required property", testObject, PROPERTY_ID.PROP_COVINCREMENT, resp));
                    return false;
                }
            } else
            {
                // The object can't have the property - irrelevant for this test
                return true;
            }
        }

        /// <summary>
        /// Confirm that the COV properties do NOT exist for the given object
        /// </summary>
        /// <param name="testObject">The object we are checking</param>
        private bool ValidateCOVfalse(BACnetObject testObject)
        {
            if (testObject.isBinary == true)
            {
                // Binary object covered seprately 
                return true;
            }

            // If we have reached this point, we are testing for the presence of PROP_COVINREMENT
            // There won't ever be a test on binary objects because they all just support PROP_CHANGE_OF_STATE
            Log(string.Format("Confirming that {0} does NOT exist", cm_ObjectPropertyPair(testObject, PROPERTY_ID.PROP_COVINCREMENT)));
            RespType resp = testObject.ReadPropertyResp(PROPERTY_ID.PROP_COVINCREMENT);
            // Anything other than a PROPERTY / UnknownProperty error fails, including a successful
            // read of the property.
            if (resp.CheckErrorPDU(BACnetLibrary.MessageTypeApp.ERROR_CLASS.PROPERTY, BACnetLibrary.MessageTypeApp.ERROR_CODE.UnknownProperty, out string errortxt) == false)
            {
                MarkDiagnosticFailed(cm_GenErrorResponse("tpde01575", "Reading required property", testObject, PROPERTY_ID.PROP_COVINCREMENT, resp, BACnetLibrary.MessageTypeApp.ERROR_CLASS.PROPERTY, BACnetLibrary.MessageTypeApp.ERROR_CODE.UnknownProperty));
                return false;
            }
            else
                return true;
        }

        private bool ValidateCOVproperties(BACnetObject testObject)
        {
            if (testObject.supportsCOVforPV != null)
            {
                if (testObject.supportsCOVforPV.Value)
                    return ValidateCOVtrue(testObject);
                else
                    return ValidateCOVfalse(testObject);
            } else
            {
                // Execute skips objects with a null value first, so it never reaches this throw.
                throw new ProgrammingException("m1919");
            }
        }

        protected override void Execute()
        {
            // Runs only after the confirmed-COV registration diagnostic. When that check fails,
            // nothing is read.
            if (DependencyCheckFails("tpde01576", typeof(BC_9_10_1_1_Register_for_Confirmed_COV_Notifications))) return;

            bool foundEvidenceOfFailure = false;
            foreach (BACnetObject obj1 in device.allObjects)
            {
                if (obj1 is BACnetObjectWithPresentValue == false)
                    continue;
                // A null value means COV support was not determined for this object, so it is left
                // out rather than guessed.
                if (obj1.supportsCOVforPV == null)
                {
                    continue;
                }
                // The compound OR evaluates ValidateCOVproperties every time, so one failure does
                // not stop the remaining objects from being checked.
                foundEvidenceOfFailure |= !ValidateCOVproperties(obj1);
            }

            if (!foundEvidenceOfFailure)
            {
                MarkDiagnosticSuccess();
            }
        }
    }
}
