/*
 * Runs the shared out-of-range alarm test once for each sampled integer value, large analog value
 * and positive integer value object on the device. The candidate builder gathers samples of all
 * three types into one list. Each object's own type is passed to the test, so one diagnostic
 * covers the mixed set with a single recipient.
 */
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;
using Reporters;

namespace Diagnostics
{
    public class BC_8_5_6_D_Intrinsic_Alarm_ǂ_Out_of_Range_ǂ_IV_PIV_LAV_ǂ_Unconfirmed : BC_8_4_6_A_Intrinsic_Alarm_ǂ_Out_of_Range_ǂ_Confirmed
    {
        public BC_8_5_6_D_Intrinsic_Alarm_ǂ_Out_of_Range_ǂ_IV_PIV_LAV_ǂ_Unconfirmed(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
        }

        protected override void Execute()
        {
            Diagnostic.Log("tpde01721 - Note, this test does not yet exist in ASHRAE 135.1 - it has been provided in anticipation.", true);
            var recipient= new BACnetRecipient(device.bacnetManager.EstablishFirstUniqueTestNode());

            CandidateBuilder cb = new CandidateBuilder(device);
            cb.AddSampledObjectsOfType(BACnetEnums.OBJECT_TYPE.OBJECT_INTEGER_VALUE);
            cb.AddSampledObjectsOfType(BACnetEnums.OBJECT_TYPE.OBJECT_LARGE_ANALOG_VALUE);
            cb.AddSampledObjectsOfType(BACnetEnums.OBJECT_TYPE.OBJECT_POSITIVE_INTEGER_VALUE);

            // With no candidate of any of the three types, the diagnostic is marked ignored.
            if (cb.testObjectCount == 0) MarkDiagnosticIgnore("tpde01722 - No suitable objects found to test. Ignoring.");

            foreach (BACnetDatatypeObjectIdentifier boid in cb.sampleObjectIDlist)
            {
                Diagnostic.LogStepIn();
                ExecuteOutOfRangeAlarmTest(recipient, false, boid.objectType, false, false);        
                Diagnostic.LogStepOut();
            }
        }


    }
}
