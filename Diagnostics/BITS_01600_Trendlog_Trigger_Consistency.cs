/*
 * Goes through every Trendlog and Trendlog_Multiple object and reads Logging_Type. When it is
 * Triggered, the Trigger property must be readable, and each object whose Trigger read returns an
 * error fails the test. Success is marked only if no object failed.
 */
using System;
using BACnetLibrary;
using GUILibrary;

namespace Diagnostics
{
    public class BITS_01600_Trendlog_Trigger_Consistency : DiagnosticSupport.DiagnosticNew
    {
        public BITS_01600_Trendlog_Trigger_Consistency(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
        }

        protected override void Execute()
        {
            Diagnostic.Log("If Trendlog Object Logging_Type is Triggered, ensure that Trigger property exists");

            // Build the list of objects to test
            DiagnosticSupport.CandidateBuilder builder = new DiagnosticSupport.CandidateBuilder(device);
            builder.AddCandidateObjectOfType(BACnetEnums.OBJECT_TYPE.OBJECT_TRENDLOG);
            builder.AddCandidateObjectOfType(BACnetEnums.OBJECT_TYPE.OBJECT_TRENDLOG_MULTIPLE);

            bool fail = false;
            foreach (BACnetDatatypeObjectIdentifier objectID in builder.candidateObjectIDlist)
            {
                BACnetObject obj = BACnetObject.Factory(device, objectID);

                // A nullable result is compared with the Triggered value, so a null (an unread
                // Logging_Type) compares false and the object is skipped.
                uint? loggingType = obj.ReadPropertyUint(PROPERTY_ID.PROP_LOGGING_TYPE);
                if (loggingType == (uint)BACnetEnums.LOGGING_TYPE.LOGGING_TYPE_TRIGGERED)
                {
                    RespType resp = obj.ReadPropertyResp(PROPERTY_ID.PROP_TRIGGER, -1, true, false, 3, 5000, null);
                    // Only an error response counts as a missing Trigger; any other response is
                    // logged as a successful read.
                    if (resp is RespTypeError)
                    {
                        MarkDiagnosticFailed($"tpde01573 - Logging_Type is 'Triggered' but could not read {Diagnostic.cm_ObjectPropertyPair(obj, PROPERTY_ID.PROP_TRIGGER)}. Test fails.");
                        fail = true;
                    }
                    else
                    {
                        Diagnostic.Log($"Read {Diagnostic.cm_ObjectPropertyValue(obj, PROPERTY_ID.PROP_TRIGGER, resp)} OK.");
                    }
                }
            }

            // An empty candidate list, or one with no Triggered objects, still ends in success.
            if (!fail)
            {
                MarkDiagnosticSuccess();
            }
        }

    }
}
