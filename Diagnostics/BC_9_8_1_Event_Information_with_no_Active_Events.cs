/*
 * Verifies GetEventInformation against a required number of active events. ExecuteHelper reads the
 * event list and, if the count is off, adds or removes events and re-reads to confirm the exact
 * count. Each returned summary's Acked_Transitions is then compared with the same property read
 * from the object itself. Finally an independent count of events on the device must match too.
 * Execute here asks for zero events, and the subclasses reuse ExecuteHelper with other counts.
 */
using System;
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;
using BaseLibrary;
// 135.1-2013-9.8.1.1(A)

namespace Diagnostics
{
    public class BC_9_8_1_Event_Information_with_no_Active_Events : DiagnosticNew
    {
        public BC_9_8_1_Event_Information_with_no_Active_Events(myTreeNode deviceTreeNode)
           : base(deviceTreeNode)
        {
            this.isWriteDiagnostic = true;
            isDeveloperOnly = false;
            requiresDeviceObject = true;
            approximateDurationSeconds = 5;
            approximateDurationSecondsMSTP = 92;
        }

        /// <summary>
        /// expectedEventCount is the exact number of event summaries the device must report, and
        /// every check below compares against it. Each failing check returns at once, except the
        /// Acked_Transitions comparison.
        /// </summary>
        protected void ExecuteHelper(int expectedEventCount)
        {
            // Set by an Acked_Transitions mismatch, which does not stop the loop, so every summary
            // is still checked while success is withheld at the end.
            bool fail = false;
            if (!ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_GET_EVENT_INFORMATION,
                true, false)) return;

            Diagnostic.Log("Reading Event_Summary from " + device, true);
            APDUComplexAckGetEventInformation resp = ReadEvents(device);
            if (resp == null)
            {
                MarkDiagnosticFailed("tpde01249 - Failed to read Event Information");
                return;
            }

            // A reply with no summaries that still claims more are pending is inconsistent on its
            // own, whatever the expected count.
            if ((resp.eventSummaries.Count == 0) && resp.moreEvents)
            {
                MarkDiagnosticFailed(string.Format("tpde01251 - event.moreEvents flag is set when 0 events have been returned. Test fails"));
                return;
            }
            if (resp.eventSummaries.Count == expectedEventCount)
            {
                Diagnostic.Log(
                    string.Format("Appropriate number of events ({0}) already exist in {1}.Event_Summary, proceeding.",
                    expectedEventCount, device), true);
            }
            else
            {
                // The adjustment is the difference between counts: expecting 1 with 0 present adds
                // 1 event; expecting 2 with 5 present removes 3.
                if (resp.eventSummaries.Count < expectedEventCount)
                {
                    Diagnostic.Log(string.Format("Not enough Events ({0}) are present for our test. We need ({1}), adding some...",
                        resp.eventSummaries.Count, expectedEventCount), true);
                    if (!AddEvents(device, expectedEventCount - resp.eventSummaries.Count))
                    {
                        MarkDiagnosticSkippingTest(
                            string.Format("tpde01620 - This test requires {0} events to be present, but unable to place that many BACnet Objects in alarm. " +
                            "Please configure your device for {0} events and redo this test.",
                            expectedEventCount));
                        return;
                    }
                }
                else if (resp.eventSummaries.Count > expectedEventCount)
                {
                    Diagnostic.Log(string.Format("Too Many Events ({0}) present for our test, we need ({1}), removing some...",
                        resp.eventSummaries.Count, expectedEventCount), true);
                    if (!RemoveEvents(device, resp.eventSummaries.Count - expectedEventCount))
                    {
                        MarkDiagnosticSkippingTest(
                        string.Format("tpde01250 - This test requires {0} events to be present, but unable to remove enough BACnet Objects that are in alarm." +
                        " Please configure your device for {0} events and redo this test.",
                        expectedEventCount));
                        return;
                    }
                }
                // The list is read again rather than assumed correct, since AddEvents and
                // RemoveEvents return only a bool; the new reply must hold exactly the expected
                // count.
                Diagnostic.Log("Events added or removed, now re-read the Event list.", true);
                resp = ReadEvents(device);
                if (resp == null)
                {
                    MarkDiagnosticFailed("tpde01249 - Failed to read Event Information");
                    return;
                }

                if (!(resp.eventSummaries.Count == expectedEventCount))
                {
                    MarkDiagnosticFailed(string.Format("tpde01578 - Still an incorrect number of events ({0}) reported, expecting {1}. Test fails.",
                        resp.eventSummaries.Count, expectedEventCount));
                    return;
                }
            }

            Diagnostic.Log("Confirm that the Acked_Transitions in the Event Summary message matches the Acked_Transitions in the associated object.", true);
            foreach (BACnetPDUEventSummary sum in resp.eventSummaries)
            {
                BACnetObject obj = device.EstablishObject(sum.objectId);
                BACnetPropertyAckedTransitions at = obj.ReadProperty(PROPERTY_ID.PROP_ACKED_TRANSITIONS, -1, true, 3, "tpde00227") as BACnetPropertyAckedTransitions;

                // The summary's value is compared with the application data of the object's own
                // property. A mismatch is recorded and the loop moves on to the next summary.
                if (!sum.ackedTransitions.Equals(at.GetBACnetApplicationData()))
                {
                    MarkDiagnosticFailed(string.Format("tpde01579 - Acked_Transitions in response {2}=[{0}] do not match the Acked_Transitions shown in the Object itself {1}. Test fails.",
                        sum.ackedTransitions, Diagnostic.cm_ObjectPropertyValue(obj, PROPERTY_ID.PROP_ACKED_TRANSITIONS, at),
                        sum.objectId));
                    fail = true;
                    continue;
                }
                Diagnostic.LogStepInOnce(string.Format("{0} matches.", Diagnostic.cm_ObjectPropertyValue(obj, PROPERTY_ID.PROP_ACKED_TRANSITIONS, at)));
            } // End foreach

            Diagnostic.Log("Well, The Event_List reports the correct number of events, confirm that those many events do exist in the IUT", true);

            // A null result means the independent count could not be made, which fails the test.
            // Otherwise the count is widened to long for comparison with the int expectation.
            uint? check = CountEvents(device);

            if (check == null)
            {
                MarkDiagnosticFailed("tpde01580 - Unable to manually count the events on the IUT. Test fails");
                return;
            }
            if (!((long)check == expectedEventCount))
            {
                MarkDiagnosticFailed(string.Format("tpde01581 - Counted events ({0}) do not match expected count {1}", check, expectedEventCount));
                return;
            }
            if (!fail) MarkDiagnosticSuccess();
        }

        /// <summary>
        /// Zero events is this class's case; subclasses override Execute to pass other counts to
        /// the same helper.
        /// </summary>
        protected override void Execute()
        {
            ExecuteHelper(0);
        }
    }
}
