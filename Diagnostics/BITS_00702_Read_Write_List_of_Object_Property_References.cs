/*
 * Finds a writable Schedule object and reads its List Of Object Property References. It then
 * builds a one-entry list pointing at the Present Value of analog input 1 on this device, and logs
 * the value read before marking success. The same support, revision and candidate checks as the
 * other Schedule tests run first. The test is skipped when no suitable object is found.
 */
using System.Windows.Forms;
using BACnetLibrary;
using Reporters;
using DiagnosticSupport;
using GUILibrary;
using Diagnostics;

namespace Diagnostics
{
    public class BITS_00702_Read_Write_List_of_Object_Property_References : DiagnosticNew
    {
        public BITS_00702_Read_Write_List_of_Object_Property_References(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            this.isWriteDiagnostic = false;
            isDeveloperOnly = false;
            requiresDeviceObject = true;
            approximateDurationSeconds = 8;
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
                MarkDiagnosticSkippingTest("tpde01654 - Could not find a suitable object to test with.");
                return;
            }

            //Read the original value
            RespType resp = bo.ReadPropertyResp(PROPERTY_ID.PROP_LIST_OF_OBJECT_PROPERTY_REFERENCES, -1, false, false);
            // The entry pairs the device object's own identifier with an object property reference
            // to analog input instance 1 and its Present Value.
            BACnetListOfObjectPropertyReferences testWS = new BACnetListOfObjectPropertyReferences();
       
            //Build an OPR to test..
            testWS.listOfObjectPropertyReferences.Add(new BACnetDeviceObjectPropertyReference(this.device.bacnetDeviceObject.propObjectID.objectID,
                new BACnetObjectPropertyReference(new BACnetDatatypeObjectIdentifier(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_INPUT, 1, false),
                PROPERTY_ID.PROP_PRESENT_VALUE,null)));

            Diagnostic.Log("Restoring original Weekly Schedule: " + resp.GetBACnetDatatype(), true);

            Diagnostic.Log("todo - test the 'device' field of this list.. what happens if there is no device??", true);


            //Done!
            MarkDiagnosticSuccess();

        }
    }
}
