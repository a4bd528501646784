/*
 * Probes how many COV subscriptions the device accepts by subscribing with rising process IDs
 * until it reports no space, then unsubscribing up to the highest ID used. This is repeated for
 * every candidate object until the run nears its time limit. Execute first checks write permission
 * and Subscribe-COV support, then builds the candidate list and drives the passes.
 * DoSubscribeOrUnsubscribe sends one request per process ID and, when subscribing, also waits for
 * and answers the initial notification. The last ID a subscribe pass used caps the unsubscribe
 * pass that follows it.
 */
using BACnetLibrary;
using BaseLibrary;
using DiagnosticSupport;
using GUILibrary;

namespace Diagnostics
{
    public class BITS_00511_Establish_COV_Subscription_Limit : DiagnosticNew
    {
        public BITS_00511_Establish_COV_Subscription_Limit(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            isWriteDiagnostic = true;
            approximateDurationSeconds = 20;
        }

        protected override void Execute()
        {
            if (!CheckWriteEnabled()) return;

            // return if not supported
            if ((!ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_SUBSCRIBE_COV, false))
                    &&
                (!ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_SUBSCRIBE_COV_PROPERTY, false)))
            {
                // Either service is enough to continue; the test is ignored only when the device
                // reports both as unsupported.
                MarkDiagnosticIgnore("tpde00556 - Device does not support Subscribe_COV or Subscribe_COV_Property, ignoring test");
                return;
            }

            if (!CheckWriteEnabled()) return;

            // confirm that there are objects on the device we can attempt subscription to 
            CandidateBuilder candidateBuildingComponent = new CandidateBuilder(device);
            // Adds the COV candidate types, removes the types the device does not support, and
            // only then chooses object identifiers from what remains.
            candidateBuildingComponent.AddCandidateCOVtypes();
            candidateBuildingComponent.RemoveUnsupportedTypes();
            candidateBuildingComponent.FindSuitableObjectIDsToTest();

            if (candidateBuildingComponent.candidateObjectIDlist.Count == 0)
            {
                MarkDiagnosticSkippingTest("tpde00852 - Cannot test this device because there are no suitable BI,BO or BV objects to test with");
                return;
            }

            // Repeats full passes over the candidates while elapsed run time stays under
            // durationLimit minus 15 seconds; for example, with a durationLimit of 60 the loop
            // runs while elapsed time is under 45000 ms. The limit is checked only between passes,
            // so the last pass can run past it.
            while ((diagnosticRuntime.ElapsedMilliseconds < ((Diagnostic.durationLimit - 15) * 1000)) && !BaseLib.shutDownInitiated && !staticsForBaseLib.stopDiagnosticsAndScans)
            {
                // For each candidate, the subscribe pass is capped at process ID 1000000, and the
                // last ID it returns caps the unsubscribe pass that follows.
                foreach (BACnetDatatypeObjectIdentifier oid in candidateBuildingComponent.candidateObjectIDlist)
                {
                    // Start subscribe with confirmed notifications 
                    uint maxPidUsed = DoSubscribeOrUnsubscribe(oid, 1000000, true);

                    // unsubscribe
                    DoSubscribeOrUnsubscribe(oid, maxPidUsed, false);
                }
            }

