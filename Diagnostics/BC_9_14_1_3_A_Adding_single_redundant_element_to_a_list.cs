/*
 * Checks that adding an element already in a Notification Class Recipient_List does not duplicate
 * it. A unique element is added, and the read-back must be one item longer. The same element is
 * then added again: the device may accept it, but the list must keep the same length with the
 * element appearing once. An error response to the second add fails the diagnostic.
 */
using System;
using System.Collections.Generic;
using System.Runtime;
using BACnetLibrary;
using Reporters;
using BaseLibrary;
using BDT_Functions;
using DiagnosticSupport;
using GUILibrary;

namespace Diagnostics
{
    public class BC_9_14_1_3_A_Adding_single_redundant_element_to_a_list : BC_9_14_1_1_A_Adding_a_single_element_to_a_list_by_OID
    {
        #region Initialisation code

        public BC_9_14_1_3_A_Adding_single_redundant_element_to_a_list(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
        }

        #endregion Initialisation code

        #region Diagnotic User Interface code

        protected override void Execute()
        {
            if (!ConfirmObjectTypesSupported(BACnetEnums.OBJECT_TYPE.OBJECT_NOTIFICATION_CLASS, true))
            {
                return;
            }

            ConfirmProtocolRevisionRead();

            CandidateBuilder cb = new CandidateBuilder(device);
            BACnetObject o = cb.FindFirstSuitableObject(BACnetEnums.OBJECT_TYPE.OBJECT_NOTIFICATION_CLASS, true, true, false);
            Diagnostic.Log("Step 1: Read original ListProp", true);
            RespType rt1 = o.ReadPropertyResp(PROPERTY_ID.PROP_RECIPIENT_LIST);
            // Sanity check
            BACnetPropertyTypeList rlist_temp = SanityCheckList("tpde00417", rt1);
            BACnetPropertyTypeList rlist = rlist_temp.Clone() as BACnetPropertyTypeList;
            Diagnostic.Log("Step 2: ReadProperty ACK received: " + rt1, true);

            BACnetDatatype newRecipient = rlist.MakeUniqueItem();
            Diagnostic.Log(String.Format("Step 3: Transmitting AddListElement [{0}] to [{1}]", newRecipient, o), true);
            RespType rt5 = o.AddListElement(PROPERTY_ID.PROP_RECIPIENT_LIST, newRecipient);
            ErrorChecker respType5_errorMessage = new ErrorChecker(this, "tpde00419");
            // An UNRECOGNIZED_SERVICE reject is ignorable only for a device that does not claim
            // addListElement, and any quit reported here ends the test before the duplicate add is
            // sent.
            if (!this.ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.addListElement, false, false))
            {
                respType5_errorMessage.MarkIgnoreAndQuit("tpde01493", BACnetLibrary.APDURejectPDU.REJECT_REASON.UNRECOGNIZED_SERVICE);
            }
            if (respType5_errorMessage.CheckForQuit("tpde01494", rt5)) return;

            Diagnostic.Log("Step 4: Good reponse: " + rt5, true);

            Diagnostic.Log("Step 5: Reading back freshly written List", true);
            rt5 = o.ReadPropertyResp(PROPERTY_ID.PROP_RECIPIENT_LIST);
            // First read-back after the add: one more item than before, so 3 items become 4.
            BACnetPropertyTypeList rlist2 = SanityCheckList("tpde00420", rt5, rlist.values.Count + 1);
            Diagnostic.Log("Adding again: " + newRecipient, true);
            // Second add of the identical element; an error response is judged here directly as a
            // failure rather than passed through an ErrorChecker.
            rt5 = o.AddListElement(PROPERTY_ID.PROP_RECIPIENT_LIST, newRecipient);
            if (rt5 is RespTypeError)
            {
                MarkDiagnosticFailed("tpde00421 - Failed: " + rt5);
            }
            else
            {
                Diagnostic.Log("Step 5b: Reading back freshly written List, making sure it has not grown longer", true);
                rt5 = o.ReadPropertyResp(PROPERTY_ID.PROP_RECIPIENT_LIST);
                // Same expected count as after the first add: 3 before, still 4, so a stored
                // second copy makes SanityCheckList throw.
                rlist2 = SanityCheckList("tpde00427", rt5, rlist.values.Count + 1);
                Int32 counterFoundNewValue = 0;
                // Matches are counted by Equals, because the count check alone would miss a device
                // that replaced another item with a second copy.
                foreach (BACnetDatatype destinationReturned in rlist2.values)
                {
                    if (destinationReturned.Equals(newRecipient))
                    {
                        counterFoundNewValue += 1;
                    }
                }
                // More than one match fails, and exactly one match passes.
                if (counterFoundNewValue > 1)
                {
                    MarkDiagnosticFailed(String.Format("tpde00436 - Expected values [{0}] found {1} times, expected to find only once.", newRecipient, counterFoundNewValue));
                }
                if (counterFoundNewValue == 1) MarkDiagnosticSuccess();
            }
            return;
        }

        #endregion Diagnotic User Interface code
    }
}
