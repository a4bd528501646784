/*
 * Fills a Notification Class Recipient_List until the device reports it has no room, then removes
 * what was added. Two other diagnostics must pass their dependency checks first. Each new
 * BACnetDestination is made unique against the original items plus every item added so far.
 * Filling stops at the break taken when the add response makes CheckForQuit report a quit, and
 * NO_SPACE_TO_ADD_LIST_ELEMENT is registered as the expected way out. Removal then walks only the
 * added items.
 */
using System;
using System.Collections.Generic;
using System.Runtime;
using System.Linq;
using BACnetLibrary;
using Reporters;
using BaseLibrary;
using BDT_Functions;
using DiagnosticSupport;
using GUILibrary;

namespace Diagnostics
{
    public class BC_9_14_1_1_D_Adding_a_single_element_to_a_list_until_overflow : BC_9_14_1_1_A_Adding_a_single_element_to_a_list_by_OID
    {
        #region Initialisation code

        public BC_9_14_1_1_D_Adding_a_single_element_to_a_list_until_overflow(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
        }

        #endregion Initialisation code

        #region Diagnotic User Interface code

        protected override void Execute()
        {
            // This test must never run before the tests above it.
            if (DependencyCheckFails("tpde00474", typeof(BC_9_14_1_1_A_Adding_a_single_element_to_a_list_by_OID)))
            {
                return;
            }

            if (DependencyCheckFails("tpde00481", typeof(BC_9_15_1_1_A_Removing_a_single_element_from_a_list)))
            {
                return;
            }

            CandidateBuilder cb = new CandidateBuilder(device);
            BACnetObject o = cb.FindFirstSuitableObject(BACnetEnums.OBJECT_TYPE.OBJECT_NOTIFICATION_CLASS, true, true, false);
            Diagnostic.Log("Step 1: Read original ListProp", true);
            RespType rt1 = o.ReadPropertyResp(PROPERTY_ID.PROP_RECIPIENT_LIST);
            // Sanity check
            BACnetPropertyTypeList rlist = SanityCheckList("tpde00405", rt1);
            Diagnostic.Log("Step 2: ReadProperty ACK received: " + rt1, true);

            // Seeded with the original items, so each new element is made unique against them as
            // well as against earlier additions.
            List<BACnetDatatype> addedValues = new List<BACnetDatatype>();
            addedValues.AddRange(rlist.values);

            Boolean loopSuccessful = true;
            int c = 0;
            // loopSuccessful is never cleared, so only the break below ends this loop.
            while (loopSuccessful)
            {
                BACnetDatatype newRecipient = MakeUniqueDatatype(addedValues, typeof(BACnetDestination));
                Diagnostic.Log(String.Format("Step 3: Transmitting AddListElement [{0}] to [{1}]", newRecipient, o), true);
                RespType rt5 = o.AddListElement(PROPERTY_ID.PROP_RECIPIENT_LIST, newRecipient);
                ErrorChecker respType5_errorMessage = new ErrorChecker(this, "tpde00406");
                // NO_SPACE_TO_ADD_LIST_ELEMENT is the expected end of filling and is registered so
                // it ends the loop without counting as an error.
                respType5_errorMessage.JustIgnoreAndQuit("tpde01489", MessageTypeApp.ERROR_CLASS.RESOURCES, MessageTypeApp.ERROR_CODE.NO_SPACE_TO_ADD_LIST_ELEMENT);
                if (respType5_errorMessage.CheckForQuit("tpde01490", rt5))
                {
                    break;
                }

                Diagnostic.Log("Step 4: Good reponse: " + rt5, true);
                // Only accepted elements are recorded, so c equals the number of successful adds.
                addedValues.Add(newRecipient);
                c += 1;
            }

            Diagnostic.Log(String.Format("Removing all {0} of those recipients that we have just added", c), true);
            Boolean removeFailed = false;
            // Skipping the original count leaves just the added elements: 2 originals and 5
            // accepted adds give 7 entries, of which the last 5 are removed and the originals
            // stay.
            foreach (BACnetDatatype destination in addedValues.Skip(rlist.values.Count))
            {
                RespType resp = o.RemoveListElement(PROPERTY_ID.PROP_RECIPIENT_LIST, destination);
                // A failed removal marks failure, but the loop continues so the remaining elements
                // are still removed.
                if (resp is RespTypeError)
                {
                    MarkDiagnosticFailed("tpde00409 - Unexpected error: " + resp);
                    removeFailed = true;
                }
            }

            Diagnostic.Log("Final count is " + c.ToString(), true);
            if (!removeFailed)
            {
                MarkDiagnosticSuccess();
            }
            return;
        }

        #endregion Diagnotic User Interface code
    }
}
