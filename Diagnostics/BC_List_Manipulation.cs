/*
 * Diagnostics that test the AddListElement and RemoveListElement services on a device. Most of
 * them target the RecipientList of the first suitable NotificationClass object; two of them target
 * ObjectName on objects whose property is not a list. Each class overrides Execute and follows
 * much the same order of steps. It confirms support, picks a target and reads the list through
 * ReadPropertyResp and SanityCheckList. It then sends the service and passes the reply to a
 * DiagnosticSupport.ErrorChecker, which decides whether to stop. Where needed, it reads the list
 * back and compares it before calling MarkDiagnosticSuccess or MarkDiagnosticFailed. These tests
 * change the device's lists, and the two "empty" removal tests first require BC_9_15_1_1_A to have
 * passed, through DependencyCheckFails.
 */
using BaseLibrary;
using BACnetLibrary;
using GUILibrary;
using System.Collections.Generic;
using Reporters;
using System;

namespace Diagnostics
{
    /// <summary>
    /// Adds two distinct entries in one request and then sends the same pair again. It passes only
    /// if the read-back list holds exactly two entries equal to the written values. For example, if
    /// the device appended both values a second time, the count would be four and the test would
    /// fail.
    /// </summary>
    public class BC_9_14_1_3_B_Adding_multiple_redundant_elements_to_a_list : BC_9_14_1_1_A_Adding_a_single_element_to_a_list_by_OID
    {


        public BC_9_14_1_3_B_Adding_multiple_redundant_elements_to_a_list(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
        }  
        
        /// <summary>
        /// Delegates to the virtual ExecuteHelper, so a subclass can override the helper and keep
        /// this entry point.
        /// </summary>
        protected override void Execute()
        {
            ExecuteHelper(APDUConfirmedService.CONFIRMED_SERVICE.AddListElement);
        }

        protected virtual void ExecuteHelper(APDUConfirmedService.CONFIRMED_SERVICE svc)
        {
            // Returns before any success mark when NotificationClass is not confirmed as
            // supported.
            if (!ConfirmObjectTypesSupported(BACnetEnums.OBJECT_TYPE.NOTIFICATION_CLASS)) return;
            ConfirmProtocolRevisionRead();

            // Build the list of viable OID candidates to test against
            DiagnosticSupport.CandidateBuilder cb = new DiagnosticSupport.CandidateBuilder(this.device);
            BACnetObject targetObject = cb.FindFirstSuitableObject(BACnetEnums.OBJECT_TYPE.NOTIFICATION_CLASS);

            // Need to make a copy of the original list
            Diagnostic.Log("Step 1: Read original ListProp", useTimeStamp: true);
            var originalResp = targetObject.ReadPropertyResp(PROPERTY_ID.RecipientList, -1);
            BACnetPropertyTypeList originalList = SanityCheckList("tpde00437", originalResp);
            // The rest of the test works on a clone rather than on the list object held inside
            // originalResp, so MakeUniqueItem is called on the copy.
            originalList = originalList.Clone() as BACnetPropertyTypeList;
            Diagnostic.Log("Step 2: ReadProperty ACK received: " + originalResp, useTimeStamp: true);

            // Build the packet
            BACnetOutPacket packet = new BACnetOutPacket(this.device);
            packet.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.AddListElement);
            packet.SetObjectID(targetObject.propObjectID);
            packet.SetPropertyID(PROPERTY_ID.RecipientList);

            List<BACnetDatatype> valuesToWrite = new List<BACnetDatatype>();
            // The first value is generated from the current list contents.
            valuesToWrite.Add(originalList.MakeUniqueItem());
            // MakeUniqueDatatype receives valuesToWrite, which at this point already holds the
            // first value, so the second BACnetDestination is generated against it.
            valuesToWrite.Add(MakeUniqueDatatype(valuesToWrite, typeof(BACnetDestination)));
            
            // Both values go into the same AddListElement request, so the device has to handle a
            // multi-element add in one service call.
            foreach (var vv in valuesToWrite)
            {
                packet.messageAPDU.AddValueToWrite(vv);
            }

