using System;
using System.Collections.Generic;
using GUILibrary;
using BACnetLibrary;
using static BACnetLibrary.BACnetEnums;
using Reporters;
using DiagnosticSupport;

namespace Diagnostics
{
    /// <summary>
    /// Removes two Recipient_List entries of a notification class object with a single
    /// RemoveListElement request, then checks that neither entry remains.
    /// </summary>
    public class BC_9_15_1_2_Removing_multiple_elements_from_a_list : BC_9_14_1_1_A_Adding_a_single_element_to_a_list_by_OID
    {
        public BC_9_15_1_2_Removing_multiple_elements_from_a_list(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
        }
        /// <summary>
        /// Reads the current list, builds an item not already in it and adds it. Any error reply
        /// aborts the diagnostic with ExceptionDiagFail.
        /// </summary>
        private void AddTestElement(BACnetObject bo)
        {
            RespType resp;
            resp = bo.ReadPropertyResp(PROPERTY_ID.PROP_RECIPIENT_LIST);
            BACnetPropertyTypeList testList = SanityCheckList("tpde00398", resp);
            BACnetDatatype addValue = testList.MakeUniqueItem();
            Diagnostic.Log(String.Format("Adding temporary element for test: [{0}] to [{1}]", addValue, bo));
            RespType addResp = bo.AddListElement(PROPERTY_ID.PROP_RECIPIENT_LIST, addValue);
            if (addResp is RespTypeError)
            {
                throw new ExceptionDiagFail("tpde00545");
            }
        }
        protected override void Execute()
        {
            if (!ConfirmObjectTypesSupported(OBJECT_TYPE.OBJECT_NOTIFICATION_CLASS, true))
                return;
            ConfirmProtocolRevisionRead(true);
            // Note: we must use the protocol services supported bit string to do this
            //       diagnostic and we have already tested this bit string and believe
            //       it to be valid. Otherwise, we would end up marking many diagnostics
            //       as ignored when they really needed testing.

            CandidateBuilder cb = new CandidateBuilder(device);
            BACnetObject candidate = cb.FindFirstSuitableObject(OBJECT_TYPE.OBJECT_NOTIFICATION_CLASS, true, true, false);

            // Step 1: Read existing Recipient List to see size
            Diagnostic.Log("Step 1: Read original ListProp");
            RespType resp = candidate.ReadPropertyResp(PROPERTY_ID.PROP_RECIPIENT_LIST);
            BACnetPropertyTypeList propList = SanityCheckList("tpde00722", resp);

            Diagnostic.Log("Step 2: ReadProperty ACK received: " + resp);
            // At least two entries are needed. An empty list gets two temporary entries and a
            // one-entry list gets one. Both paths require the add diagnostic to have passed first.
            if (propList.values.Count < 1)
            {
                if (DependencyCheckFails("tpde00497", typeof(BC_9_14_1_1_A_Adding_a_single_element_to_a_list_by_OID)))
                    return;
                AddTestElement(candidate);
                AddTestElement(candidate);
            }
            else if (propList.values.Count < 2)
            {
                if (DependencyCheckFails("tpde00795", typeof(BC_9_14_1_1_A_Adding_a_single_element_to_a_list_by_OID)))
                    return;
                AddTestElement(candidate);
            }
            // read updated recipient list
            resp = candidate.ReadPropertyResp(PROPERTY_ID.PROP_RECIPIENT_LIST);
            // The list is read again so that indexes 0 and 1 refer to entries the device actually
            // holds, including any added just above.
            propList = SanityCheckList("tpde00468", resp);
            // The "as" cast gives null if an entry does not decode as a BACnetDestination.
            BACnetDestination destToRemove = propList.values[0] as BACnetDestination;
            BACnetDestination destToRemove2 = propList.values[1] as BACnetDestination;
            // Step 3: Send RemoveListElement Request with the val we read
            BACnetOutPacket outP = new BACnetOutPacket(device);
            outP.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.CONFIRMED_REMOVE_LIST_ELEMENT);
            outP.SetObjectID(candidate.propObjectID);
            outP.SetPropertyID(PROPERTY_ID.PROP_RECIPIENT_LIST);
            // Both values go into the same request, which is what makes this a multiple-element
            // removal.
            outP.messageAPDU.AddValueToWrite(destToRemove);
            outP.messageAPDU.AddValueToWrite(destToRemove2);
            Diagnostic.Log(String.Format("Step 3: Transmitting multiple elements to remove from [{0}] ([{1}], [{2}]",
                candidate, destToRemove, destToRemove2));
            byte thisInvokeID = outP.EncodeAndSendConfirmedServicePacket();
            resp = WaitForResponse(5000, true, false, false, thisInvokeID);

            ErrorChecker er = new ErrorChecker(this, "tpde00469");
            // Since this behavior should change based on who's calling us, confirm if Protocol Service is actually supported.
            if (!ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_REMOVE_LIST_ELEMENT, false))
            {
                // Note that I do NOT want to quit() here with MarkIgnore(). Because, we call this diagnostic from
                //  other diagnostics all the time and really what we want is the target diagnostic to get the ignore.
                er.MarkIgnoreAndQuit("tpde01515", APDURejectPDU.REJECT_REASON.REJECT_REASON_UNSUPPORTED_SERVICE);
            }
            // This runs after the service-supported check so that an unsupported-service reject is
            // ignored rather than failed.
            if (er.CheckForQuit("tpde01516", resp))
                return;
            Diagnostic.Log("Step 4: Good reponse: " + resp);
            Diagnostic.Log("Step 5: Reading back freshly written Effective Period");
            resp = candidate.ReadPropertyResp(PROPERTY_ID.PROP_RECIPIENT_LIST);
            // The list must be exactly two entries shorter than the one read before removal. For
            // example, 4 entries before means 2 after.
            propList = SanityCheckList("tpde00470", resp, propList.values.Count - 2);
            int deleteResult = 0;
            // Each match with either removed destination adds one. Any nonzero count means a
            // removal did not take effect.
            foreach (BACnetDestination readReadback in propList.values)
            {
                if (readReadback.Equals(destToRemove))
                    deleteResult++;
                if (readReadback.Equals(destToRemove2))
                    deleteResult++;
            }
            if (deleteResult > 0)
            {
                MarkDiagnosticFailed("tpde00471 - Deleted BACnetDestination(s) still in Recipient List");
            }
            if (deleteResult == 0)
                MarkDiagnosticSuccess();
        }
    }
}
