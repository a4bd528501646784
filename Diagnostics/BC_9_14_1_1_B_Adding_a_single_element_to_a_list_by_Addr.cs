/*
 * Repeats the add-one-element check on a Notification Class Recipient_List, with a recipient built
 * from an explicit BACnetAddress. It follows the parent's ExecuteHelper inline: read and validate
 * the list, wrap the address in a BACnetDestination, make it unique against the current items,
 * send AddListElement, then read back and look for it. Unlike the helper, this Execute marks
 * success itself and returns nothing.
 */
using System;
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
    public class BC_9_14_1_1_B_Adding_a_single_element_to_a_list_by_Addr : BC_9_14_1_1_A_Adding_a_single_element_to_a_list_by_OID
    {
        #region Initialisation code

        public BC_9_14_1_1_B_Adding_a_single_element_to_a_list_by_Addr(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
        }

        #endregion Initialisation code

        #region Diagnotic User Interface code

        // Slightly modified from parent
        protected override void Execute()
        {
            // Ignore this Subtest if no objects of data-type BACnetDestination are supported
            if (!ConfirmObjectTypesSupported(BACnetEnums.OBJECT_TYPE.OBJECT_NOTIFICATION_CLASS, true))
            {
                // With no Notification Class support, the method returns without marking anything.
                return;
            }

            ConfirmProtocolRevisionRead();

            CandidateBuilder cb = new CandidateBuilder(device);
            BACnetObject o = cb.FindFirstSuitableObject(BACnetEnums.OBJECT_TYPE.OBJECT_NOTIFICATION_CLASS, true, true, false);
            Diagnostic.Log(String.Format("Step 1: Testing Object Type [{0}], Property [{1}]", BACnetEnums.OBJECT_TYPE.OBJECT_NOTIFICATION_CLASS, PROPERTY_ID.PROP_RECIPIENT_LIST), true);
            RespType resp = o.ReadPropertyResp(PROPERTY_ID.PROP_RECIPIENT_LIST, -1, true);
            ErrorChecker respType1 = new ErrorChecker(this, "tpde00623");
            // Only UNKNOWN_PROPERTY is registered here, so a device lacking Recipient_List marks
            // the test ignored.
            respType1.JustIgnoreAndQuit("tpde01484", MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.UNKNOWN_PROPERTY);
            if (respType1.CheckForQuit("tpde01485", resp))
            {
                MarkDiagnosticIgnore(String.Format("Unable to read Object Type [{0}], Property [{1}]. Ignoring this particular test.", BACnetEnums.OBJECT_TYPE.OBJECT_NOTIFICATION_CLASS, PROPERTY_ID.PROP_RECIPIENT_LIST));
                return;
            }

            BACnetPropertyTypeList rlist_temp = SanityCheckList("tpde00721", resp);
            BACnetPropertyTypeList rlist = rlist_temp.Clone() as BACnetPropertyTypeList;

            Diagnostic.Log("Step 2: ReadProperty ACK received: " + resp, true);

            // The address and the other two constructor arguments are fixed. MakeMeUnique is then
            // applied against the current items, as in the parent's MakeUniqueDatatype.
            BACnetDatatype newRecipient = new BACnetDestination(
                new BACnetRecipient(
                    new BACnetAddress(1111, new byte[] { 192, 168, 1, 111, 0xBA, 0xC0 })
                    ), 88, false
                );
            newRecipient.MakeMeUnique(rlist.values);
            Diagnostic.Log(String.Format("Step 3: Transmitting AddListElement [{0}] to [{1}]", newRecipient, o), true);
            RespType rt5 = o.AddListElement(PROPERTY_ID.PROP_RECIPIENT_LIST, newRecipient);
            ErrorChecker respType5_errorMessage = new ErrorChecker(this, "tpde00399");
            // As in the parent, an UNRECOGNIZED_SERVICE reject is ignorable only if the device
            // does not claim addListElement, and WRITE_ACCESS_DENIED is ignorable either way.
            if (!this.ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.addListElement, false, false))
            {
                respType5_errorMessage.MarkIgnoreAndQuit("tpde01486", BACnetLibrary.APDURejectPDU.REJECT_REASON.UNRECOGNIZED_SERVICE);
            }
            respType5_errorMessage.MarkIgnoreAndQuit("tpde01487", MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.WRITE_ACCESS_DENIED);
            if (respType5_errorMessage.CheckForQuit("tpde01488", rt5)) return;

            Diagnostic.Log("Step 4: Good reponse: " + rt5, true);

            Diagnostic.Log("Step 5: Reading back freshly written " + PROPERTY_ID.PROP_RECIPIENT_LIST.ToString(), true);
            rt5 = o.ReadPropertyResp(PROPERTY_ID.PROP_RECIPIENT_LIST);
            // The expected count comes from the clone rlist and is one more than before: 2 items
            // before means exactly 3 now.
            BACnetPropertyTypeList rlist2 = SanityCheckList("tpde00403", rt5, rlist.values.Count + 1);
            Boolean foundExpectedNewValue = false;
            foreach (BACnetDatatype destinationReturned in rlist2.values)
            {
                if (destinationReturned.Equals(newRecipient))
                {
                    foundExpectedNewValue = true;
                    break;
                }
            }
            // Exactly one of failure or success is marked, depending on whether the new element
            // was found.
            if (!foundExpectedNewValue)
            {
                MarkDiagnosticFailed(String.Format("tpde00404 - Expected value [{0}] not found.", newRecipient));
            }
            if (foundExpectedNewValue)
            {
                MarkDiagnosticSuccess();
            }
            return;
        }

        #endregion Diagnotic User Interface code
    }
}
