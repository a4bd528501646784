/*
 * Checks that six identifying Device properties refuse writes. For each one it reads the value
 * from the first Device object found and writes the same value back. Write_Access_Denied counts as
 * correct, any other error marks a failure, and a successful write is recorded as a
 * recommendation. The six results decide between success and a note.
 */
using BACnetLibrary;
using BaseLibrary;

namespace Diagnostics
{
    public class BITS_00251_Write_dashnospace_check_Properties_which_we_recommend_to_be_Read_dashnospace_only : DiagnosticSupport.DiagnosticNew
    {
        public BITS_00251_Write_dashnospace_check_Properties_which_we_recommend_to_be_Read_dashnospace_only(GUILibrary.myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            isWriteDiagnostic = true;
            isDeveloperOnly = false;
            this.approximateDurationSeconds = 1;
        }

        protected override void Execute()
        {
            ExecuteHelper();
        }

        protected void ExecuteHelper()
        {
            Diagnostic.Log("Making sure Vendor_Name and Vendor_ID and a few other parameters are write only. It does not make sense that these are writable.");
            bool isCompetent = true;
            // On bools, &= does not short-circuit, so all six properties are tested even after one
            // returns false.
            isCompetent &= test(BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE, PROPERTY_ID.PROP_VENDOR_IDENTIFIER);
            isCompetent &= test(BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE, PROPERTY_ID.PROP_VENDOR_NAME);
            isCompetent &= test(BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE, PROPERTY_ID.PROP_MODEL_NAME);
            isCompetent &= test(BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE, PROPERTY_ID.PROP_FIRMWARE_REVISION);
            isCompetent &= test(BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE, PROPERTY_ID.PROP_PROTOCOL_REVISION);
            isCompetent &= test(BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE, PROPERTY_ID.PROP_PROTOCOL_VERSION);
            if (isCompetent)
            {
                MarkDiagnosticSuccess();
            }
            else
            {
                MarkDiagnosticNote("At least one test created a recommendation.");
            }
        }

        private bool test(BACnetEnums.OBJECT_TYPE ot, PROPERTY_ID pid)
        {
            DiagnosticSupport.CandidateBuilder builder = new DiagnosticSupport.CandidateBuilder(device);
            builder.AddCandidateObjectOfType(ot);
            // With no Device object there is nothing to check, so the result counts as competent.
            if (builder.candidateObjectIDlist.Count == 0) return true;

            // Every branch in the body returns, so only the first candidate object is ever tested.
            foreach (BACnetDatatypeObjectIdentifier objectID in builder.candidateObjectIDlist)
            {
                BACnetObject obj = BACnetObject.Factory(device, objectID);
                BACnetProperty prop = obj.ReadProperty(pid, "tpde00227");
                Diagnostic.Log($"Successfully read {Diagnostic.cm_ObjectPropertyValue(prop)}, now to write it back");
                // The value just read is written back unchanged, so a write that is accepted does
                // not alter the device's value.
                RespType resp = obj.WritePropertyResp(prop);
                if (resp is RespTypeError)
                {
                    if (resp.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.ERROR_CLASS_PROPERTY, MessageTypeApp.ERROR_CODE.ERROR_CODE_WRITE_ACCESS_DENIED))
                    {
                        Diagnostic.LogStepInOnce("Great, Write_Access_Denied returned, we are happy");
                        return true;
                    }
                    else
                    {
                        MarkDiagnosticFailed($"tpde01445 - Unexpected Error [{Diagnostic.cm_FormatError(resp)}]");
                        return false;
                    }
                }
                else
                {
                    // An accepted write is reported as a recommendation rather than a failure, and
                    // returning false turns the final outcome into a note.
                    MarkDiagnosticNotBITSrecommended($"tpde01446 - Write {Diagnostic.cm_ObjectPropertyValueWrite(prop)} succeeded, but we recommend you make this property Read-Only!");
                    return false;
                }
            }

            // Reached only if the list is non-empty yet the loop ends without returning, which the
            // returns above prevent.
            throw new ProgrammingException("m6666");

        }
    }
}
