/*
 * Writes a Weekly Schedule holding a single time-value entry to a writable Schedule object, reads
 * it back to compare, then writes back the schedule read at the start. The preconditions match the
 * Effective Period test: Schedule support is confirmed, the protocol revision is read, and the
 * first suitable writable Schedule is chosen. The test is skipped when no such Schedule exists.
 * Any error PDU on the write ends the test, as ignored for write-access-denied and as failed
 * otherwise.
 */
using System;
using System.Windows.Forms;
using BACnetLibrary;
using Reporters;
using DiagnosticSupport;
using GUILibrary;
using Diagnostics;

namespace Diagnostics
{
    public class BITS_00701_Write_Weekly_Schedule : DiagnosticNew
    {
        public BITS_00701_Write_Weekly_Schedule(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            this.isWriteDiagnostic = true;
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
                MarkDiagnosticSkippingTest("tpde01653 - Could not find a suitable object to test with.");
                return;
            }

            //Read the original value
            RespType origResp = bo.ReadPropertyResp(PROPERTY_ID.PROP_WEEKLY_SCHEDULE, -1, false, false);
            BACnetWeeklySchedule testWS = new BACnetWeeklySchedule();
            // The daily entries stay as the constructor creates them, except the one at index 2.
            // That entry gets a single pair: the current time with binary value true.
            BACnetDailySchedule tues = testWS.values[2] as BACnetDailySchedule;
            tues.values.Add(new BACnetTimeValue(BACnetTime.Now, new BACnetDatatypeBinaryPV(true)));

            Diagnostic.Log("Writing new Weekly Schedule: " + testWS, true);
            // This overload takes the property id explicitly, unlike the Effective Period write,
            // which passes only the value and two flags.
            RespType resp = bo.WritePropertyResp(PROPERTY_ID.PROP_WEEKLY_SCHEDULE,testWS);
            if (resp is RespTypeErrorPDU)
            {
                //tpde01286 - BIBBs permit a BACnet unit to not allow writing of this value.
                string dc;
                // This overload needs the out parameter, but its text is not used here.
                bool isExpected = resp.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.ERROR_CLASS_PROPERTY, MessageTypeApp.ERROR_CODE.ERROR_CODE_WRITE_ACCESS_DENIED, out dc);

                if (isExpected)
                {
                    MarkDiagnosticIgnore("Write access denied. This is optional, so ignoring test.");
                    return;
                }
                else
                {
                    MarkDiagnosticFailed("Unexpected error response received: " + resp);
                    return;
                }
            }
            else Diagnostic.Log("Good reponse: " + resp, true);

            //Now read back the freshly written value to ensure that written bytes are correct
            Diagnostic.Log("Reading back freshly written Weekly Schedule", true);
            resp = bo.ReadPropertyResp(PROPERTY_ID.PROP_WEEKLY_SCHEDULE, -1, false, false);
            BACnetDatatype dtRead = resp.GetBACnetDatatype();
            // The whole written schedule object is compared, not just the added entry, so every
            // daily entry read back must be equal as well.
            if (!dtRead.Equals(testWS))
            {
                MarkDiagnosticFailed("tpde00393 - Read back Weekly Schedule " + testWS + " does not match what was written " + resp.GetBACnetDatatype());

                //Am now restoring the value to insure the written original bits (above) have not been changed
                bo.WritePropertyResp(origResp.GetBACnetProperty());
                return;
            }
            else Diagnostic.Log("Good reponse: " + resp, true);


            //Now restore original value
            Diagnostic.Log("Restoring original Weekly Schedule: " + origResp.GetBACnetDatatype(), true);
            // The restore write's result is only logged, never checked.
            resp = bo.WritePropertyResp(origResp.GetBACnetProperty());
            Diagnostic.Log("Good reponse: " + resp, true);

            //Done!
            MarkDiagnosticSuccess();

        }
    }
}
