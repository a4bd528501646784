/*
 * Samples integer, large analog and positive integer value objects. It then runs the shared COV
 * helper with the status-flag settings false, false, false, true on each sampled object's type,
 * inside an indented log step.
 */
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;

namespace Diagnostics
{
    public class BC_8_2_2_D_Confirmed_Change_of_Value_Notification_from_IV_PIV_LAV_Status_Flags_Property : BC_8_2_3_A_Confirmed_Change_of_Value_Notification_from_BI_Present_Value_Property
    {
        /// <summary>
        /// Sets no markers of its own, so the writing marker and the duration estimate come from
        /// the base class.
        /// </summary>
        public BC_8_2_2_D_Confirmed_Change_of_Value_Notification_from_IV_PIV_LAV_Status_Flags_Property(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
        }

        protected override void Execute()
        {
            Diagnostic.Log("tpde01719 - Note, this test does not yet exist in ASHRAE 135.1 - it has been provided in anticipation.", true);
            CandidateBuilder candidateBuildingComponent = new CandidateBuilder(device);

            // A - Exercise all typical object types.
            candidateBuildingComponent.AddSampledObjectsOfType(BACnetEnums.OBJECT_TYPE.OBJECT_INTEGER_VALUE);                  // 45
            candidateBuildingComponent.AddSampledObjectsOfType(BACnetEnums.OBJECT_TYPE.OBJECT_LARGE_ANALOG_VALUE);             // 46
            candidateBuildingComponent.AddSampledObjectsOfType(BACnetEnums.OBJECT_TYPE.OBJECT_POSITIVE_INTEGER_VALUE);         // 48

            if (candidateBuildingComponent.testObjectCount == 0)
                MarkDiagnosticIgnore("tpde01720 - No suitable objects found to test. Ignoring.");

            // Each sampled identifier contributes only its object type. The helper's result is not
            // used here, so the loop continues through every sampled object.
            foreach (BACnetDatatypeObjectIdentifier oid in candidateBuildingComponent.sampleObjectIDlist)
            {
                Diagnostic.LogStepIn();
                ExecuteHelper_8_2_3(oid.objectType, false, false, false, true);
                Diagnostic.LogStepOut();
            }
        }
    }

}