            Diagnostic.Log(string.Format("Step 3: Transmitting multiple elements to [{0}]", targetObject), useTimeStamp: true);
            // The returned invoke ID is handed to WaitForResponse so the reply can be matched to
            // this request.
            var invokeIDSent = packet.EncodeAndSendConfirmedServicePacket();
            var resp = WaitForResponse(5000, true, false, false, invokeIDSent);

            
            var checker = new DiagnosticSupport.ErrorChecker(this, "tpde00438");
            // The UnrecognizedService reject is registered only when the device does not list
            // AddListElement among its supported services. The registration must happen before
            // CheckForQuit reads the response.
            if (!ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.AddListElement))
            {
                checker.MarkIgnoreAndQuit("tpde01495", APDURejectPDU.REJECT_REASON.UnrecognizedService);
            }
            // CheckForQuit returning true ends the test here, without calling
            // MarkDiagnosticSuccess.
            if (checker.CheckForQuit("tpde01496", resp)) return;
            Diagnostic.Log("Step 4: Good reponse: " + resp, useTimeStamp: true);

            // Confirm the elements added
            resp = targetObject.ReadPropertyResp(PROPERTY_ID.RecipientList, -1);
            BACnetPropertyTypeList freshlyWrittenList = SanityCheckList("tpde00443", resp);

