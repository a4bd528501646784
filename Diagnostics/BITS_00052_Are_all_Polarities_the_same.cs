/*
 * Reads Polarity from one sample Binary Input and one sample Binary Output object and passes only
 * if every value read agrees. The candidate builder first keeps only the types the device supports
 * and ignores the test if neither is supported. It skips if no sample objects are found. The first
 * value read becomes the reference. The first mismatch ends the loop with a skip rather than a
 * failure, because differing polarity may come from configuration. An error response while reading
 * Polarity fails the test.
 */
using System;
using System.Windows.Forms;

using BACnetLibrary;

using DiagnosticSupport;

using GUILibrary;

using NamedPipeDiagnostics;

namespace Diagnostics
{
    public class BITS_00052_Are_all_Polarities_the_same : DiagnosticNew
    {
        public BITS_00052_Are_all_Polarities_the_same(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
        }

        protected override void Execute()
        {
            Diagnostic.Log("Making sure that all the polarities are set to the same. Not being the same could suggest that", true);
            Diagnostic.Log("the properties are not being set correctly", true);

            CandidateBuilder candidateBuilder = new CandidateBuilder(device);

            candidateBuilder.AddCandidateType(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_INPUT);
            candidateBuilder.AddCandidateType(BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_OUTPUT);
            // Dropping unsupported types first means an empty type list signals that the device
            // supports neither binary type.
            candidateBuilder.RemoveUnsupportedTypes();

            if (candidateBuilder.candidateTypeList.Count == 0)
            {
                MarkDiagnosticIgnore("tpde00002 - This device does not support Binary Input or Binary Output objects, ignoring test.");
                return;
            }

            // Sampling can still yield no objects even when the types are supported, which the
            // next check treats as a skip.
            candidateBuilder.AddOneSampleOfEachCandidateType(true);

            if (candidateBuilder.candidateObjectIDlist.Count == 0)
            {
                MarkDiagnosticSkippingTest("tpde00005 - No Binary Objects to test with");
                return;
            }

            BACnetDatatype foundPolarity = null;
            foreach (BACnetDatatypeObjectIdentifier candidateObjectIDlist in candidateBuilder.candidateObjectIDlist)
            {
                RespType resp = device.ReadProperty(candidateObjectIDlist, PROPERTY_ID.PROP_POLARITY);
                if (resp is RespTypeError)
                {
                    MarkDiagnosticFailed("tpde00006 - " + resp);
                    return;
                }

                // foundPolarity is null only on the first pass, so the first object's value is
                // stored and each later one is compared with it.
                if (foundPolarity != null)
                {
                    if (!foundPolarity.Equals(resp.GetBACnetDatatype()))
                    {
                        MarkDiagnosticSkippingTest(string.Format("tpde00007 - Object [{0}] has different polarity to prior Binary Objects. This may be due to configuration, make all polarities the same to pass this test", candidateObjectIDlist));
                        return;
                    }
                }
                else
                    foundPolarity = resp.GetBACnetDatatype();
            }

            MarkDiagnosticSuccess();

        }
    }
}
