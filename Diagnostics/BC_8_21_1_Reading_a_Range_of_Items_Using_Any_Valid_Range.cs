/*
 * Runs ReadRange-by-position checks against the log buffer of sampled objects on one device. It
 * returns early unless the ReadRange service and the trend log object type are confirmed.
 * Otherwise it builds a candidate list, prunes unsupported types and lets the per-object duration
 * check stop the run. Each sampled object then gets four reads. Any error reply marks the
 * diagnostic failed with its own code, and a shared flag blocks the final success mark.
 */
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;
using Reporters;
using static Diagnostics.Diagnostic;
using static Reporters.Reports;

namespace Diagnostics
{
    public class BC_8_21_1_Reading_a_Range_of_Items_Using_Any_Valid_Range : DiagnosticNew
    {
        /// <summary>
        /// The test only reads and needs a device object but no router. The two-second per-object
        /// estimate pairs with the candidate count checked before the loop.
        /// </summary>
        public BC_8_21_1_Reading_a_Range_of_Items_Using_Any_Valid_Range(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            isWriteDiagnostic = false;
            isDeveloperOnly = false;
            requiresIUTbeRouter = false;
            requiresDeviceObject = true;

            approximateDurationSecondsPerObject = 2;
        }

        protected override void Execute()
        {
            ExecuteHelper();
        }

        protected void ExecuteHelper()
        {
            if (!ConfirmProtocolServiceSupported(APDUConfirmedService.CONFIRMED_SERVICE.SERVICE_CONFIRMED_READ_RANGE)) return;

            // First gather a list of objects that have RL
            if (!ConfirmObjectTypesSupported(BACnetEnums.OBJECT_TYPE.OBJECT_TREND_LOG)) return;

            // Candidates are COV-capable types plus trend logs. Pruning happens before the count
            // is used, so the duration check sees only types the device supports.
            CandidateBuilder cb = new CandidateBuilder(device);
            cb.AddCandidateCOVtypes();
            cb.AddCandidateObjectOfType(BACnetEnums.OBJECT_TYPE.OBJECT_TREND_LOG);

            // REMOVE UNSUITABLE
            cb.RemoveUnsupportedTypes();

            MessageTodo("m2047 - test all possible list properties");
            MessageTodo("m2048 - test all possible list properties - including arrays of lists", ReleaseTarget.NextVersion);

            // KEEP THIS!
            if (CheckDurationPerObject(cb.candidateObjectIDlist.Count)) return;

            // Once any read on any sampled object fails, this stays true, so a later clean read
            // cannot lead to success.
            bool anyErrors = false;
            // Objects come from a sample of the candidate list rather than the whole of it.
            foreach (BACnetObject bo in cb.NextObject_Sampled())
            // We don't iterate through every object, that can take a long time
            {
            // 8.22.1.1   1) must start at position 1
            //    host sends ReadRange-Request with ... from position 1.

            // 8.22.1.2   2) 11th record
            RespType error = bo.ReadRangePosition(PROPERTY_ID.PROP_LOG_BUFFER, 1,10);                
                // The four reads ask for (start, count) of (1, 10), (11, 10), (1, 1000) and (51,
                // 950), so the last one covers positions 51 to 1000. Only RespTypeError replies
                // count as failures; any other reply lets that step pass.
                if (error is RespTypeError)
                    {
                    anyErrors = true;
                    MarkDiagnosticFailed(cm_ReadbackError("tpde01632", bo, PROPERTY_ID.PROP_LOG_BUFFER, error));
                    }
                
                error = bo.ReadRangePosition(PROPERTY_ID.PROP_LOG_BUFFER, 11, 10);
                    
                if (error is RespTypeError)
                    {
                    anyErrors = true;
                    MarkDiagnosticFailed(cm_ReadbackError("tpde01633", bo, PROPERTY_ID.PROP_LOG_BUFFER, error));
                    }

                // 8.22.1.4 3) 1000 records - nothing to confirm here, unless we can find 1000 AVs on the device

                error = bo.ReadRangePosition(PROPERTY_ID.PROP_LOG_BUFFER, 1, 1000);
                if (error is RespTypeError)
                    {
                    anyErrors = true;
                    MarkDiagnosticFailed(cm_ReadbackError("tpde01634", bo, PROPERTY_ID.PROP_LOG_BUFFER, error));
                    }

                // 8.22.1.3 4) At least 950 records...

                 error= bo.ReadRangePosition(PROPERTY_ID.PROP_LOG_BUFFER, 51, 950);
                 if (error is RespTypeError)
                    {
                    anyErrors = true;
                    MarkDiagnosticFailed(cm_ReadbackError("tpde01635", bo, PROPERTY_ID.PROP_LOG_BUFFER, error));
                    }
                }
            // Failures are already marked inside the loop, so nothing more is marked here when a
            // read failed.
            if (!anyErrors)
                MarkDiagnosticSuccess();
            }
        }
}