            Diagnostic.Log("Write redundant values", useTimeStamp: true);
            // A fresh packet is built with the same object, property and values, so the second
            // request repeats the first one exactly.
            packet = new BACnetOutPacket(this.device);
            packet.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.AddListElement);
            packet.SetObjectID(targetObject.propObjectID);
            packet.SetPropertyID(PROPERTY_ID.RecipientList);
            foreach (var vv in valuesToWrite)
            {
                packet.messageAPDU.AddValueToWrite(vv);
            }
            invokeIDSent = packet.EncodeAndSendConfirmedServicePacket();
            resp = WaitForResponse(5000, true, false, false, invokeIDSent);
            // The checker from the first request is reused, so the rules registered on it still
            // apply to the duplicate add.
            if (checker.CheckForQuit("tpde01496", resp)) return;

            // Confirm the elements added
            resp = targetObject.ReadPropertyResp(PROPERTY_ID.RecipientList, -1);
            BACnetPropertyTypeList individualListMembers = SanityCheckList("tpde00446", resp);
            int numFound = 0;
            // List.Contains uses each value's Equals, so an entry counts when it equals either
            // written value. One copy of each gives a count of 2.
            foreach(BACnetDatatype dd in individualListMembers.values)
            {
                if (valuesToWrite.Contains(dd)) numFound++;
            }
            if (numFound != 2)
            {
                MarkDiagnosticFailed(string.Format("tpde00450 - Expected values [{0}], [{1}] found {2} times, expected to find only two.", valuesToWrite[0], valuesToWrite[1], numFound));
            }
            if (numFound == 2) MarkDiagnosticSuccess();
        }
    }

    /// <summary>
    /// Sends AddListElement with a CharacterString to ObjectName, which is not a list, and expects
    /// the device to refuse it with an Error PDU.
    /// </summary>
    public class BC_9_14_2_1_A_Adding_a_List_Element_to_a_Property_that_is_not_a_List : BC_9_14_1_1_A_Adding_a_single_element_to_a_list_by_OID
    {

        public BC_9_14_2_1_A_Adding_a_List_Element_to_a_Property_that_is_not_a_List(myTreeNode device)
            : base(device)
        {
            approximateDurationSeconds = 1;
        }

        protected override void Execute()
        {
            // ExecuteHelper throws when the checker says to quit, so MarkDiagnosticSuccess is
            // reached only when the reply was accepted.
            ExecuteHelper(device.bacnetDeviceObject);
            MarkDiagnosticSuccess();
        }

        protected void ExecuteHelper(BACnetObject targetObject)
        {
            Diagnostic.Log(string.Format("Step 1: Transmitting AddListElement [{0}] to property [OBJECT_NAME] of [{1}]", "TestString", targetObject), useTimeStamp: true);
            RespType resp = targetObject.AddListElement(PROPERTY_ID.ObjectName, new BACnetDatatypeCharacterString("TestString"));
            var checker = new DiagnosticSupport.ErrorChecker(this, "tpde00626");
            // Only an Error PDU counts as a proper reply, since the property cannot take list
            // elements.
            checker.onlyErrorPDUallowed = true;
            checker.MarkIgnoreAndContinue("tpde01497", APDURejectPDU.REJECT_REASON.UnrecognizedService);
            // Two error class/code pairs are accepted: Services/PropertyIsNotAList and
            // Property/WriteAccessDenied.
            checker.JustIgnoreAndContinue("tpde01498", MessageTypeApp.ERROR_CLASS.Services, MessageTypeApp.ERROR_CODE.PropertyIsNotAList);
            checker.JustIgnoreAndContinue("tpde01499", MessageTypeApp.ERROR_CLASS.Property, MessageTypeApp.ERROR_CODE.WriteAccessDenied);
            // Here a quit throws ExceptionDiagFail instead of returning. The exception also leaves
            // the loop in the all-object-types subclass at the first object that fails.
            if (checker.CheckForQuit("tpde01500", resp))
            {
                throw new ExceptionDiagFail("tpde00543");
            }
            Diagnostic.Log(string.Format("Step 2: Error PDU [{0}] received. Diagnostic successful.", resp), useTimeStamp: true);
        }
    }

    /// <summary>
    /// Repeats the parent's ObjectName check on one sample object of each object type the device
    /// supports.
    /// </summary>
    public class BC_9_14_2_1_B_Adding_a_List_Element_to_a_Property_that_is_not_a_List_for_all_Object_Types : BC_9_14_2_1_A_Adding_a_List_Element_to_a_Property_that_is_not_a_List
    {

        public BC_9_14_2_1_B_Adding_a_List_Element_to_a_Property_that_is_not_a_List_for_all_Object_Types(myTreeNode device)
            : base(device)
        {
            approximateDurationSeconds = 10;
        }

        protected override void Execute()
        {
            // Build list of viable candidates to test against
            Diagnostic.Log("Building a list of candidate objects.", useTimeStamp: true);
            DiagnosticSupport.CandidateBuilder cb = new DiagnosticSupport.CandidateBuilder(this.device);
            // Fills cb.candidateObjectIDlist, which the loop below walks.
            cb.AddOneSampleObjectIDofEachSupportedType();

            foreach (BACnetDatatypeObjectIdentifier candidateID in cb.candidateObjectIDlist)
            {

                // Factory builds a BACnetObject for the candidate ID on this device, so the
                // inherited helper can send to it.
                BACnetObject targetObject = BACnetObject.Factory(device, candidateID);
                Diagnostic.Log("Run the 'Add List Element' to Object_Identifier Property for a " + targetObject, useTimeStamp: true);
                ExecuteHelper(targetObject);
            }
            // This line is reached only if no candidate made ExecuteHelper throw.
            MarkDiagnosticSuccess();
        }
    }


    /// <summary>
    /// Sends a CharacterString as a new RecipientList element and expects a
    /// Property/InvalidDatatype Error PDU.
    /// </summary>
    public class BC_9_14_2_2_Adding_a_List_Element_with_an_invalid_Datatype : BC_9_14_1_1_A_Adding_a_single_element_to_a_list_by_OID
    {

        public BC_9_14_2_2_Adding_a_List_Element_with_an_invalid_Datatype(myTreeNode device)
            : base(device)
        {
            approximateDurationSeconds = 1;
        }

        protected override void Execute()
        {
            if (!ConfirmObjectTypesSupported(BACnetEnums.OBJECT_TYPE.NOTIFICATION_CLASS)) return;
            ConfirmProtocolRevisionRead();
            // Build the list of viable OID candidates to test against
            DiagnosticSupport.CandidateBuilder cb = new DiagnosticSupport.CandidateBuilder(this.device);

            BACnetObject targetObject = cb.FindFirstSuitableObject(BACnetEnums.OBJECT_TYPE.NOTIFICATION_CLASS);

            Diagnostic.Log(string.Format("Step 1: Transmitting AddListElement [{0}] to [{1}]", "TestString", targetObject), useTimeStamp: true);
            RespType resp = targetObject.AddListElement(PROPERTY_ID.RecipientList, new BACnetDatatypeCharacterString("TestString"));
            var checker = new DiagnosticSupport.ErrorChecker(this, "tpde00458");
            checker.onlyErrorPDUallowed = true;
            // Unlike the multi-element tests, this registers the UnrecognizedService reject
            // without checking the device's services-supported list.
            checker.MarkIgnoreAndQuit("tpde01501", APDURejectPDU.REJECT_REASON.UnrecognizedService);
            checker.JustIgnoreAndContinue("tpde01502", MessageTypeApp.ERROR_CLASS.Property, MessageTypeApp.ERROR_CODE.InvalidDatatype);
            if (checker.CheckForQuit("tpde01503", resp))
            {
                return;
            }
            Diagnostic.Log(string.Format("Step 2: Error PDU [{0}] received. Diagnostic successful.", resp), useTimeStamp: true);
            MarkDiagnosticSuccess();
        }
    }



    /// <summary>
    /// Sends one valid new element followed by a CharacterString in a single request. It expects an
    /// InvalidDatatype error, and then that the list is left exactly as before, with the valid
    /// first element not kept.
    /// </summary>
    public class BC_9_14_2_3_AddlistElement_failure_part_way_through_a_list : BC_9_14_1_1_A_Adding_a_single_element_to_a_list_by_OID
    {

        public BC_9_14_2_3_AddlistElement_failure_part_way_through_a_list(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
        }

        protected override void Execute()
        {
            if (!ConfirmObjectTypesSupported(BACnetEnums.OBJECT_TYPE.NOTIFICATION_CLASS)) return;
            ConfirmProtocolRevisionRead();

            // Build the list of viable OID candidates to test against
            DiagnosticSupport.CandidateBuilder cb = new DiagnosticSupport.CandidateBuilder(this.device);
            BACnetObject targetObject = cb.FindFirstSuitableObject(BACnetEnums.OBJECT_TYPE.NOTIFICATION_CLASS);

            Diagnostic.Log("Step 1: Read original ListProp", useTimeStamp: true);
            var originalResp = targetObject.ReadPropertyResp(PROPERTY_ID.RecipientList, -1);
            BACnetPropertyTypeList originalList = SanityCheckList("tpde00410", originalResp);
            Diagnostic.Log("Step 2: ReadProperty ACK received: " + originalResp, useTimeStamp: true);

            // Build the packet
            BACnetOutPacket packet = new BACnetOutPacket(this.device);
            packet.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.AddListElement);
            packet.SetObjectID(targetObject.propObjectID);
            packet.SetPropertyID(PROPERTY_ID.RecipientList);
            // The valid element comes first and the bad one second, so any failure happens part
            // way through the list.
            BACnetDatatype uniqueItem = originalList.MakeUniqueItem();
            BACnetDatatype badData = new BACnetDatatypeCharacterString("Bad Data Type");
            packet.messageAPDU.AddValueToWrite(uniqueItem);
            packet.messageAPDU.AddValueToWrite(badData);
            
            Diagnostic.Log(string.Format("Step 3: Transmitting multiple elements to [{0}]", targetObject), useTimeStamp: true);
            var invokeIDSent = packet.EncodeAndSendConfirmedServicePacket();
            var resp = WaitForResponse(5000, true, false, false, invokeIDSent);

            var checker = new DiagnosticSupport.ErrorChecker(this, "tpde00720");
            if (!ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.AddListElement))
            {
                checker.MarkIgnoreAndQuit("tpde01504", APDURejectPDU.REJECT_REASON.UnrecognizedService);
            }
            checker.onlyErrorPDUallowed = true;
            checker.JustIgnoreAndContinue("tpde01505", MessageTypeApp.ERROR_CLASS.Property, MessageTypeApp.ERROR_CODE.InvalidDatatype);
            // Any reply other than the accepted error ends the test here, so the read-back only
            // runs after a rejection the checker allows.
            if (checker.CheckForQuit("tpde01506", resp)) return;
            Diagnostic.Log("Step 4: Good reponse: " + resp, useTimeStamp: true);

            // Confirm the list is unchanged
            Diagnostic.Log("Step 5: Reading back freshly written Effective Period", useTimeStamp: true);
            resp = targetObject.ReadPropertyResp(PROPERTY_ID.RecipientList, -1);
            // The original element count is passed as the size expected from the read-back.
            BACnetPropertyTypeList ConfirmList = SanityCheckList("tpde00414", resp, originalList.values.Count);
            // On a mismatch, both lists are written out one element per line through
            // MarkDiagnosticFailed, so the log shows exactly what differs.
            if (!(ConfirmList.Equals(originalList)))
            {
                MarkDiagnosticFailed("tpde01507 - Test fails because the restored list does not match the original list");
                MarkDiagnosticFailed("Original:");
                foreach (BACnetDatatype item in originalList.values) MarkDiagnosticFailed("   " + item);
                MarkDiagnosticFailed("Restored:");
                foreach (BACnetDatatype item in ConfirmList.values) MarkDiagnosticFailed("   " + item);
            }
            else MarkDiagnosticSuccess();
        }
    }

    /// <summary>
    /// Removes one RecipientList entry and checks that no remaining entry equals the removed one.
    /// </summary>
    public class BC_9_15_1_1_A_Removing_a_single_element_from_a_list : BC_9_14_1_1_A_Adding_a_single_element_to_a_list_by_OID
    {

        public BC_9_15_1_1_A_Removing_a_single_element_from_a_list(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
        }

        protected override void Execute()
        {
            if (!ConfirmObjectTypesSupported(BACnetEnums.OBJECT_TYPE.NOTIFICATION_CLASS)) return;
            ConfirmProtocolRevisionRead();

            // Build the list of viable OID candidates to test against
            DiagnosticSupport.CandidateBuilder cb = new DiagnosticSupport.CandidateBuilder(this.device);
            BACnetObject targetObject = cb.FindFirstSuitableObject(BACnetEnums.OBJECT_TYPE.NOTIFICATION_CLASS);

            // Need to make a copy of the original list
            Diagnostic.Log("Step 1: Read original ListProp", useTimeStamp: true);
            var originalResp = targetObject.ReadPropertyResp(PROPERTY_ID.RecipientList, -1);
            BACnetPropertyTypeList originalList = SanityCheckList("tpde00462", originalResp);
            originalList = originalList.Clone() as BACnetPropertyTypeList;
            Diagnostic.Log("Step 2: ReadProperty ACK received: " + originalResp, useTimeStamp: true);

            // Look for data to remove
            BACnetDestination dest;
            // An empty list gets a constructed destination added first, so there is something to
            // remove; the reply to that add is not checked.
            if (originalList.values.Count < 1)
            {
                dest = new BACnetDestination(new BACnetRecipient(new BACnetDatatypeObjectIdentifier(BACnetEnums.OBJECT_TYPE.DEVICE, 111, false)), 88, false);
                Diagnostic.Log(string.Format("Adding a new BACnetDestination [{0}] element in order to test removal", dest), useTimeStamp: true);
                targetObject.AddListElement(PROPERTY_ID.RecipientList, dest);
            }
            else
            {
                // Otherwise the first existing entry is removed; the as-cast gives null if that
                // entry is not a BACnetDestination.
                dest = originalList.values[0] as BACnetDestination;
            }
            
            Diagnostic.Log(string.Format("Step 3: Transmitting RemoveListElement [{0}] to [{1}]", dest, targetObject), useTimeStamp: true);
            RespType resp = targetObject.RemoveListElement(PROPERTY_ID.RecipientList, dest);
            var checker = new DiagnosticSupport.ErrorChecker(this, "tpde00723");
            // The UnrecognizedService reject counts as an ignored quit only when the device does
            // not list RemoveListElement as supported.
            if (!ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.RemoveListElement))
            {
                checker.MarkIgnoreAndQuit("tpde01508", APDURejectPDU.REJECT_REASON.UnrecognizedService);
            }
            if (checker.CheckForQuit("tpde01509", resp)) return;
            Diagnostic.Log("Step 4: Good reponse: " + resp, useTimeStamp: true);

            Diagnostic.Log("Step 5: Reading back freshly written Effective Period", useTimeStamp: true);
            resp = targetObject.ReadPropertyResp(PROPERTY_ID.RecipientList, -1);
            // We're expecting one less element in the list than when we started
            BACnetPropertyTypeList listAfterRemove = SanityCheckList("tpde00464", resp, Math.Max(originalList.values.Count - 1, 0));
   
            int numWeirdDestinations = 0;
            // The loop casts every remaining element to BACnetDestination, which throws if the
            // list holds any other type.
            foreach (BACnetDestination remaining in listAfterRemove.values)
            {
                if (remaining.Equals(dest)) numWeirdDestinations++;
            }
            if (numWeirdDestinations > 0)
            {
                MarkDiagnosticFailed(String.Format("tpde00465 - Dest [{0}] still in Recipient List", dest));
            }
            // Success is marked only when no remaining entry equals dest.
            if (numWeirdDestinations == 0) MarkDiagnosticSuccess();
        }
    }

    /// <summary>
    /// Removes every RecipientList entry one request at a time; it runs only if the single-removal
    /// test passed.
    /// </summary>
    public class BC_9_15_1_1_B_Removing_a_single_element_from_a_list_until_empty : BC_9_14_1_1_A_Adding_a_single_element_to_a_list_by_OID
    {

        public BC_9_15_1_1_B_Removing_a_single_element_from_a_list_until_empty(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
        }

        protected override void Execute()
        {
            // DependencyCheckFails returning true stops the test before anything is sent.
            if (DependencyCheckFails("tpde00630", typeof(BC_9_15_1_1_A_Removing_a_single_element_from_a_list))) return;

            // Build the list of viable OID candidates to test against
            DiagnosticSupport.CandidateBuilder cb = new DiagnosticSupport.CandidateBuilder(this.device);
            BACnetObject targetObject = cb.FindFirstSuitableObject(BACnetEnums.OBJECT_TYPE.NOTIFICATION_CLASS);

            Diagnostic.Log("Step 1: Read original ListProp", useTimeStamp: true);
            var originalResp = targetObject.ReadPropertyResp(PROPERTY_ID.RecipientList, -1);
            BACnetPropertyTypeList originalList = SanityCheckList("tpde00637", originalResp);

            // Remove the elements, one at a time
            foreach (BACnetDestination dest in originalList.values)
            {
                Diagnostic.Log(string.Format("Step 3: Transmitting RemoveListElement [{0}] to [{1}]", dest, targetObject), useTimeStamp: true);
                RespType resp = targetObject.RemoveListElement(PROPERTY_ID.RecipientList, dest);
                // A new checker per element, so the first removal that triggers a quit ends the
                // whole test.
                var checker = new DiagnosticSupport.ErrorChecker(this, "tpde00660");
                if (checker.CheckForQuit("tpde01510", resp)) return;
                Diagnostic.Log("Step 4: Good reponse: " + resp, useTimeStamp: true);
            }
            MarkDiagnosticSuccess();
        }
    }

    /// <summary>
    /// Empties the RecipientList, then asks to remove one more element and expects
    /// Services/ListElementNotFound.
    /// </summary>
    public class BC_9_15_1_1_C_Removing_a_single_element_from_an_empty_list : BC_9_14_1_1_A_Adding_a_single_element_to_a_list_by_OID
    {

        public BC_9_15_1_1_C_Removing_a_single_element_from_an_empty_list(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
        }

        protected override void Execute()
        {
            if (DependencyCheckFails("tpde00484", typeof(BC_9_15_1_1_A_Removing_a_single_element_from_a_list))) return;
            
            DiagnosticSupport.CandidateBuilder cb = new DiagnosticSupport.CandidateBuilder(this.device);
            BACnetObject targetObject = cb.FindFirstSuitableObject(BACnetEnums.OBJECT_TYPE.NOTIFICATION_CLASS);

            Diagnostic.Log("Step 1: Read original ListProp", useTimeStamp: true);
            var originalResp = targetObject.ReadPropertyResp(PROPERTY_ID.RecipientList, -1);
            BACnetPropertyTypeList DestList = SanityCheckList("tpde00466", originalResp);
            Diagnostic.Log("Good reponse: " + originalResp, useTimeStamp: true);

            // Remove the elements, one at a time
            if (DestList.values.Count > 0)
            {
                Diagnostic.Log(String.Format("List is not empty, removing all elements for this test"), useTimeStamp: true);
                foreach (BACnetDestination id in DestList.values)
                {
                    RespType resp = targetObject.RemoveListElement(PROPERTY_ID.RecipientList, id);
                    var checker = new DiagnosticSupport.ErrorChecker(this, "tpde00467");
                    checker.MarkIgnoreAndQuit("tpde01511", APDURejectPDU.REJECT_REASON.UnrecognizedService);
                    if (checker.CheckForQuit("tpde01512", resp)) return;
                }
            }
            // Okay, now that it's empty, get ready to remove the extra element
            Diagnostic.Log("About to remove that extra element", useTimeStamp: true);
            // Activator.CreateInstance calls BACnetDestination's parameterless constructor, so the
            // element sent is a default destination. The list should not hold it once it is empty.
            BACnetDatatype extraElement = (BACnetDatatype)System.Activator.CreateInstance(typeof(BACnetDestination));
            RespType resp1 = targetObject.RemoveListElement(PROPERTY_ID.RecipientList, extraElement);
            var checker1 = new DiagnosticSupport.ErrorChecker(this, "tpde00413");
            // A plain acknowledgement is not accepted here, because removing from an empty list
            // must produce an Error PDU.
            checker1.onlyErrorPDUallowed = true;
            // The expected reply is Services/ListElementNotFound; a response that makes the
            // checker quit ends the test before MarkDiagnosticSuccess.
            checker1.JustIgnoreAndContinue("tpde01513", MessageTypeApp.ERROR_CLASS.Services, MessageTypeApp.ERROR_CODE.ListElementNotFound);
            if (checker1.CheckForQuit("tpde01514", resp1)) return;

            MarkDiagnosticSuccess();
        }
    }
}
