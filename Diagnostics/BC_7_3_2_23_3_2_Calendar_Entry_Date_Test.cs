/*
 * Runs a write test on the Schedule and COV candidate objects of the device. It first confirms
 * Schedule support and that the run time fits, then handles each candidate in turn: it writes
 * Out_Of_Service, reads the device's Active_COV_Subscriptions, and then blocks on a modal wait
 * dialog until the operator finishes. The dialog's result decides skip, success or fail. Restoring
 * the object's properties sits in a finally block, so it runs on every way out of the per-object
 * work, including the early returns.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using BACnetLibrary;
using GUILibrary;

namespace Diagnostics
{
    public class BC_7_3_2_23_3_2_Calendar_Entry_Date_Test : DiagnosticSupport.DiagnosticNew
    {
        public BC_7_3_2_23_3_2_Calendar_Entry_Date_Test(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            isWriteDiagnostic = true;
            isDeveloperOnly = false;
            requiresIUTbeRouter = false;
            requiresDeviceObject = true;
            approximateDurationSeconds = 2;
        }

        protected override void Execute()
        {
            ExecuteHelper();
        }

        protected void ExecuteHelper()
        {
            // If this returns false, the whole diagnostic ends before any candidate list is built
            // or any object is touched.
            if (!ConfirmObjectTypesSupported(BACnetEnums.OBJECT_TYPE.OBJECT_SCHEDULE, true)) return;

            // Build the list of objects to test
            DiagnosticSupport.CandidateBuilder builder = new DiagnosticSupport.CandidateBuilder(device);
            builder.AddCandidateCOVtypes();
            builder.AddCandidateType(BACnetEnums.OBJECT_TYPE.OBJECT_SCHEDULE);
            // Pruning happens before the count is taken, so the duration check below only counts
            // objects of types the device supports.
            builder.RemoveUnsupportedTypes();

            // Is this OK time-wise
            if (CheckDurationPerObject(builder.candidateObjectIDlist.Count)) return;

            foreach (BACnetDatatypeObjectIdentifier objectID in builder.candidateObjectIDlist)
            {
                // Maybe the user wants out of this, let's bail out early.
                CheckShutdownRequested();

                BACnetObject obj = BACnetObject.Factory(device, objectID);

                string discoveryMessage;
                List<PROPERTY_ID> unsupportedParameters = obj.EstablishListOfProperties(out discoveryMessage);

                // The try/finally is so that no matter the outcome, we will at least restore all the original object's properties
                try
                {
                    List<BACnetProperty> originalProperties = new List<BACnetProperty>();

                    // First write it Out_Of_Service
                    if (!obj.PushProperty(PROPERTY_ID.PROP_OUT_OF_SERVICE, true, false))
                    {
                        MarkDiagnosticSkippingTest($"tpde01545 - Could not write {Diagnostic.cm_ObjectPropertyValueWrite(obj, PROPERTY_ID.PROP_OUT_OF_SERVICE, true)}, cannot complete this test. Skipping test.");
                        // This return ends the whole diagnostic, not just this object, but the
                        // finally block still calls RestoreProperties on the current object first.
                        return;
                    }
                    // This is a second Out_Of_Service write, made through a typed property object;
                    // if it fails, the whole run is also skipped.
                    BACnetPropertyOutOfService outOfService = new BACnetPropertyOutOfService(true);
                    if (!obj.PushProperty(outOfService))
                    {
                        MarkDiagnosticSkippingTest($"tpde01546 - Could not write {Diagnostic.cm_ObjectPropertyValueWrite(obj, PROPERTY_ID.PROP_OUT_OF_SERVICE, outOfService.GetType())}. Skipping test.");
                        return;
                    }

                    // Now we are supposed to manually change the data so that it falls outside the range of dates.
                    RespType resp = device.ReadPropertyResp(PROPERTY_ID.PROP_ACTIVE_COV_SUBSCRIPTIONS, -1, false, false, 5000, 3, null);
                    // Only an error PDU of class Property with code Unknown_Property is tolerated.
                    // Any other error fails the run and returns, while a non-error response
                    // carries on without its content being looked at.
                    if (resp is RespTypeErrorPDU)
                    {
                        string info;
                        // Now allowed to ignore these types of error
                        if (!resp.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.ERROR_CLASS_PROPERTY, MessageTypeApp.ERROR_CODE.ERROR_CODE_UNKNOWN_PROPERTY, out info))
                        {
                            MarkDiagnosticFailed(info);
                            return;
                        }
                    }

                    // Wait here for the user to do something
                    Diagnostic.Log("Wait for user input", true);
                    Wrapper<ExchangeType> higherPanelRetResult = new Wrapper<ExchangeType>(null);
                    // The dialog is tied to the diagnostic's packet queue and to a wrapper that
                    // starts out null. ShowDialog is modal, so this thread waits here until the
                    // dialog closes.
                    FormDialogWait waitDialog = new FormDialogWait(this.pktQueueToDiagnosticApplication, "UserDoSomething", 120000, higherPanelRetResult);
                    DialogResult res = waitDialog.ShowDialog();
                    // Cancel skips the test and stops. OK marks success and moves on to the next
                    // object. Any other result, which the message treats as a timeout, fails the
                    // test and stops.
                    switch (res)
                    {
                        case DialogResult.Cancel:
                            MarkDiagnosticSkippingTest("User canceled test");
                            return;
                        case DialogResult.OK:
                            // Success is marked inside the loop, so with three candidates and
                            // three OK answers it is marked three times.
                            MarkDiagnosticSuccess();
                            break;
                        default:
                            MarkDiagnosticFailed("tpde01617 - Timeout - Test fails");
                            return;
                    }
                }
                catch
                {
                    throw;
                }
                finally
                {
                    // Runs after normal completion, after any return above, and before an
                    // exception leaves, because the catch only rethrows.
                    obj.RestoreProperties();
                }
            }
        }
    }
}