            MarkDiagnosticSuccess();
            return;
        }

        // Returns the last process ID used
        private uint DoSubscribeOrUnsubscribe(BACnetDatatypeObjectIdentifier oid, uint maxPidStart, bool subscribe)
        {
            // Sends one subscribe_COV request per process ID, counting up from uniqueUInt to
            // maxPidStart. It returns pid - 1 because pid is advanced right after each use:
            // starting at 5 with sends on 5, 6 and 7 leaves pid at 8 and returns 7. If nothing is
            // sent, the result is one below the start.
            RespType resptype;
            bool shouldConfirm = true;
            BACnetObjectWithPresentValue testObject = BACnetObjectWithPresentValue.Factory(device, oid);
            string strSubscribe = subscribe ? "Subscription" : "Unsubscribe";

            bool shouldStop = false;
            uint pid = uniqueUInt;

            // Ends on a no-space error, once pid passes maxPidStart, or on a shutdown or stop
            // request.
            while (!shouldStop && (pid <= maxPidStart) && !BaseLib.shutDownInitiated && !staticsForBaseLib.stopDiagnosticsAndScans)
            {
                Diagnostic.Log($"Attempting to make a {(shouldConfirm ? "Confirmed" : "Unconfirmed")} COV {strSubscribe} to {oid}, ProcessID {pid}", true);

                BACnetOutPacket packet = new BACnetOutPacket(device);
                packet.SetDestinationAddress(device);
                packet.SetApplicationMessageFunction(BACnetLibrary.APDUConfirmedService.CONFIRMED_SERVICE.subscribe_COV);
                packet.SetAckProcessID(pid++);
                packet.SetObjectID(oid);

                // Only a subscription carries the notification mode and a lifetime of zero; an
                // unsubscribe leaves both unset on the packet.
                if (subscribe)
                {
                    packet.SetConfirmedNotifications(shouldConfirm);
                    packet.SetLifetimeSeconds(0);               // Indefinite
                }

                byte invokeID = packet.EncodeAndSendConfirmedServicePacket();

                // wait for any simple ack or error
                BACnetInPacket reply1 = WaitForPacket(5000, invokeID);

                // process simple ack or error
                resptype = reply1.ResponseAllocator();
                if (resptype is RespTypeErrorPDU)
                {
                    string responseMessage;

                    // A resources-class error with the no-space code is the expected end of a
                    // subscribe pass: the loop stops, and the caller then unsubscribes up to the
                    // last ID sent.
                    if (resptype.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.ERROR_CLASS_RESOURCES, MessageTypeApp.ERROR_CODE.ERROR_CODE_NO_SPACE_TO_ADD_LIST_ELEMENT, out responseMessage))
                    {
                        Diagnostic.Log($"tpde00845 - IUT supports COV but Subscribe COV to {oid} failed. Will attempt any remaining types", true);
                        shouldStop = true;
                    }
                    else
                    {
                        // Any other error fails the diagnostic but still returns the last ID sent,
                        // so the caller's unsubscribe pass still runs.
                        MarkDiagnosticFailed("tpde00872 - Unexpected Error: " + resptype);
                        return pid - 1;
                    }
                }
                else if (resptype is RespTypeSimpleAck)
                {
                    if (subscribe)
                    {
                        Diagnostic.Log($"{strSubscribe} worked, now waiting for Confirmed COV notification", true);
                        // The index returned here ties the following WaitForRequest and the
                        // EndWait calls to this wait, which lasts up to notificationFailTime
                        // seconds.
                        uint index1 = StartWait("Waiting up to {0} seconds.", device.deviceParameters.notificationFailTime);

                        // wait for the actual Confirmed Request, but may be with Unconfirmed notifications
                        ReqType request = WaitForRequest(index1, true);
                        // A notification is due straight after a successful subscription. A
                        // timeout throws ExceptionDiagFail, which leaves this method and Execute.
                        if (request is ReqTypeTimeout)
                            throw new ExceptionDiagFail("tpde01118 - Timeout received waiting for COV event message that is due immediately after successful registration");
                        else if (request is ReqTypeConfirmedRequest)
                        {
                            if (shouldConfirm)
                            {
                                // Ends the wait before replying; a confirmed notification needs a
                                // simple ACK in reply, while the unconfirmed branch below sends
                                // none.
                                EndWait();
                                Diagnostic.Log("Confirmed Notification received, sending a simple ACK", true);
                                ((ReqTypeConfirmedRequest)request).RespondSimpleAck();
                            }
                            else
                                throw new ExceptionDiagFail("tpde01119 - Expecting a Confirmed Request, received a " + request);
                        }
                        else
                        {
                            if (shouldConfirm)
                                throw new ExceptionDiagFail("tpde01120 - Expecting an Unconfirmed Request, received a " + request);
                            else
                            {
                                EndWait();
                                Diagnostic.Log("Unconfirmed Notification received, continuing (sending no ACK)", true);
                            }
                        }
                    }
                }
                else
                    throw new ExceptionDiagFail("tpde01037 - Expecting a Simple ACK, received a " + resptype);
            }

            // Reached on a no-space stop, once pid passes maxPidStart, or on a stop request; pid -
            // 1 is the last ID sent.
            return pid - 1;
        }
    }
}
