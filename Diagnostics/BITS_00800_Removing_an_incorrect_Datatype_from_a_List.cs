using System;
using GUILibrary;
using BACnetLibrary;
using static BACnetLibrary.BACnetEnums;
using Reporters;
using DiagnosticSupport;

namespace Diagnostics
{
    /// <summary>
    /// Sends RemoveListElement with a character string against a Notification Class Recipient_List.
    /// A pass requires a Property/Invalid_Data_Type error.
    /// </summary>
    public class BITS_00800_Removing_an_incorrect_Datatype_from_a_List : BC_9_14_1_1_A_Adding_a_single_element_to_a_list_by_OID
    {
        public BITS_00800_Removing_an_incorrect_Datatype_from_a_List(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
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

            // But first get an object to attempt this on...
            CandidateBuilder cb = new CandidateBuilder(device);
            BACnetObject candidate = cb.FindFirstSuitableObject(OBJECT_TYPE.OBJECT_NOTIFICATION_CLASS, true, true, false);

            BACnetDatatypeCharacterString writeVal1 = new BACnetDatatypeCharacterString("TestString");

            // Step 3: Send RemoveListElement Request with the val we read
            Diagnostic.Log(String.Format("Step 3: Transmitting RemoveListElement [{0}] to [{1}]", writeVal1, candidate));

            // The request is sent before checking whether the service is supported, so an
            // unsupported device is still exercised. The reply is then judged against the expected
            // rejection.
            RespType resp = candidate.RemoveListElement(PROPERTY_ID.PROP_RECIPIENT_LIST, writeVal1);

            ErrorChecker er = new ErrorChecker(this, "tpde00463");
            // Since this behavior should change based on who's calling us, confirm if Protocol Service is actually supported.
            if (!ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_REMOVE_LIST_ELEMENT, false))
            {
                // Note that I do NOT want to quit() here with MarkIgnore(). Because, we call this diagnostic from
                //  other diagnostics all the time and really what we want is the target diagnostic to get the ignore.
                er.MarkIgnoreAndQuit("tpde01520", APDURejectPDU.REJECT_REASON.REJECT_REASON_UNSUPPORTED_SERVICE);
            }

            // Any reply other than an error PDU is unacceptable, including a simple ACK.
            er.onlyErrorPDUallowed = true;
            er.JustIgnoreAndContinue("tpde01521", MessageTypeApp.ERROR_CLASS.PROPERTY, MessageTypeApp.ERROR_CODE.INVALID_DATA_TYPE);

            // If the reply was not acceptable the diagnostic stops here without success.
            if (er.CheckForQuit("tpde01522", resp))
                return;
            Diagnostic.Log("Step 4: Good reponse: " + resp);
            MarkDiagnosticSuccess();
        }
    }
}
