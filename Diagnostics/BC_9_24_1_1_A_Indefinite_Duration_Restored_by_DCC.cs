using System;
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;
using Reporters;
using BaseLibrary;
using static BACnetLibrary.BACnetEnums;
using static BACnetLibrary.MessageTypeApp;

namespace Diagnostics
{
    /// <summary>
    /// Disables communication indefinitely with Device Communication Control and checks for one
    /// minute that the device answers neither ReadProperty nor Who-Is. It then re-enables the
    /// device and checks that it answers again.
    /// </summary>
    public class BC_9_24_1_1_A_Indefinite_Duration_Restored_by_DCC : DiagnosticOld
    {
        public BC_9_24_1_1_A_Indefinite_Duration_Restored_by_DCC(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.24.1.1-A", "Comm Control Indefinite - Method A, restored by DCC");
            approximateDurationSeconds = 80;
        }

        protected override bool isWriteDiagnostic => true;

        #region  DIAGNOSTIC CODE  -------------------------------------------

        protected override void Execute()
        {
            Reports.MessageTodo("m1660 - if we are testing a virtual network of virtual devices, make sure that DCC is not globally asserted. I.e. can we disable/enable just one and a time..", ReleaseTarget.LeadBuild);
            // A null duration sends no duration, meaning an indefinite disable.
            CommControlHelper(null);
        }

        /// <summary>
        /// Waits 5000 ms for the reply matching this request's invoke ID. Any exception is reported
        /// and returned as a timeout, so callers only deal with response types.
        /// </summary>
        public RespType SendCommControlMessage(COMMUNICATION_ENABLE_DISABLE enabDisab, int? duration = null, string password = null)
        {
            using (PacketQueue sendQueue = new PacketQueue(device.bacnetManager, "D5 " + ToString(), null, device))
            {
                try {
                    BACnetOutPacket outPkt = new BACnetOutPacket(device, APDUConfirmedService.CONFIRMED_SERVICE.DEVICE_COMMUNICATION_CONTROL);
                    new APDUconfirmedServiceRequestDeviceCommunicationControl(outPkt, enabDisab, duration, password);

                    int invokeId = outPkt.EncodeAndSendConfirmedServicePacket(null);

                    return sendQueue.WaitForResponse(5000, true, false, false, (byte)invokeId);
                }
                catch (Exception ex) {
                    Reports.MessagePanic(ex.ToString());
                    return new RespTypeTimeout();
                }
            }
        }

