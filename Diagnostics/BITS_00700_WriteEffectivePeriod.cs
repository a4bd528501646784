/*
 * Writes a new Effective Period to a writable Schedule object, reads it back to compare, then
 * writes back the value read at the start. Execute first requires the device to report support for
 * Schedule objects and reads its protocol revision. It then picks the first suitable writable
 * Schedule through CandidateBuilder and skips the test if none exists. A write-access-denied error
 * marks the test ignored. A read-back mismatch fails it after restoring the original value.
 * Otherwise the restore is logged and the test passes.
 */
using System;
using System.Windows.Forms;
using BACnetLibrary;
using Reporters;
using DiagnosticSupport;
using GUILibrary;
using Diagnostics;

namespace Diagnostics
{
    public class BITS_00700_Write_Effective_Period : DiagnosticNew
    {
        public BITS_00700_Write_Effective_Period(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            this.isWriteDiagnostic = true;
            isDeveloperOnly = false;
            requiresDeviceObject = true;
            approximateDurationSeconds = 8;
            Reports.MessageTodo("m0897 - Review this in 9 months (after my release of the Schedule code)", ReleaseTarget.BEFORE_BEZIER_RELEASE);
        }

        override protected void Execute()
        {
            if (!base.ConfirmObjectTypesSupported(BACnetEnums.OBJECT_TYPE.OBJECT_SCHEDULE, true)) return;
            base.ConfirmProtocolRevisionRead(true);

            //Candidate builder likes to have one object type..
            CandidateBuilder cb = new CandidateBuilder(base.device);
            BACnetObject bo = cb.FindFirstSuitableObject(BACnetEnums.OBJECT_TYPE.OBJECT_SCHEDULE, true);    //True means "writable"
            if (bo == null)
            {
                MarkDiagnosticSkippingTest("tpde01652 - Could not find a suitable object to test with.");
                return;
            }

            //Read the original value
            RespType origResp = bo.ReadPropertyResp(PROPERTY_ID.PROP_EFFECTIVE_PERIOD,-1,false,false);
            // The test period is a four-day window centred on the moment the test runs, so the
            // current date always falls inside it.
            BACnetPropertyEffectivePeriod testEP = new BACnetPropertyEffectivePeriod(DateTime.Now.AddDays(-2), DateTime.Now.AddDays(2));

            //Now write the property
            Diagnostic.Log("Writing new Effective Period: " + testEP, true);
            RespType resp = bo.WritePropertyResp(testEP, false, true);

            // Only the Property class with Write-Access-Denied code is treated as acceptable. Any
            // other response, error or not, continues to the read-back.
            if (resp.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.ERROR_CLASS_PROPERTY, MessageTypeApp.ERROR_CODE.ERROR_CODE_WRITE_ACCESS_DENIED))
            {
                MarkDiagnosticIgnore(Diagnostic.cm_WriteError("tpde01447", "Could not write, ignoring test.", bo, PROPERTY_ID.PROP_EFFECTIVE_PERIOD, testEP));
                return;
            }
            else Diagnostic.Log("Good reponse: " + resp, true);


            //Now read back the freshly written value to ensure that written bytes are correct
            Diagnostic.Log("Reading back freshly written Effective Period", true);
            resp = bo.ReadPropertyResp(PROPERTY_ID.PROP_EFFECTIVE_PERIOD,-1,false,false);
            // The decoded read-back datatype is compared with the application-data form of testEP,
            // not with the property object itself.
            if (!resp.GetBACnetDatatype().Equals(testEP.GetBACnetApplicationData()))
            {
                MarkDiagnosticFailed("tpde00392 - Read back Effective period " + testEP + " does not match what was written " + resp.GetBACnetDatatype());

                //Am now restoring the value to insure the written original bits (above) have not been changed
                bo.WritePropertyResp(origResp.GetBACnetProperty(), false, false);
                return;
            }
            else Diagnostic.Log("Good reponse: " + resp, true);
            

            //Now restore original value
            Diagnostic.Log("Restoring original Effective Period: " + origResp.GetBACnetDatatype(), true);
            // The restore result is logged without being checked, so a failed restore does not
            // change the outcome.
            resp = bo.WritePropertyResp(origResp.GetBACnetProperty(), false, false);
            Diagnostic.Log("Good reponse: " + resp, true);

            //Done!
            MarkDiagnosticSuccess();

        }
    }
}
