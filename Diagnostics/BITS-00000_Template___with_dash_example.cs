/*
 * Shows the shape of an object-level diagnostic. Execute hands off to ExecuteHelper. That method
 * returns quietly unless writing is enabled, ReadRange, WriteProperty and the Schedule object type
 * are supported, the protocol revision is read and two dependency checks pass. It then builds a
 * sampled set of candidate objects. For each one it forces Out_Of_Service to true, reads a device
 * property and accepts either a non-error reply or an unknown-property error, waits for a user
 * dialog, and checks the read's abort reason before marking success.
 */
using BACnetLibrary;
using DiagnosticSupport;
using System.Collections.Generic;
using static BACnetLibrary.BACnetObjectAnalogInputAll;


using BaseLib;
using Reporters;
using System.Windows.Forms;
using static BACnetLibrary.MessageTypeApp;
using static BACnetLibrary.MessageTypeApp.ERROR_CLASS;
using static BACnetLibrary.MessageTypeApp.ERROR_CODE;
using GUILibrary;

namespace Diagnostics
{
    public class BITS_00000_Template_ǂ_with_dash_example : DiagnosticSupport.DiagnosticNew
    {
        public BITS_00000_Template_ǂ_with_dash_example(GUILibrary.myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            this.isWriteDiagnostic = false;
            this.isDeveloperOnly = false;

            this.requiresDeviceObject = true;

            this.requiresIUTbeRouter = false;       // Requires that IUT be a Router.

            this.approximateDurationSeconds = 2;
            this.approximateDurationSecondsPerObject = 2;

        }

        protected override void Execute()
        {
            this.ExecuteHelper();


        }

        protected void ExecuteHelper()
        {
            bool returnEarly = false;

            if (!this.CheckWriteEnabled())
                return;

            if (!this.ConfirmProtocolServiceSupported(BACnetLibrary.APDUConfirmedService.CONFIRMED_SERVICE.READ_RANGE))
                return;

            if (!this.ConfirmProtocolServiceSupported(BACnetLibrary.APDUConfirmedService.CONFIRMED_SERVICE.WRITE_PROPERTY))
                return;

            if (!this.ConfirmObjectTypesSupported(BACnetEnums.OBJECT_TYPE.SCHEDULE, true))
                return;

            this.ConfirmProtocolRevisionRead(true);        // Make sure we don't exceed the capabilities of the device we are testing.

            // Each dependency check carries its own message code; a failing one ends the
            // diagnostic before any object is touched.
            if (this.DependencyCheckFails("tpde01606", typeof(BITS_00004_BTL_minimum_recommended_version)))
                return;

            if (this.DependencyCheckFails("tpde00499", typeof(BITS_00004_BTL_minimum_recommended_version), typeof(diagNotificationNotBTLrecommended)))
                return;

            // Candidates start as the COV-capable types plus Schedule, and types the device does
            // not support are dropped before the count is used to decide whether to stop on
            // duration grounds.
            CandidateBuilder candidateBuilder = new CandidateBuilder(this.device);
            candidateBuilder.AddCandidateCOVtypes();

            candidateBuilder.AddCandidateType(OBJECT_TYPE.SCHEDULE);

            candidateBuilder.RemoveUnsupportedTypes();
            // A true result ends the diagnostic with no object touched.
            if (this.CheckDurationPerObject(candidateBuilder.testObjectCount))
                return;

            foreach (BACnetObject obj in candidateBuilder.NextObject_Sampled())                     // For particular object(s) 
            {
                this.CheckShutdownRequested();
                this.CheckStopOnError(returnEarly);
                string warning;
                List<BACnetLibrary.PROPERTY_ID> propList = obj.EstablishListOfProperties(out warning);

                try
                {
                    /* Start with a list of properties to modify */

                    List<BACnetProperty> pushProperties = new List<BACnetProperty>();

                    // Out_Of_Service is written twice, first from a property id and value and then
                    // from a property object; either failure skips the whole diagnostic, and the
                    // finally block still restores what was pushed.
                    if (!obj.PushProperty(PROPERTY_ID.Out_Of_Service, true))    // Forced write with restore
                    {
                        this.MarkDiagnosticSkippingTest($"tpde01640 - Could not write {Diagnostic.cm_ObjectPropertyValueWrite(obj, PROPERTY_ID.Out_Of_Service, true)}, cannot complete this test. Skipping test.");
                        return;
                    }



                    BACnetPropertyOutOfService newPropertyValue = new BACnetPropertyOutOfService(true);
                    if (!obj.PushProperty(newPropertyValue))
                    {
                        this.MarkDiagnosticSkippingTest($"tpde01641 - Could not write {Diagnostic.cm_ObjectPropertyValueWrite(obj, PROPERTY_ID.Out_Of_Service, newPropertyValue.GetType())}. Skipping test.");
                        return;
                    }

                    RespType response = this.device.ReadPropertyResp(PROPERTY_ID.Log_DeviceObjectProperty, -1);

                    // Only an error of class PROPERTY with code UNKNOWN_PROPERTY is accepted; any
                    // other error PDU fails with the message built by CheckErrorPDU, and a
                    // non-error response carries on.
                    if (response is RespTypeErrorPDU)
                    {
                        string message;
                        if (!response.CheckErrorPDU(ERROR_CLASS.PROPERTY, ERROR_CODE.UNKNOWN_PROPERTY, out message))
                        {
                            this.MarkDiagnosticFailed(message);
                            return;
                        }
                    }


                    Diagnostic.Log("Wait for manual user action", true);
                    Wrapper<ExchangeType> wrapperExchange = new Wrapper<ExchangeType>(null);

                    // The dialog gets the queue of incoming packets, a 120000 ms (two minute)
                    // limit, a wrapper for an exchange, and ReqTypeIAm as the exchange type it is
                    // given.
                    var fdw = new FormDialogWait(this.pktQueueToDiagnosticApplication, "UserDoSomething", 120000, wrapperExchange, null, null, typeof(ReqTypeIAm));
                    DialogResult dr = fdw.ShowDialog();

                    // OK continues, Cancel skips the test, and any other dialog result is treated
                    // as a timeout failure.
                    if (dr != DialogResult.OK)
                    {
                        if (dr == DialogResult.Cancel)
                        {
                            this.MarkDiagnosticSkippingTest("User canceled test");
                            return;
                        }
                        else
                        {
                            this.MarkDiagnosticFailed($"tpde01642 - Timeout - Test fails");
                            return;
                        }
                    }



                    /* Start with a list of abort responses we are willing to tolerate */

                    List<ABORT_REASON> acceptableAborts = new List<ABORT_REASON>() { ABORT_REASON.SEGMENTATION_NOT_SUPPORTED, ABORT_REASON.BUFFER_OVERFLOW };

                    // The abort check is made on the earlier read response, not on anything from
                    // the dialog; segmentation-not-supported and buffer-overflow aborts are
                    // tolerated.
                    if (!response.CheckAbortReason(acceptableAborts))
                    {
                        this.MarkDiagnosticFailed($"tpde01700 - " + Diagnostic.cm_FormatExpectedAborts(response, acceptableAborts));
                        return;
                    }


                    this.MarkDiagnosticSuccess();

                }
                finally
                {
                    // Runs on every exit from the try block, including the early returns, so
                    // pushed properties are put back whichever way the body ends.
                    obj.RestoreProperties();
                }
                // With stop-on-error set, the loop ends after the first sampled object even though
                // it passed.
                if (Diagnostic.stopOnError)
                    return;

            }

        }
    }
}
