/*
 * Samples objects of nine analog, integer and multi-state types from the device and runs the
 * shared COV notification helper once for each sampled object. It checks for shutdown requests
 * between objects and can stop early when a helper failure triggers stop-on-error. The sample list
 * is fully built before any helper runs, and an empty list is reported as ignored.
 */
using BACnetLibrary;
using BACnetLibrary.Clauses;
using DiagnosticSupport;
using DiagnosticPrivate;
using BaseLibrary;
using GUILibrary;

namespace Diagnostics
{
    // 8.2.1 Change of Value (COV) Notification from Present Value Property
    public class BC_8_2_1_Confirmed_Change_of_Value_Notification_from_Present_Value_Property : BC_8_2_3_A_Confirmed_Change_of_Value_Notification_from_BI_Present_Value_Property
    {
        /// <summary>
        /// Runs after the base constructor, so the writing marker and the 65-second estimate
        /// replace the inherited values.
        /// </summary>
        public BC_8_2_1_Confirmed_Change_of_Value_Notification_from_Present_Value_Property(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            isWriteDiagnostic = true;
            approximateDurationSeconds    = 65;
        }

        protected override void Execute()
        {
            Diagnostic.Log("tpde01717 - Note, this test does not yet exist in ASHRAE 135.1 - it has been provided in anticipation.", true);
            CandidateBuilder candidateBuildingComponent = new CandidateBuilder(device);

            // A - Exercise all typical object types.
            candidateBuildingComponent.AddSampledObjectsOfType(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_INPUT);                   // 0
            candidateBuildingComponent.AddSampledObjectsOfType(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_OUTPUT);                  // 1
            candidateBuildingComponent.AddSampledObjectsOfType(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_VALUE);                   // 2
            candidateBuildingComponent.AddSampledObjectsOfType(BACnetEnums.OBJECT_TYPE.OBJECT_INTEGER_VALUE);                  // 45
            candidateBuildingComponent.AddSampledObjectsOfType(BACnetEnums.OBJECT_TYPE.OBJECT_LARGE_ANALOG_VALUE);             // 46
            candidateBuildingComponent.AddSampledObjectsOfType(BACnetEnums.OBJECT_TYPE.OBJECT_POSITIVE_INTEGER_VALUE);         // 48
            candidateBuildingComponent.AddSampledObjectsOfType(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_INPUT);              // 13
            candidateBuildingComponent.AddSampledObjectsOfType(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_OUTPUT);             // 14
            candidateBuildingComponent.AddSampledObjectsOfType(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_VALUE);              // 19
            // We do not test - OBJECT_LIFE_SAFETY_POINT, OBJECT_LIFE_SAFETY_ZONE, OBJECT_COLOR, OBJECT_COLOR_TEMPERATURE, OBJECT_ELEVATOR_GROUP, OBJECT_ACCESS_DOOR, OBJECT_LIGHTING_OUTPUT, OBJECT_LOAD_CONTROL, OBJECT_TIMER
            // Note vendor-specific because they require arbitrary encodings. Also would have to create the UINT-SIGNED twin for COV Inc.

            if (candidateBuildingComponent.testObjectCount == 0)
                MarkDiagnosticIgnore("tpde01718 - No suitable objects found to test. Ignoring.");

            // Only the object type of each sampled identifier reaches the helper, not the
            // identifier itself. The flags true, true, false, true are the same ones the
            // single-object analog present-value tests pass.
            foreach (BACnetDatatypeObjectIdentifier oid in candidateBuildingComponent.sampleObjectIDlist)
            {
                // Checked before every object, so a shutdown request takes effect between objects
                // rather than partway through a helper run.
                CheckShutdownRequested();
                Diagnostic.LogStepIn();
                bool success = ExecuteHelper_8_2_3(oid.objectType, true, true, false, true);
                Diagnostic.LogStepOut();

                // A false result from the helper is passed in as the error condition, which lets
                // the stop-on-error setting end the loop; the empty log line separates the objects
                // in the log.
                CheckStopOnError(!success);
                Diagnostic.Log("", true);
            }
        }
    }
}
