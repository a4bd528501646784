using System.Collections.Generic;
using BACnetLibrary;

namespace Diagnostics
{
    /// <summary>
    /// A read-only diagnostic that runs the property sanity checks on the device's objects.
    /// </summary>
    public class BITS_00250_Property_Value_Sanity_Checks : DiagnosticSupport.DiagnosticNew
    {
        public BITS_00250_Property_Value_Sanity_Checks(GUILibrary.myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            isWriteDiagnostic = false;
            isDeveloperOnly = false;
            requiresIUTbeRouter = false;
            requiresDeviceObject = true;
            // These per-object estimates (1 s, or 3 s on MS/TP) feed CheckDurationPerObject, which
            // may stop the run before any reads.
            this.approximateDurationSecondsPerObject = 1;
            this.approximateDurationSecondsPerObjectMSTP = 3;
        }

        protected override void Execute()
        {
            ExecuteHelper();
        }

        protected void ExecuteHelper()
        {
            // Build the list of objects to test
            DiagnosticSupport.CandidateBuilder builder = new DiagnosticSupport.CandidateBuilder(device);
            builder.AddAllObjects();

            // Check if it would take too long
            if (CheckDurationPerObject(builder.testObjectCount)) return;

            //
            // It is allowed, and encouraged, to read properties from objects that are Out_Of_Service. The source of the data
            // is not surpressed.
            //
            bool fail = false;
            bool concern = false;
            foreach (BACnetObject obj in builder.NextObject_Sampled())
            {
                // Maybe the user wants out of this, let's bail out early.
                CheckShutdownRequested();

                Diagnostic.Log("Sanity checking " + obj);

                string discoveryMessage;
                // Only the properties the object itself lists are examined.
                List<PROPERTY_ID> listOfReadableProperties = obj.EstablishListOfProperties(out discoveryMessage);

                foreach (PROPERTY_ID prop in listOfReadableProperties)
                {
                    // Properties without sanity constraints are never read.
                    BACnetProperty bacProp = BACnetProperty.Factory(obj, prop);

                    // This property has some sanity check constraints; maybe test them.
                    if (bacProp.hasSanityCheck)
                    {
                        // No caching allowed because we are looking at instantaneous behavior.
                        bacProp.Read(-1, false);
                        Diagnostic.Log(Diagnostic.cm_ReadValue("Read", bacProp));
                        string message;
                        SANITY_CHECK check = bacProp.SanityCheck(out message);
                        switch (check)
                        {
                            // An outrageous value fails the test. A questionable one only raises a
                            // concern, but a concern still withholds success.
                            case SANITY_CHECK.SANITY_CHECK_OUTRAGEOUS:
                                MarkDiagnosticFailed($"tpde01443 - {Diagnostic.cm_ObjectPropertyValue(bacProp)} failed sanity check because {message}");
                                fail = true;
                                break;
                            case SANITY_CHECK.SANITY_CHECK_QUESTIONABLE:
                                MarkDiagnosticSkippingTest($"tpde01444 - {Diagnostic.cm_ObjectPropertyValue(bacProp)} needs attention because {message}");
                                concern = true;
                                break;
                            // Any unlisted result falls through to no-opinion and is ignored.
                            default:
                            case SANITY_CHECK.SANITY_CHECK_NO_OPINION:
                                break;

                        }
                    }
                }
            }

            if (!fail && !concern)
            {
                MarkDiagnosticSuccess();
            }
        }
    }
}
