/*
 * Checks that Multi-state Output and Multi-state Value objects reject an out-of-range write. The
 * shared Helper is used both here with the low limit, where the bad value is 0, and by a derived
 * class with the high limit, where the bad value is Number_of_States + 1. For one sampled object
 * per type, Helper reads the original value and refuses to go on if that value is already 0. It
 * then writes the bad value and expects a PROPERTY / VALUE_OUT_OF_RANGE error. Finally it writes
 * the original back and expects a SimpleAck. Any failure sets any_fail, so success is marked only
 * if every object passed.
 */
using GUILibrary;
using DiagnosticSupport;
using BACnetLibrary;
using static BACnetLibrary.BACnetEnums;
namespace Diagnostics
{
    public class BC_7_3_1_2_B_Relinquish___Default_Test___Multistate_Range___Low : DiagnosticNew
    {
        public BC_7_3_1_2_B_Relinquish___Default_Test___Multistate_Range___Low(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            isWriteDiagnostic = true;
            approximateDurationSecondsPerObject = 1;
        }
        protected override void Execute()
        {
            Diagnostic.Log(string.Format("Checking Relinquish_Default - that value '0' not accepted by IUT. (Not actually a 135.1 test, but related)"));
            Helper(PROPERTY_ID.PROP_RELINQUISH_DEFAULT, LimitToTest.Low);
        }
        /// <summary>
        /// Selects the illegal value Helper writes: Low gives 0, just below the legal minimum of 1;
        /// High gives one past Number_of_States.
        /// </summary>
        protected enum LimitToTest { High, Low };
        protected void Helper(PROPERTY_ID propUnderTest, LimitToTest lim)
        {
            CandidateBuilder candidates = new CandidateBuilder(device);
            candidates.AddAllObjectsOfType(OBJECT_TYPE.OBJECT_MULTI_STATE_OUTPUT);
            candidates.AddAllObjectsOfType(OBJECT_TYPE.OBJECT_MULTI_STATE_VALUE);

            // Sampling runs after both object types have been added, so it covers both lists.
            candidates.AddOneSampleOfEachCandidateType(true);
            if (CheckDurationPerObject(candidates.testObjectCount))
                return;

            bool any_fail = false;

            // The loop steps out and back in for each object, so every "Testing:" header logs one
            // level up from that object's details. The LogStepOut after the loop balances this
            // first step in, and `continue` paths stay balanced.
            Diagnostic.LogStepIn();
            foreach (var candidate_object in candidates.NextObject_Sampled())
            {
                Diagnostic.LogStepOut();
                Diagnostic.Log("Testing: " + candidate_object);
                Diagnostic.LogStepIn();

                // Read in both modes. Only High needs it to compute the bad value; in Low mode it
                // appears only in the log text.
                var num_states = candidate_object.ReadProperty(PROPERTY_ID.PROP_NUMBER_OF_STATES, -1, true, 3, "tpde00227");
                BACnetDatatypeUnsignedInt bad_val;
                if (lim == LimitToTest.High)
                {
                    // Without Number_of_States no upper bound can be derived, so this counts as a
                    // failure and the object is skipped.
                    if (num_states == null)
                    {
                        MarkDiagnosticFailed(string.Format("Unable to read required property {0}, test fails.", Diagnostic.cm_ObjectPropertyPair(candidate_object, PROPERTY_ID.PROP_NUMBER_OF_STATES)));
                        any_fail = true;
                        continue;
                    }

                    Diagnostic.Log(string.Format("Allowed Number_of_States {0} established ", Diagnostic.cm_ObjectPropertyValue(candidate_object, propUnderTest, num_states)));
                    // Example: Number_of_States = 4 gives a legal range of 1-4, so bad_val = 5.
                    bad_val = new BACnetDatatypeUnsignedInt(num_states.ToInt() + 1);
                }
                else
                {
                    bad_val = new BACnetDatatypeUnsignedInt(0);
                }

                var rd = candidate_object.ReadProperty(propUnderTest, -1, true, 3, "tpde00227");
                if (rd != null)
                {
                    // An original value of 0 is itself illegal. The object fails before the write,
                    // so no illegal value is ever written back during the restore.
                    if (rd.ToInt() == 0)
                    {
                        MarkDiagnosticFailed(string.Format("tpde01696 - Multistate Objects are not allowed to have a PV or RD of 0. ({0})", (Diagnostic.cm_ObjectPropertyValue(rd))));
                        any_fail = true;
                        continue;
                    }

                    Diagnostic.Log(string.Format("Original value {0} established ", Diagnostic.cm_ObjectPropertyValue(candidate_object, propUnderTest, rd)));
                    Diagnostic.Log(string.Format("Attempting to write illegal value {0} for a MultiState (legal range for this object is 1-{1})", Diagnostic.cm_ObjectPropertyValueWrite(candidate_object, propUnderTest, bad_val), num_states));

                    var resp = candidate_object.WritePropertyResp(PROPERTY_ID.PROP_RELINQUISH_DEFAULT, bad_val);
                    string foo;
                    // Passes only when the reply is an error with class PROPERTY and code
                    // VALUE_OUT_OF_RANGE. Otherwise foo carries the explanation appended to the
                    // failure.
                    if (!resp.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.VALUE_OUT_OF_RANGE, out foo))
                    {
                        MarkDiagnosticFailed(string.Format("tpde01697 - Expected an error message attempting to write {0} (legal range for this object is 1-{1}).", Diagnostic.cm_ObjectPropertyValueWrite(candidate_object, propUnderTest, bad_val), num_states));
                        MarkDiagnosticFailed("     " + foo);

                        // There is no continue here, so the restore below still runs even if the
                        // device accepted the bad value.
                        any_fail = true;
                    }

                    Diagnostic.Log(string.Format("Restoring Original {0}", Diagnostic.cm_ObjectPropertyValueWrite(candidate_object, rd)));

                    // Writes the value read earlier back; anything but a SimpleAck is a failure.
                    resp = candidate_object.WritePropertyResp(rd);
                    if (!(resp is RespTypeSimpleAck))
                    {
                        MarkDiagnosticFailed(string.Format("tpde01698 - Very unexpected fail attempting to restore {0}, response is {1}",
                            Diagnostic.cm_ObjectPropertyValueWrite(candidate_object, rd), resp));
                        any_fail = true;
                    }
                }
                else
                {
                    // Not counted as a failure; the object is just logged and skipped.
                    Diagnostic.Log(string.Format("Unable to read original value {0}. Assuming not supported",
                        Diagnostic.cm_ObjectPropertyPair(candidate_object, propUnderTest)));
                }
            }
            Diagnostic.LogStepOut();
            if (!any_fail)
            {
                MarkDiagnosticSuccess();
            }
        }
    }
}
