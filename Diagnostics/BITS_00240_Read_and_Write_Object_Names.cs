/*
 * Checks that Object_Name can be renamed and restored on one sample object of each supported type.
 * For each object it reads the name, writes a unique clone of it, reads it back and compares, then
 * writes the original back. A Write_Access_Denied error is accepted as a valid answer. Any other
 * write error, or a name that does not match on read-back, marks a failure and sets the fail flag,
 * which suppresses the final success and is passed to CheckStopOnError after each object.
 */
using BACnetLibrary;
using GUILibrary;

namespace Diagnostics
{
    public class BITS_00240_Read_and_Write_Object_Names : DiagnosticSupport.DiagnosticNew
    {
        public BITS_00240_Read_and_Write_Object_Names(GUILibrary.myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            isWriteDiagnostic = true;
        }

        protected override void Execute()
        {
            bool fail = false;

            // Build the list of objects to test
            DiagnosticSupport.CandidateBuilder builder = new DiagnosticSupport.CandidateBuilder(device);

            // Pass in null so that we don't log anything right now, we already made the Log entries.
            if (!builder.AddOneSampleObjectIDofEachSupportedType(null))
            {
                MarkDiagnosticSkippingTest("Not all supported Object Types are present. Test will continue, but have to mark it as 'skipped'");
                // Setting fail here means success is never marked, even if every sampled object
                // then passes.
                fail = true;
            }

            foreach (BACnetDatatypeObjectIdentifier objectID in builder.candidateObjectIDlist)
            {
                BACnetObject obj = BACnetObject.Factory(device, objectID);

                Diagnostic.Log($"Reading original {Diagnostic.cm_ObjectPropertyPair(obj, PROPERTY_ID.PROP_OBJECT_NAME)}");
                BACnetProperty existingProp = obj.ReadProperty(PROPERTY_ID.PROP_OBJECT_NAME, "tpde00227");
                Diagnostic.Log(Diagnostic.cm_ReadValue("Read OK", existingProp));
                BACnetDatatype originalBACnetDatatype = existingProp.GetBACnetApplicationData();

                // CloneUnique builds the trial name from the original value; the original is kept
                // for the restore write below.
                BACnetDatatype nuName = (BACnetDatatype)originalBACnetDatatype.CloneUnique();
                Diagnostic.Log(Diagnostic.cm_WriteTextObjectPropertyValue("Writing new name", obj, PROPERTY_ID.PROP_OBJECT_NAME, nuName));
                RespType resp = obj.WritePropertyResp(PROPERTY_ID.PROP_OBJECT_NAME, nuName);
                if (resp is RespTypeError)
                {
                    string info;
                    // An error of class Property with code Write_Access_Denied means the name is
                    // read-only, which is acceptable; any other error class or code is a failure.
                    if (!resp.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.ERROR_CLASS_PROPERTY, MessageTypeApp.ERROR_CODE.ERROR_CODE_WRITE_ACCESS_DENIED, out info))
                    {
                        MarkDiagnosticFailed(Diagnostic.cm_WriteErrorResponse("tpde01572", "Error writing", obj, PROPERTY_ID.PROP_OBJECT_NAME, nuName, resp));

                        // Error, just forget about further testing
                        fail = true;
                    }
                    else
                    {
                        Diagnostic.Log("Write_Access_Denied error response OK. Continuing", true);
                    }

                }
                else
                {
                    Diagnostic.Log("Read back new name", true);
                    BACnetProperty prop = obj.ReadProperty(PROPERTY_ID.PROP_OBJECT_NAME, "tpde00227");
                    Diagnostic.Log(Diagnostic.cm_ReadValue("Read back", prop));
                    // The value read back must equal the trial name exactly, otherwise the rename
                    // did not take effect.
                    if (!prop.Equals(nuName))
                    {
                        MarkDiagnosticFailed($"tpde01315 - Name read back from {obj}.OBJECT_NAME = [{prop}] does not match we just wrote");

                        // Error, just forget about further testing
                        fail = true;
                        // The continue skips both the restore write and CheckStopOnError for this
                        // object, and the loop moves on to the next object.
                        continue;
                    }

                    // Write back original name
                    Diagnostic.Log(Diagnostic.cm_WriteTextObjectPropertyValue("Restoring original name", obj, PROPERTY_ID.PROP_OBJECT_NAME, originalBACnetDatatype));
                    obj.WriteProperty(PROPERTY_ID.PROP_OBJECT_NAME, originalBACnetDatatype);
                }

                // Once fail is true it never resets, so every later object also passes true here.
                CheckStopOnError(fail);
            }
            if (!fail)
            {
                MarkDiagnosticSuccess();
            }
        }

    }
}
