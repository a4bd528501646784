/*
 * Runs the Event_Enable test over a sample of analog, integer and large analog objects, calling
 * the inherited ExecuteHelper once per object with the flags false, false, true. The overall test
 * is marked successful only if every sampled object passes.
 */
using GUILibrary;
using DiagnosticPrivate;
using DiagnosticSupport;
using BaseLibrary;
using Reporters;
using static BACnetLibrary.BACnetEnums;
using BACnetLibrary;

namespace Diagnostics {
    public class BC_7_3_1_10_1_K_EventǂEnable_Test_for_TOǂOFFNORMAL_and_TOǂNORMAL__lbr_F_T_rbr_ : BC_7_3_1_10_1_A_EventǂEnable_Test_for_TOǂOFFNORMAL_and_TOǂNORMAL__lbr_T_F_rbr_ {

        public BC_7_3_1_10_1_K_EventǂEnable_Test_for_TOǂOFFNORMAL_and_TOǂNORMAL__lbr_F_T_rbr_(myTreeNode deviceTreeNode)
                            : base(deviceTreeNode) {

                // Flags the test as one that writes to the device and estimates 90 seconds for
                // each object.
                isWriteDiagnostic = true;
                approximateDurationSecondsPerObject = 90;
        }




        protected override void Execute() {

            CandidateBuilder candidateBuilder = new CandidateBuilder(device);
            candidateBuilder.AddSampledObjectsOfType(OBJECT_TYPE.ANALOG_INPUT);
            candidateBuilder.AddSampledObjectsOfType(OBJECT_TYPE.ANALOG_OUTPUT);
            candidateBuilder.AddSampledObjectsOfType(OBJECT_TYPE.ANALOG_VALUE);
            candidateBuilder.AddSampledObjectsOfType(OBJECT_TYPE.INTEGER_VALUE);
            candidateBuilder.AddSampledObjectsOfType(OBJECT_TYPE.LARGE_ANALOG_VALUE);
            candidateBuilder.AddSampledObjectsOfType(OBJECT_TYPE.POSITIVE_INTEGER_VALUE);

            // When none of the six object types is present, the test is ignored rather than
            // failed.
            if (candidateBuilder.testObjectCount == 0) {
                    MarkDiagnosticIgnore("tpde01713 - No suitable objects found to test. Ignoring.");
                    return;
            }

            bool continueLooping = true;
            foreach (BACnetObject testObject in candidateBuilder.NextObject_Sampled()) {
                    Diagnostic.LogStepIn();
                    var recipient = new BACnetRecipient(device.bacnetManager.EstablishFirstUniqueTestNode());
                    // The &= keeps continueLooping false once any object fails, so a later pass
                    // cannot mark success; CheckStopOnError is told after each object whether a
                    // failure has happened.
                    continueLooping &= ExecuteHelper(testObject, recipient,
                                            false, false, true);

                    Diagnostic.LogStepOut();
                    CheckStopOnError(!continueLooping);
            }
            if (continueLooping) {
                        MarkDiagnosticSuccess();
            }
        }
    }





}
