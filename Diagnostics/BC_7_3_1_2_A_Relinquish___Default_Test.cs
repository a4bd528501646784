/*
 * Checks that Relinquish_Default can be written and restored on one sampled object of each
 * supported commandable type. For each object it reads the original value, writes a unique clone
 * of it and expects a SimpleAck, then writes the original back and again expects a SimpleAck. A
 * failure marks the diagnostic failed and moves on to the next object. Success is marked at the
 * end only if no object failed.
 */
using GUILibrary;
using DiagnosticSupport;
using BACnetLibrary;
using static BACnetLibrary.BACnetEnums;
namespace Diagnostics
{
    public class BC_7_3_1_2_A_Relinquish___Default_Test : DiagnosticNew
	{
		public BC_7_3_1_2_A_Relinquish___Default_Test(myTreeNode deviceTreeNode)
			: base(deviceTreeNode)
		{
			isWriteDiagnostic = true;
            // Per-object time estimate; it goes with the candidate count passed to
            // CheckDurationPerObject below.
            approximateDurationSecondsPerObject = 1;
		}
		protected override void Execute()
		{
			Diagnostic.Log(string.Format("Checking Relinquish_Default according to 135.1"));

            CandidateBuilder candidates = new CandidateBuilder(device);
            candidates.AddSupportedCommandableTypes();
            candidates.AddOneSampleOfEachCandidateType(true);
            // A true result ends Execute at once, with neither success nor failure marked.
            if (CheckDurationPerObject(candidates.testObjectCount))
                return;

            bool any_fail = false;

            foreach (var candidate_object in candidates.NextObject_Sampled())
            {
                var orig_rd = candidate_object.ReadProperty(PROPERTY_ID.PROP_RELINQUISH_DEFAULT, -1, true, 3, "tpde00227");
                // A null read means the property could not be read; that object is logged as
                // unsupported and is not counted as a failure.
                if (orig_rd != null)
                {
                    Diagnostic.Log(string.Format("Original value {0} established ", Diagnostic.cm_ObjectPropertyValue(candidate_object, PROPERTY_ID.PROP_RELINQUISH_DEFAULT, orig_rd)));

                    var clone_rd = orig_rd.CloneUnique();
                    Diagnostic.Log(string.Format("Writing {0}", Diagnostic.cm_ObjectPropertyValueWrite(candidate_object, clone_rd)));

                    // Any reply other than RespTypeSimpleAck, including an error PDU, fails this
                    // object.
                    var resp = candidate_object.WritePropertyResp(clone_rd);
                    if (!(resp is RespTypeSimpleAck))
                    {
                        MarkDiagnosticFailed(string.Format("tpde00926 - Unexpected fail attempting to write {0}, response is {1}",
                            Diagnostic.cm_ObjectPropertyValueWrite(candidate_object, clone_rd), resp));
                        any_fail = true;
                        // Skips the restore step, since the clone was not acknowledged.
                        continue;
                    }

                    Diagnostic.Log(string.Format("Restoring Original {0}", Diagnostic.cm_ObjectPropertyValueWrite(candidate_object, orig_rd)));

                    resp = candidate_object.WritePropertyResp(orig_rd);
                    if (!(resp is RespTypeSimpleAck))
                    {
                        MarkDiagnosticFailed(string.Format("tpde01695 - Very unexpected fail attempting to restore {0}, response is {1}",
                            Diagnostic.cm_ObjectPropertyValueWrite(candidate_object, orig_rd), resp));
                        any_fail = true;
                        continue;
                    }
                }
                else
                {
                    Diagnostic.Log(string.Format("Unable to read original value {0}. Assuming not supported",
                        Diagnostic.cm_ObjectPropertyPair(candidate_object, PROPERTY_ID.PROP_RELINQUISH_DEFAULT)));
                }
            }
            // If there were no candidates, or every read returned null, no failure was recorded
            // and the run still counts as a success.
            if (!any_fail)
            {
                MarkDiagnosticSuccess();
            }
		}
	}
}