        protected void CommControlHelper(int? duration)
        {
            // Enable is sent first so a device left disabled by earlier testing can answer. Its
            // reply is not checked.
            Diagnostic.Log("Enabling comm control just in case prior testing has left it disabled");
            COMMUNICATION_ENABLE_DISABLE CommCont_enable = COMMUNICATION_ENABLE_DISABLE.ENABLE;

            string commControlPass = device.deviceParameters.commControlPassword;
            RespType enCRet = SendCommControlMessage(CommCont_enable, null, commControlPass);

            //  m937 - the standard says we mustn't choke this if '.. not implemented' and there's also no readprop to test it
            bool supported = ConfirmProtocolServiceSupported(SERVICES_SUPPORTED.SERVICE_SUPPORTED_DEVICE_COMMUNICATION_CONTROL, withMessage: true);

            COMMUNICATION_ENABLE_DISABLE CommCont_disable = COMMUNICATION_ENABLE_DISABLE.DISABLE;
            Diagnostic.Log("Telling the device to disable communications indefinitely");
            // The disable is sent even when the service is not listed, so the reply can decide
            // between ignore (Reject PDU) and fail.
            RespType enCRet2 = SendCommControlMessage(CommCont_disable, duration, device.deviceParameters.commControlPassword);

            // Both early exits re-enable the device so it is not left silent for later tests.
            if (supported == false) {
                if (enCRet2 is RespTypeRejectPDU) {
                    MarkDiagnosticIgnore("tpde00141 - 'Device Communication Control' not supported, ignoring rest of the test");
                }
                else {
                    MarkDiagnosticFailed("tpde00035 - This device does not support 'Device Communication Control' service. It should respond with a 'Reject PDU'. Test fails");
                }
                // We have to stop the test now because we don't know what result to expect. MarkDiagnosticFailed only marks as fail and continues
                Diagnostic.Log("Attempting to put back online, just in case..");
                // Enable devices again - even if the device does support DCC, if we don't enable when we finish then we take the RISK of preventing the entire ring from further testing (if it's an expensive fascia)
                CommCont_enable = COMMUNICATION_ENABLE_DISABLE.ENABLE;
                commControlPass = device.deviceParameters.commControlPassword;
                SendCommControlMessage(CommCont_enable, null, commControlPass);
                return;
            }
            // check the confirmation is back that everything has worked ok
            else if (enCRet2 is RespTypeTimeout) {
                MarkDiagnosticFailed("tpde00798 - Device response timeout");
                Diagnostic.Log("Device timed out, attempting to put back online, just in case..");
                // Enable devices again - even if the device does support DCC, if we don't enable when we finish then we take the RISK of preventing the entire ring from further testing (if it's an expensive fascia)
                CommCont_enable = COMMUNICATION_ENABLE_DISABLE.ENABLE;
                commControlPass = device.deviceParameters.commControlPassword;
                SendCommControlMessage(CommCont_enable, null, commControlPass);
                return;
            }
            else if (enCRet2 is RespTypeErrorPDU) {
                RespTypeErrorPDU theError = enCRet2 as RespTypeErrorPDU;
                // A password failure means the disable was refused, so no re-enable is sent.
                if (theError.Equals(ERROR_CLASS.SECURITY, ERROR_CODE.PASSWORD_FAILURE)) {
                    MarkDiagnosticNote("tpde00799 - Device responded with Password Failure, check Comm Control Password for this device");
                    MarkDiagnosticRightClick();
                    MarkDiagnosticSkippingTest("Skipping Test until device reconfigured.");
                    return;
                }
                else if (theError.Equals(ERROR_CLASS.SERVICES, ERROR_CODE.OPTIONAL_FUNCTIONALITY_NOT_SUPPORTED)) {
                    // we tried without a password and received this. It just means there's not one, and you are welcome to try another test if you suspect it should be provided elsewhere

                    // Disabling again, this time without a password
                    enCRet2 = SendCommControlMessage(CommCont_disable, null, null);
                    if (enCRet2 is RespTypeError) {
                        MarkDiagnosticFailed("tpde00778 - Could not set the DCC parameter.");
                        return;
                    }
                }
                else {
                    MarkDiagnosticFailed("tpde00800 - Diagnostic Failed due to " + enCRet2.ToString());
                    return;
                }
            }
            else if (enCRet2 is RespTypeWrite) {
                // do nothing because we got a positive response and are good to go
            }
            else if (enCRet2 is RespTypeError) {
                MarkDiagnosticFailed($"tpde01226 - Test failed with error message [{enCRet2}]");
                return;
            }
            else throw new ProgrammingException(" tpde00517 - Unknown Response " + enCRet2.ToString());

            // assert that we HAVE received a positive response
            Diagnostic.Log("Device has acknowledged Comm Control command OK");
            Diagnostic.Log("Now test that it does NOT respond to anything for at least 1 minute (we expect timeouts)");
            // now for one minute we shouldn't be able to communicate anymore
            LingerTimer t = new LingerTimer(1000 * 60);
            while (t.stillLingering) {
                // try a Read-Prop
                Diagnostic.Log("Attempting a read property - the IUT should NOT respond");
                enCRet2 = ReadPropertyResp(device.bacnetDeviceObject.propObjectID, PROPERTY_ID.PROP_VENDOR_IDENTIFIER, -1, true);
                // if we got anything back OTHER than a timeout, fail
                if (enCRet2 is RespTypeTimeout == false) {
                    MarkDiagnosticFailed("tpde00801 - Received unexpected message : " + enCRet2.ToString());
                    return;
                }
                // try another thing : a who-is
                bacnetManager.SendWhoIs(new BACnetRouteBroadcastLocal(device.bacnetRoute.commChannel));
                // Pos response is the I-Am, neg response is nothing
                ReqType r = WaitForRequest(5000);
                // Only an I-Am carrying this device's own object ID fails. I-Ams from other
                // devices on the local broadcast are ignored.
                if (r is ReqTypeIAm) {
                    ReqTypeIAm receivedIAm = r as ReqTypeIAm;
                    if (receivedIAm.deviceObjectID.Equals(device.bacnetDeviceObject.propObjectID.objectID)) {
                        MarkDiagnosticFailed("tpde00779 - Received unexpected response to Who-Is message : " + r.ToString());
                        return;
                    }
                }
                // else (no response) means the I.UT is still asleep - carry on..
            }

            Diagnostic.Log("Timeout over, now re-enable communications");
            // re-enable
            CommCont_enable = COMMUNICATION_ENABLE_DISABLE.ENABLE;
            commControlPass = device.deviceParameters.commControlPassword;
            enCRet2 = SendCommControlMessage(CommCont_enable, null, commControlPass);

            if (enCRet2 is RespTypeError) {
                MarkDiagnosticFailed("tpde00519 - Diagnostic Failed due to " + enCRet2.ToString());
                return;
            }
            else if (enCRet2 is RespTypeWrite) {
                ;
            }
            else throw new ProgrammingException(" tpde00520 - Unknown Response " + enCRet2.ToString());

            // finished? Lets check if device is alive..
            Diagnostic.Log("Checking we can access device again");
            // Any reply other than a timeout counts as the device being reachable again.
            enCRet2 = ReadPropertyResp(device.bacnetDeviceObject.propObjectID, PROPERTY_ID.PROP_VENDOR_IDENTIFIER, -1, true);

            if (enCRet2 is RespTypeTimeout == true) {
                MarkDiagnosticFailed("tpde00802 - Did not get a response");
            }
            else {
                // pass
                MarkDiagnosticSuccess();
            }
            return;
        }

        #endregion
        #region REFERENCE AND SUPPORT


        #endregion

    }
}
