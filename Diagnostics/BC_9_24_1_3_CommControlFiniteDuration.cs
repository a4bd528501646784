using System;
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;
using Reporters;
using BaseLibrary;

using static BACnetLibrary.BACnetEnums;
using static BACnetLibrary.MessageTypeApp;
using static DiagnosticSupport.CommunicationsLibrary;
using static Reporters.Constants;

namespace Diagnostics
{
    /// <summary>
    /// Sends DeviceCommunicationControl DISABLE with a one-minute duration. It then checks that the
    /// device stays silent, and finally that it answers again without ever being sent ENABLE.
    /// </summary>
    public class BC_9_24_1_3_CommControlFiniteDuration : BC_9_24_1_1_A_Indefinite_Duration_Restored_by_DCC
    {
        public BC_9_24_1_3_CommControlFiniteDuration(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.24.1.3", "Comm Control Finite Duration");
            // Covers the 55 s silent window, the Who-Is waits inside it and the final read.
            approximateDurationSeconds = 90;
        }

        protected override void Execute()
        {
            if (ConfirmProtocolServiceSupported(SERVICES_SUPPORTED.SERVICE_SUPPORTED_DEVICE_COMMUNICATION_CONTROL, withMessage: true) == false) {
                MarkDiagnosticOptional("Support for this service/object/property is optional and not supported in this device. Ignoring test");
                return;
            }

            // m994 - clear any left over or pending from last test
            ClearIncomingPacketQueue();

            Diagnostic.Log("Telling the device to disable communications for 1 minute");
            RespType enCRet;
            // If there are no device parameters or the password is empty, the request goes without
            // a password; otherwise the configured password is included.
            if (device.deviceParameters == null || device.deviceParameters.commControlPassword.Length == 0) {
                enCRet = SendCommControlMessage(COMMUNICATION_ENABLE_DISABLE.DISABLE, 1);
            }
            else {
                enCRet = SendCommControlMessage(COMMUNICATION_ENABLE_DISABLE.DISABLE, 1, device.deviceParameters.commControlPassword);
            }

            // A timeout fails the test straight away. The ENABLE below is sent without checking
            // its reply.
            if (enCRet is RespTypeTimeout == true) {
                MarkDiagnosticFailed("tpde00597 - Device response timeout");
                Diagnostic.Log("Device timed out, attempting to put back online, just in case..");
                // Enable devices again - even if the device does support DCC, if we don't enable when we finish then we take the RISK of preventing the entire ring from further testing
                SendCommControlMessage(COMMUNICATION_ENABLE_DISABLE.ENABLE);
                return;
            }
            else if (enCRet is RespTypeErrorPDU) {
                RespTypeErrorPDU theError = enCRet as RespTypeErrorPDU;
                // A password rejection points at the tool's configuration rather than the device,
                // so the test is skipped instead of failed.
                if (theError.Equals(ERROR_CLASS.SECURITY, ERROR_CODE.PASSWORD_FAILURE)) {
                    MarkDiagnosticNote("tpde00515 - Configure Comm Control Password for this device");
                    MarkDiagnosticRightClick();
                    MarkDiagnosticSkippingTest("Skipping Test until device reconfigured.");
                    return;
                }
                else if (theError.Equals(ERROR_CLASS.SERVICES, ERROR_CODE.OPTIONAL_FUNCTIONALITY_NOT_SUPPORTED)) {
                    MarkDiagnosticFailed("tpde01540 - 'Optional' Time_Duration is only not required if IUT has no timing capability (VERY unusual, not even a timer!?). Else it must be implemented.");
                }
                else MarkDiagnosticFailed("tpde00516 - Diagnostic Failed due to " + enCRet.ToString());
                return;
            }
            else if (enCRet is RespTypeWrite) {
                ; // do nothing because we got a positive response and are good to go
            }
            else if (enCRet is RespTypeError) {
                MarkDiagnosticFailed($"tpde01227 - Test failed due to error message [{enCRet}]");
                return;
            }
            else throw new ProgrammingException(" tpde00517 - Unknown Response " + enCRet.ToString());

            // assert that we HAVE received a positive response
            Diagnostic.Log("Device has acknowledged Comm Control command OK");
            Diagnostic.Log("Now test that it does NOT respond to anything (we expect timeouts)");
            // now for one minute we shouldn't be able to communicate anymore
            // but give some leeway here because we don't know exactly when it will have received respose and initated timer
            LingerTimer t = new LingerTimer(55000);
            // The window is 55 s, shorter than the 60 s duration, because when the device's timer
            // started is uncertain. Each pass takes the read timeout plus up to 5 s waiting for an
            // I-Am.
            while (t.stillLingering) {
                // try a Read-Prop
                enCRet = ReadPropertyResp(device.bacnetDeviceObject.propObjectID, PROPERTY_ID.PROP_VENDOR_IDENTIFIER, -1, true);
                // if we got anything back OTHER than a timeout, fail
                if (enCRet is RespTypeTimeout == false) {
                    // Any reply at all, including an error or a reject, counts as breaking the
                    // required silence.
                    MarkDiagnosticFailed("tpde00676 - Received unexpected message : " + enCRet.ToString());
                    return;
                }
                // try another thing : a who-is
                bacnetManager.SendWhoIs(new BACnetRouteBroadcastGlobal(bacnetNode.bacnetRoute.commChannel));
                ReqType r = WaitForRequest(5000);
                if (r is ReqTypeIAm) {
                    ReqTypeIAm receivedIAm = r as ReqTypeIAm;
                    // A global Who-Is can draw I-Ams from other devices, and those are ignored.
                    // Only an I-Am carrying this device's object identifier fails the test.
                    if (receivedIAm.deviceObjectID.Equals(device.bacnetDeviceObject.propObjectID.objectID)) {
                        MarkDiagnosticFailed("tpde00781 - Received unexpected response to Who-Is message : " + r.ToString());
                        return;
                    }
                }
                // else (i.e. no response) the I.UT is still asleep - carry on..
            }

            Diagnostic.Log("Waiting for one minute timer to expire");
            while (t.stillLingering) {
                Diagnostic.Sleep(1000);
            }

            Diagnostic.Log("Timeout over, now check if we can communicate again - without having to set DCC Enabled (it should have done so automatically)");
            // No ENABLE is sent first, so a reply here can only come from the device ending the
            // disable by itself.
            enCRet = ReadPropertyResp(device.bacnetDeviceObject.propObjectID, PROPERTY_ID.PROP_VENDOR_IDENTIFIER, -1, true);

            // Any reply other than a timeout passes, including an error response, because only
            // reachability is being tested.
            if (enCRet is RespTypeTimeout == true) {
                MarkDiagnosticFailed("tpde00518 - Did not get a response");
            }
            else {
                // pass
                MarkDiagnosticSuccess();
            }

            return;
        }
    }
}
