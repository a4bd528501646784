/*
 * Checks that one AddListElement request carrying two elements adds both to a Notification Class
 * Recipient_List. Instead of the object's AddListElement helper, it builds the confirmed-service
 * packet by hand, appends two new values to its APDU, sends it and waits for the reply matching
 * the invoke ID. The read-back must then be exactly two items longer and must contain both new
 * values.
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
    public class BC_9_14_1_2_A_Adding_multiple_elements_to_a_list : BC_9_14_1_1_A_Adding_a_single_element_to_a_list_by_OID
    {
        #region Initialisation code

        public BC_9_14_1_2_A_Adding_multiple_elements_to_a_list(myTreeNode deviceTreeNode)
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
            BACnetPropertyTypeList rlist_temp = SanityCheckList("tpde00627", rt1);
            BACnetPropertyTypeList rlist = rlist_temp.Clone() as BACnetPropertyTypeList;
            Diagnostic.Log("Step 2: ReadProperty ACK received: " + rt1, true);

            // Service, object and property are set on the packet before any values are added to
            // its APDU.
            BACnetOutPacket p = new BACnetOutPacket(device);
            p.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.addListElement);
            p.SetObjectID(o.propObjectID);
            p.SetPropertyID(PROPERTY_ID.PROP_RECIPIENT_LIST);

            List<BACnetDatatype> newRecipients = new List<BACnetDatatype>();
            newRecipients.Add(rlist.MakeUniqueItem());
            // The second element is made unique against newRecipients, which at this point holds
            // only the first.
            newRecipients.Add(MakeUniqueDatatype(newRecipients, typeof(BACnetDestination)));
            foreach (BACnetDatatype dat in newRecipients)
            {
                p.messageAPDU.AddValueToWrite(dat);
            }
            Diagnostic.Log(String.Format("Step 3: Transmitting multiple elements to [{0}]", o), true);
            // WaitForResponse matches the reply on the invoke ID returned by the send, with 5000
            // passed as its timeout.
            byte invokeID = p.EncodeAndSendConfirmedServicePacket();
            RespType rt5 = WaitForResponse(5000, true, false, false, invokeID);
            ErrorChecker respType5_errorMessage = new ErrorChecker(this, "tpde00628");
            // Only an UNRECOGNIZED_SERVICE reject from a device that does not claim addListElement
            // is made ignorable; unlike the single-add tests, WRITE_ACCESS_DENIED is not
            // registered.
            if (!this.ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.addListElement, false, false))
            {
                respType5_errorMessage.MarkIgnoreAndQuit("tpde01491", BACnetLibrary.APDURejectPDU.REJECT_REASON.UNRECOGNIZED_SERVICE);
            }
            if (respType5_errorMessage.CheckForQuit("tpde01492", rt5)) return;

            Diagnostic.Log("Step 4: Good reponse: " + rt5, true);

            Diagnostic.Log("Step 5: Reading back freshly written Effective Period", true);
            rt5 = o.ReadPropertyResp(PROPERTY_ID.PROP_RECIPIENT_LIST);
            // For example, 3 items before means exactly 5 now, or SanityCheckList throws.
            BACnetPropertyTypeList rlist2 = SanityCheckList("tpde00629", rt5, rlist.values.Count + 2);
            Int32 counterFoundNewValue = 0;
            // Contains uses the elements' Equals, and each returned item that matches either new
            // value adds one to the counter.
            foreach (BACnetDatatype destinationReturned in rlist2.values)
            {
                if (newRecipients.Contains(destinationReturned))
                {
                    counterFoundNewValue += 1;
                }
            }
            // Fewer than two matches means at least one of the two values was not stored.
            if (counterFoundNewValue < 2)
            {
                MarkDiagnosticFailed(String.Format("tpde00415 - Expected values [{0}], [{1}] not found.", newRecipients[0], newRecipients[1]));
            }
            if (counterFoundNewValue == 2) MarkDiagnosticSuccess();
            return;
        }

        #endregion Diagnotic User Interface code
    }
}
