/*
 * Checks that a device refuses a zero-length Object_Name. For one sample object of each supported
 * type, it reads the current name and then writes an empty character string. The only accepted
 * responses are a Property-class error of WRITE_ACCESS_DENIED or VALUE_OUT_OF_RANGE. If the write
 * is accepted instead, the original name is written back. Each object is then re-read to confirm
 * its name is unchanged. Any failure sets test_failed, and success is marked only after the loop
 * if no object failed.
 */
using System;

using BACnetLibrary;

using DiagnosticSupport;

using GUILibrary;

using NamedPipeDiagnostics;
using Reporters;

namespace Diagnostics
{
    public class BC_7_2_1_3_A_Characterstring_Attempt_to_write_Zero_Length_Device_Name : DiagnosticNew
    {
        public BC_7_2_1_3_A_Characterstring_Attempt_to_write_Zero_Length_Device_Name(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            // Marked as a write diagnostic because it tries to change Object_Name on the device.
            isWriteDiagnostic = true;

            isDeveloperOnly = false;
            requiresIUTbeRouter = false;
            requiresDeviceObject = true;
            // Duration is estimated per object, with a separate, larger figure for MSTP.
            approximateDurationSecondsPerObject = 1;
            approximateDurationSecondsPerObjectMSTP = 4;
        }

        protected override void Execute()
        {
            ConfirmProtocolRevisionRead(true);

            CandidateBuilder candidateBuilder = new CandidateBuilder(device);
            candidateBuilder.AddOneSampleObjectIDofEachSupportedType(null);

            // The number of candidate objects is passed in, and a true result ends the test before
            // anything is written.
            if (CheckDurationPerObject(candidateBuilder.candidateObjectIDlist.Count))
                return;

            // One empty string instance is reused as the value written to every object.
            BACnetDatatypeCharacterString test_string = new BACnetDatatypeCharacterString("");

            bool test_failed = false;
            foreach (var objectID in candidateBuilder.candidateObjectIDlist)
            {
                var obj = BACnetObject.Factory(device, objectID);

                Diagnostic.Log("Testing Object " + obj.ToString(), true);
                Diagnostic.LogStepIn();

                Diagnostic.Log("Reading original name", true);
                var orig_name = obj.ReadProperty(PROPERTY_ID.PROP_OBJECT_NAME);

                Diagnostic.Log("Writing zero length new name", true);
                var r = obj.WritePropertyResp(PROPERTY_ID.PROP_OBJECT_NAME, test_string);

                // Any response other than an error, including a simple acknowledgement, means the
                // empty name was accepted and falls to the else branch.
                if(r is RespTypeError)
                {
                    // an error response is acceptable, as long as it is one of the expected errors
                    string e;
                    if (r.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.ERROR_CLASS_PROPERTY, MessageTypeApp.ERROR_CODE.ERROR_CODE_WRITE_ACCESS_DENIED, out e))
                        Diagnostic.Log(string.Format("[{0}] error message is OK.", r), true);
                    else if (r.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.ERROR_CLASS_PROPERTY, MessageTypeApp.ERROR_CODE.ERROR_CODE_VALUE_OUT_OF_RANGE, out e))
                        Diagnostic.Log(string.Format("[{0}] error message is OK.", r), true);
                    else
                    {
                        MarkDiagnosticFailed(string.Format(
                            "tpde01288 - Writing {0}, error message [{1}] not expected here, expecting [{2}] or [{3}]",
                            Diagnostic.cm_ObjectPropertyValueWrite(obj, PROPERTY_ID.PROP_OBJECT_NAME, "\"\""),
                            r,
                            "WRITE_ACCESS_DENIED",
                            "VALUE_OUT_OF_RANGE"
                            ));
                        test_failed = true;
                    }
                }
                else // accepting a Zero Length object name is not acceptable
                {
                    MarkDiagnosticFailed(string.Format("tpde01289 - IUT accepted an Object Name of length zero for {0}. Test fails.", 
                        Diagnostic.cm_ObjectPropertyPair(obj, PROPERTY_ID.PROP_OBJECT_NAME)));

                    // restore the original name anyway, that's nice of us
                    obj.WriteProperty(orig_name);
                    
                    test_failed = true;
                }

                Diagnostic.Log("Validate that the original name is back in place/remained in place", true);
                var named_name = obj.ReadProperty(PROPERTY_ID.PROP_OBJECT_NAME);
                // Runs after both branches: even when the error was acceptable, the name must
                // still equal what was read before the write.
                if(!named_name.Equals(orig_name))
                {
                    test_failed = true;
                    MarkDiagnosticFailed(string.Format("tpde01290 - The object name for {0} has been altered, original [{1}], new name [{2}]",
                        obj, orig_name, named_name));
                }

                Diagnostic.LogStepOut();
            }

            // Failures are reported per object as they occur, so success is marked once, here. If
            // the candidate list is empty and the duration check does not stop the test, this path
            // is reached too.
            if(!test_failed)
            {
                MarkDiagnosticSuccess();
            }
        }
    }
}
