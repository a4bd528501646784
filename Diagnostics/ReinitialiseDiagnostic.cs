/*
 * Drives ReinitializeDevice tests. A shared helper builds a cold or warm start request with an
 * optional password, sends it and grades the reply against an expected outcome; each subclass only
 * picks the restart type, the password and that outcome. An accepted password or missing-parameter
 * error sets per-device flags saying that a cold or warm start password is required. Later
 * Simple-ACK handling reads those flags, so a result can depend on which tests ran before. After
 * an accepted Simple-ACK the helper waits for the device to return: through the router startup
 * wait for routers, or a Who-Is/I-Am poll otherwise.
 */
using System;
using System.Diagnostics;
using System.Threading;
using BACnetLibrary;
using BaseLibrary;
using DiagnosticSupport;
using GUILibrary;
using static BACnetLibrary.BACnetEnums;
using static BACnetLibrary.BACnetTimeStampChoice;
using static BACnetLibrary.MessageTypeApp;
using static BACnetLibrary.MessageTypeNet;
using static Reporters.Reports;

namespace Diagnostics
    {
    public class ReinitialiseDiagnostic : DiagnosticNew
        {
        /// <summary>
        /// The helper compares only against SecurityErrorMessage and EstablishingMode, so the other
        /// two values behave alike there.
        /// </summary>
        public enum ExpectedOutcome
            {
            Restart,
            RestartPer16_4_1_1_2,
            SecurityErrorMessage, // Device might set coldstart password required flags after this test, and possibly thereafter
            EstablishingMode
            }
        /// <summary>
        /// Marked as restarting the device, with a 120-second estimate. The helper checks the skip
        /// setting before sending anything.
        /// </summary>
        public ReinitialiseDiagnostic(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
            {
            requiresRestart = true;
            approximateDurationSeconds = 120;
            }
        /// <summary>
        /// Reports true for this class and for every subclass that does not override it again.
        /// </summary>
        protected override bool isWriteDiagnostic { get { return(true); } }

        /// <summary>
        /// restartDelay is in milliseconds and sets the number of rounds: 60000 gives 12 rounds,
        /// each a 2000 ms sleep followed by a Who-Is and up to 3000 ms of listening. A delay under
        /// 5000 gives no rounds and fails at once, and a shutdown stops the loop early. This method
        /// marks success or failure itself.
        /// </summary>
        internal static void WaitForRecovery(Diagnostic diag, int restartDelay)
            {
            Log($"Delaying up to {restartDelay / 1000} seconds to wait for the device to come online again");
            // BNOTimeout is the length of one round and sendTimeout the listening part of it; the
            // difference is the sleep before each Who-Is.
            int BNOTimeout = 5000;
            int sendTimeout = 3000;

            MessageTodo("m1579 - CCrouter issues");

            for (int i = 0; i < restartDelay / BNOTimeout && !BaseLib.shutDownInitiated; i++)
                {
                Sleep(BNOTimeout - sendTimeout);

                // Slight change, we really do need to wait the full BNOTimeout, because there's devices that send out
                // I-Am and I-Am-Router-To-Network when they come online, so we should be wait to get that.

                // All we need is an I-Am really, our caller will check for I-am-Router-To-Network later.
                // If we're a router, that will get sent out, and someone will find it and report it by I-Am-Router-To-Network

                diag.device.SendWhoIs();
                // The stopwatch bounds listening per round but is checked only between waits, so a
                // wait started near the limit is not cut short by it.
                Stopwatch s = new Stopwatch();
                s.Start();
                while (s.ElapsedMilliseconds < sendTimeout)
                    {
                    // See they see the I-Am that comes back
                    ReqType rt = diag.WaitForRequest(5000, true);
                    // Only an I-Am whose device object identifier equals this device's counts.
                    // I-Ams from other devices are skipped, and listening goes on until the
                    // round's time is used up.
                    if (rt is ReqTypeIAm IAmReceived)
                        if (IAmReceived.deviceObjectID.Equals(diag.device.bacnetDeviceObject.propObjectID))
                            {
                            diag.MarkDiagnosticSuccess();
                            Diagnostic.Log($"Device [{diag.device.bacnetDeviceObject}] recovered");
                            return;
                            }
                    }
                }
            // Reached when every round ended without a matching I-Am, or when a shutdown cut the
            // loop short.
            diag.MarkDiagnosticFailed("tpde00252 - Could not get a response from the device after coldstart");
            }

        public void ReInitializeHelper(REINITIALIZED_STATE coldOrWarm, BACnetDatatypeCharacterString password, ExpectedOutcome expectedOutcomeDeviceWithPassword = ExpectedOutcome.Restart, ExpectedOutcome expectedOutcomeDeviceWithNoPassword = ExpectedOutcome.Restart)
            {
            // With restart tests skipped, nothing is sent. The result is ignore when the service
            // is unlisted, and a skip notice otherwise.
            if (skipRestartTests)
                {
                if (!device.ConfirmProtocolServiceSupported(SERVICES_SUPPORTED.SERVICE_SUPPORTED_REINITIALIZE_DEVICE))
                    {
                    MarkDiagnosticIgnore("tpde01034 - Ignoring test, it is not supported by the device anyway");
                    }
                else
                    MarkDiagnosticSkippingTest("tpde00412 - Uncheck 'Skip tests that require the IUT to be restarted' under 'Settings' to enable this test");
                }
            else

                // check that we can read the device model name first
                if (!EnsurePropertyRead(PROPERTY_ID.PROP_MODEL_NAME))
                    {
                    MarkDiagnosticFailed("tpde00021 - Could not read Model Name");
                    }
                else
                    {
                    // Reached only when restart tests are enabled and the model name was read.
                    if (password == null)
                        Log("Sending Reinitialize command, no password");
                    else
                        Log("Sending Reinitialize command, with password");

                    // Old packets are cleared, and the wait below also filters by this request's
                    // invoke ID.
                    ClearIncomingPacketQueue();
                    BACnetOutPacket bop = new BACnetOutPacket(device);
                    bop.SetDestinationAddress(device);
                    bop.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.SERVICE_CONFIRMED_REINITILIZE_DEVICE);
                    bop.SetReInitalizeState(coldOrWarm);

                    // A null password leaves the password parameter off the request, so the
                    // empty-password variants send the same request as the no-password ones.
                    if (password != null)
                        bop.SetPassword(password);
                    //Send PDU
                    byte invokeID = bop.EncodeAndSendConfirmedServicePacket();

                    //Handle simple ack
                    RespType respType = WaitForResponse(timeToAllowForDiagnosticResponse, true, invokeID: invokeID);
                    // Replies are checked in this order: timeout, service not listed, password
                    // error, missing-parameter error, Simple-ACK, and finally any other reply,
                    // which fails.
                    if (respType is RespTypeTimeout)
                        MarkDiagnosticFailed("tpde01035 - Timeout waiting for ACK from Reinitialize command");
                    else if (!ConfirmProtocolServiceSupported(SERVICES_SUPPORTED.SERVICE_SUPPORTED_REINITIALIZE_DEVICE))
                        {
                        // Without the service listed, only a reject is acceptable, and it leads to
                        // ignore rather than pass.
                        if (respType is RespTypeRejectPDU rrtt)
                            MarkDiagnosticIgnore("tpde01036 - Device Reinitialize not supported, ignoring rest of the test");
                        else
                            MarkDiagnosticFailed("tpde00023 - This device does not support 'Reinitialize Device' service. It should respond with a 'Reject PDU'. Test fails");
                        }
                    else
                        // Receive Error-PDU
                        if (respType.IsErrorPDUthatEquals(ERROR_CLASS.SECURITY, ERROR_CODE.PASSWORD_FAILURE))
                        if(expectedOutcomeDeviceWithPassword == ExpectedOutcome.SecurityErrorMessage)
                            {
                            // SECURITY/PASSWORD_FAILURE passes only when SecurityErrorMessage is
                            // expected. The flag set here for this restart type is what the
                            // Simple-ACK check below reads in later runs.
                            if (coldOrWarm == REINITIALIZED_STATE.WARMSTART)
                                device.warmstartPasswordRequired = true;
                            else
                                device.coldstartPasswordRequired = true;
                            Log("Password Failure message received, this is expected in this case. Test passes.");
                            MarkDiagnosticSuccess();
                            }
                        else
                            MarkDiagnosticFailed("tpde01038 - Password Failed.");
                        else
                          if (respType.IsErrorPDUthatEquals(ERROR_CLASS.SERVICES, ERROR_CODE.MISSING_REQUIRED_PARAMETER))
                            {
                            // MISSING_REQUIRED_PARAMETER passes only for EstablishingMode, which
                            // also sets the flag. Otherwise the failure code depends on the
                            // protocol revision: revision 7 fails with tpde01039 and revision 6
                            // with tpde01040.
                            if (expectedOutcomeDeviceWithPassword == ExpectedOutcome.EstablishingMode)
                                {
                                if (coldOrWarm == REINITIALIZED_STATE.WARMSTART)
                                    device.warmstartPasswordRequired = true;
                                else
                                    device.coldstartPasswordRequired = true;
                                MarkDiagnosticSuccess();
                                }
                            else
                            if (device.protocolRevision.value.ToInt() >= 7)                                
                                    MarkDiagnosticFailed("tpde01039 - This error class/code not appropriate after BACnet Protocol Revision 7: " + respType);
                            else
                                MarkDiagnosticFailed("tpde01040 - Password failed.");
                            }
                    else
                        if (respType is RespTypeSimpleAck ack)
                            {
                            Log("Simple ACK received, assume password is good, or else, no password required per BACnet spec 16.4.1.1.2, continuing.");

                            // A supplied password outside 1 to 20 characters fails before any
                            // restart wait; "BADPASSWORD", with 11 characters, passes this check.
                            if (password != null)
                                if (password.Length < 1 || password.Length > 20)
                                    {
                                    MarkDiagnosticFailed("tpde01042 - Password length has to be between 5 and 20 characters, inclusive.");
                                    return;
                                    }

                            // A Simple-ACK fails only when an error was expected and an earlier
                            // run flagged this restart type as needing a password. For example, a
                            // coldstart without password after coldstartPasswordRequired was set
                            // fails here. On an unflagged device the ACK is taken to mean no
                            // password is needed, and the restart wait goes ahead.
                            if ((expectedOutcomeDeviceWithPassword == ExpectedOutcome.SecurityErrorMessage)&&
                                ((device.coldstartPasswordRequired && coldOrWarm == REINITIALIZED_STATE.COLDSTART)||
                                 (device.warmstartPasswordRequired && coldOrWarm == REINITIALIZED_STATE.WARMSTART)))
                                {
                                MarkDiagnosticFailed("tpde01043 - Expected Outcome was an error message, but we received an ACK");
                                return;
                                }

                            Log("Waiting for device to come back online.");
                            // The fixed 5000 ms pause comes before the recovery wait, which then
                            // uses the device's restartDelay.
                            Sleep(5000);

                            // Routers must announce I-Am-Router-To-Network within restartDelay.
                            // Other devices go through WaitForRecovery, which marks the result
                            // itself.
                            if (device.isRouter)
                                {
                                if (pktQueueToDiagnosticApplication.WaitForResponseFromRouterStartup(device.restartDelay))
                                    MarkDiagnosticSuccess();
                                else
                                    MarkDiagnosticFailed("tpde01044 - Did not get a required I-Am-Router-To-Network from the device");
                                }
                            else
                                {
                                WaitForRecovery(this, device.restartDelay);
                                }
                            }
                        else
                            MarkDiagnosticFailed("tpde01041 - Unexpected Response received: " + respType);

                    }

            }
        }

    public class BC_9_27_1_1_Reǂinitialize_Coldstart_with_no_Password : ReinitialiseDiagnostic     // BAC crosses out the I, not the Z, so I am omitting the crossout
        {
        public BC_9_27_1_1_Reǂinitialize_Coldstart_with_no_Password(myTreeNode deviceTreeNode)
            : base(deviceTreeNode) { }
        protected override void Execute()
            {
            ReInitializeHelper(REINITIALIZED_STATE.COLDSTART, null, ExpectedOutcome.SecurityErrorMessage, ExpectedOutcome.Restart);
            }
        }
    public class BC_9_27_1_2_A_Reǂinitialize_Coldstart_with_correct_Password : ReinitialiseDiagnostic
        {
        public BC_9_27_1_2_A_Reǂinitialize_Coldstart_with_correct_Password(myTreeNode deviceTreeNode)
            : base(deviceTreeNode) { }
        protected override void Execute()
            {
            // Sends the configured coldstart password as an ANSI X3.4 string and expects a
            // restart, so any password or missing-parameter error fails.
            ReInitializeHelper(REINITIALIZED_STATE.COLDSTART, new BACnetDatatypeCharacterString(BACnetDatatypeCharacterString.BACnetEncoding.ANSIX34, device.deviceParameters.coldstartPassword), ExpectedOutcome.Restart, ExpectedOutcome.Restart);
            }
        }

    public class BC_9_27_1_3_A_Reǂinitialize_Warmstart_with_no_Password : ReinitialiseDiagnostic
        {
        public BC_9_27_1_3_A_Reǂinitialize_Warmstart_with_no_Password(myTreeNode deviceTreeNode)
            : base(deviceTreeNode) {}
        /// <summary>
        /// The test is included only for a device that has a device object and a vendor ID, and
        /// that vendor ID is not one particular string.
        /// </summary>
        public override bool IncludeThisDiagnostic(BACnetNode node)
            {
            if (!(node is BACnetDevice device)) return false;
            if (device.bacnetDeviceObject == null) return false;
            if (device.bacnetDeviceObject.vendorID == null) return false;
            if (device.bacnetDeviceObject.vendorID.Equals("SangMyung University")) return false;
            return true;
            }

        protected override void Execute()
            {
            ReInitializeHelper(REINITIALIZED_STATE.WARMSTART, null, ExpectedOutcome.SecurityErrorMessage, ExpectedOutcome.Restart);
            }
        }
    public class BC_9_27_1_4_A_Reǂinitialize_Warmstart_with_Password : ReinitialiseDiagnostic
        {
        public BC_9_27_1_4_A_Reǂinitialize_Warmstart_with_Password(myTreeNode deviceTreeNode)
            : base(deviceTreeNode) {}
        /// <summary>
        /// Repeats the base override, so the test reports as a write diagnostic either way.
        /// </summary>
        protected override bool isWriteDiagnostic { get { return(true); } }

        protected override void Execute()
            {
            // Uses the configured warmstart password and expects a restart, so a password error
            // fails with tpde01038.
            ReInitializeHelper(REINITIALIZED_STATE.WARMSTART, new BACnetDatatypeCharacterString(BACnetDatatypeCharacterString.BACnetEncoding.ANSIX34, device.deviceParameters.warmstartPassword), ExpectedOutcome.Restart, ExpectedOutcome.Restart);
            }
        }

    public class BC_9_27_2_1_A_Reǂinitialize_Coldstart_with_bad_Password : ReinitialiseDiagnostic
        {
        public BC_9_27_2_1_A_Reǂinitialize_Coldstart_with_bad_Password(myTreeNode deviceTreeNode)
            : base(deviceTreeNode) { }
        protected override void Execute()
            {
            // Sends a fixed wrong password and expects a password error. A Simple-ACK from a
            // device not yet flagged is still accepted and followed by the restart wait.
            ReInitializeHelper(REINITIALIZED_STATE.COLDSTART, new BACnetDatatypeCharacterString(BACnetDatatypeCharacterString.BACnetEncoding.ANSIX34, "BADPASSWORD"), ExpectedOutcome.SecurityErrorMessage, ExpectedOutcome.Restart);
            }
        }
    public class BC_9_27_2_1_B_Reǂinitialize_Coldstart_with_empty_Password : ReinitialiseDiagnostic
        {
        public BC_9_27_2_1_B_Reǂinitialize_Coldstart_with_empty_Password(myTreeNode deviceTreeNode)
            : base(deviceTreeNode) { }
        protected override void Execute()
            {
            // Passes null like the no-password variants, so the request carries no password
            // parameter at all.
            ReInitializeHelper(REINITIALIZED_STATE.COLDSTART, null, ExpectedOutcome.SecurityErrorMessage, ExpectedOutcome.Restart);
            }
        }
    public class BC_9_27_2_2_A_Reǂinitialize_Warmstart_with_bad_Password : ReinitialiseDiagnostic
        {
        public BC_9_27_2_2_A_Reǂinitialize_Warmstart_with_bad_Password(myTreeNode deviceTreeNode)
            : base(deviceTreeNode) { }
        protected override void Execute()
            {
            ReInitializeHelper(REINITIALIZED_STATE.WARMSTART, new BACnetDatatypeCharacterString(BACnetDatatypeCharacterString.BACnetEncoding.ANSIX34, "BADPASSWORD"), ExpectedOutcome.SecurityErrorMessage, ExpectedOutcome.Restart);
            }
        }

    public class BC_9_27_2_2_B_Reǂinitialize_Warmstart_with_empty_Password : ReinitialiseDiagnostic
        {
        public BC_9_27_2_2_B_Reǂinitialize_Warmstart_with_empty_Password(myTreeNode deviceTreeNode)
            : base(deviceTreeNode) { }
        protected override void Execute()
            {
            // Passes null like the warmstart no-password variants, so this sends the same request
            // and is graded the same way.
            ReInitializeHelper(REINITIALIZED_STATE.WARMSTART, null, ExpectedOutcome.SecurityErrorMessage, ExpectedOutcome.Restart);
            }
        }
    public class BC_9_27_2_3_A_Reǂinitialize_Coldstart_with_no_Password : ReinitialiseDiagnostic
        {
        public BC_9_27_2_3_A_Reǂinitialize_Coldstart_with_no_Password(myTreeNode deviceTreeNode)
            : base(deviceTreeNode) { }
        protected override void Execute()
            {
            ReInitializeHelper(REINITIALIZED_STATE.COLDSTART, null, ExpectedOutcome.SecurityErrorMessage, ExpectedOutcome.Restart);
            }
        }

    public class BC_9_27_2_4_A_Reǂinitialize_Warmstart_with_no_Password : ReinitialiseDiagnostic
        {
        public BC_9_27_2_4_A_Reǂinitialize_Warmstart_with_no_Password(myTreeNode deviceTreeNode)
            : base(deviceTreeNode) { }
        protected override void Execute()
            {
            ReInitializeHelper(REINITIALIZED_STATE.WARMSTART, null, ExpectedOutcome.SecurityErrorMessage, ExpectedOutcome.Restart);
            }
        }
    }
