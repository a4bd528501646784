namespace Diagnostics
{
    using System;
    using System.Linq;
    using GUILibrary;
    using System.Threading;
    using Common;
    using BACnetLibrary;
    using DiagnosticSupport;
    using static BACnetLibrary.APDUConfirmedService;
    using static BACnetLibrary.APDUUnconfirmedService;
    using static BACnetLibrary.MessageTypeApp;
    using static BACnetLibrary.MessageTypeNet;
    using static BACnetLibrary.RESULT_CODE;
    using Reporters;

    public class BC_9_10_1_1_Register_for_Confirmed_COV_Notifications : DiagnosticNew
    {
        public BC_9_10_1_1_Register_for_Confirmed_COV_Notifications(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            isWriteDiagnostic = true;
            Reports.MessageTodo("m1959 - Make this calculation include expiration time parameter", ReleaseTarget.Next);
            //each of these takes over a minute, so estimate exactly
            approximateDurationSecondsPerObject = 120;
            approximateDurationSecondsPerObjectMSTP = 480;

        }

        protected override void Execute()
        {
            ExecuteHelper();
        }

        //made protected so that other tests can call with different confirmedSubscription settings
        protected void ExecuteHelper(bool confirmedSubscription = true)
        {
            // Subscribing changes device state, so nothing runs unless writing is enabled.
            if (!CheckWriteEnabled()) return;

            RespType response;

            bool oneSupportedObjectTypeDidNotRespondToCOVregistration = false;
            bool oneSubscriptionSucceeded = false;
            // The test is ignored only when both SubscribeCOV and SubscribeCOVProperty are
            // unsupported; either one alone lets it proceed.
            if (!ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SUBSCRIBE_COV) &&
                !ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SUBSCRIBE_COV_PROPERTY))
            {
                MarkDiagnosticIgnore("tpde01190 - Device does not support Subscribe_COV or Subscribe_COV_Property, ignoring test");
                return;
            }

            CandidateBuilder cb = new CandidateBuilder(device);

            cb.AddCandidateCOVtypes();
            cb.RemoveUnsupportedTypes();   //only test types that made the dependancy list of confirmed cov support
            cb.FindSuitableObjectIDsToTest();

            //if we have no waitable objects
            if (cb.candidateObjectIDlist.Count == 0)
            {
                MarkDiagnosticSkippingTest("tpde01191 - Cannot test this device because there are no suitable BACnet Objects in this Device to test with");
            }
            else
            {
                // A true result from the duration check ends the test before any subscription is
                // sent.
                if (CheckDurationPerObject(cb.candidateObjectIDlist.Count)) return;

                //send a SubscribeCov messages to some random objects and make sure we receive a Response
                foreach (BACnetDatatypeObjectIdentifier candidateObjectID in cb.candidateObjectIDlist)
                {
                    BACnetObjectWithPresentValue candidateObject = device.EstablishObject(candidateObjectID) as BACnetObjectWithPresentValue;
                    

                    if (confirmedSubscription)  Diagnostic.Log("Attempting to make a Confirmed COV subscription to " + candidateObject);
                    else Diagnostic.Log("Attempting to make an Unconfirmed COV subscription to " + candidateObject);

                    // This process ID is reused for the unsubscribe below; BACnet matches a
                    // cancellation on process ID and monitored object, so both must stay the same.
                    uint ackProcessID = uniqueUInt;
                    using (LogStep ls = new Reporters.LogStep())
                    {
                        BACnetOutPacket op = new BACnetOutPacket(device);
                        op.SetDestinationAddress(device);
                        op.SetApplicationMessageFunction(CONFIRMED_SERVICE.SUBSCRIBE_COV);
                        op.SetAckProcessID(ackProcessID);
                        op.SetObjectID(candidateObjectID);
                        op.SetConfirmedNotifications(confirmedSubscription);
                        op.SetLifetimeSeconds(0); //0 indicates INDIFENITE
                        byte invokeID = op.EncodeAndSendConfirmedServicePacket();
                        
                        // Waits up to 5 s for the reply carrying this invoke ID.
                        BACnetInPacket ip = WaitForPacket(5000,invokeID);
                        response = ip.ResponseAllocator();
                        if (response is RespTypeErrorPDU)
                        {
                            string subscribeErrorText;
                            //if OPTIONAL_FUNCTIONALITY_NOT_SUPPORTED is the error code then continue on with the remaining types
                            if (response.CheckErrorPDU(ERROR_CLASS.OBJECT, ERROR_CODE.OPTIONAL_FUNCTIONALITY_NOT_SUPPORTED, out subscribeErrorText))
                            {
                                // Only the first such failure opens a log step; later ones add no
                                // further step.
                                Diagnostic.LogStepInOnce($"tpde01387 - IUT supports COV but Subscribe COV to {candidateObjectID} failed. Assuming not supported for this Object Type. Will continue with remaining types");
                                //this/these object types not supported, continue with rest of them
                                candidateObject.supportsCOVforPV = false;
                            }
                            //if another error code is provided that is a real problem
                            else
                            {
                                MarkDiagnosticFailed("tpde01388 - Unexpected Error: " + response);
                                return;
                            }
                        }
                        else
                        {
                            //we expect a Simple Ack response, else fail
                            if (!(response is RespTypeSimpleAck))
                                throw new ExceptionDiagFail("tpde00880 - Expecting a Simple ACK, received a " + response);

                            //if we got here we have made a successful subscription (even if it is one that doesn't support COV, since this was a response to the cov subscription
                            candidateObject.supportsCOVforPV = true;
                            // Needed for the final pass decision; without at least one accepted
                            // subscription the test is skipped.
                            oneSubscriptionSucceeded = true;
                            //We should now get a Confirmed or Unconfirmed COV Notification for this Subscription (expected within the Notification Fail Time Period)
                            //receive confirmed or unconfirmed COV notification
                            ReqType ind;
                            if (confirmedSubscription)
                            {
                                //send a non-blocking wait for log tracking
                                uint milliseconds = StartWait("Subscription worked, now waiting {0} seconds (Notification Fail Time) for Confirmed COV notification", device.deviceParameters.notificationFailTime);
                                // StartWait turns the Notification Fail Time from seconds into the
                                // millisecond timeout used here.
                                ind = WaitForRequest(milliseconds, true, false, false, null, CONFIRMED_SERVICE.CONFIRMED_COV_NOTIFICATION);
                                EndWait();

                                // BACnet requires a notification right after a subscription is
                                // accepted, so silence here is a failure.
                                if (ind is ReqTypeTimeout)
                                    throw new ExceptionDiagFail("tpde01386 - Timeout received waiting for COV event message that is due immediately after successful registration, " + candidateObject);

                                //AutoCOV == OFF   we are looking for a confirmed COV
                                if (ind is ReqTypeConfirmedRequest)
                                {
                                    //for confirmed notifications we now send back a simple ack
                                    if (confirmedSubscription)
                                    {
                                        Diagnostic.Log("Confirmed Notification received, sending a simple ACK");
                                        ((ReqTypeConfirmedRequest)ind).RespondSimpleAck();
                                    }
                                    else
                                        throw new ExceptionDiagFail("tpde00876 - Expecting a Confirmed Request, received a " + ind);
                                }
                                else
                                {
                                    if (confirmedSubscription)
                                        throw new ExceptionDiagFail("tpde00887 - Expecting an Unconfirmed Request, received a " + ind);
                                    //we did not make a request to ACK so no confirm response
                                    else Diagnostic.Log("Unconfirmed Notification received, continuing (sending no ACK)");
                                }

                            }
                            else
                            {
                                //send a non-blocking wait so we track in the log
                                uint milliseconds = StartWait("Subscription worked, now waiting {0} seconds (Notification Fail Time) for Unconfirmed COV notification", device.deviceParameters.notificationFailTime);
                                // Waits only for the unconfirmed notification service, since this
                                // subscription asked for unconfirmed notifications.
                                ind = WaitForRequest(milliseconds, true, false, false, null, null, UNCONFIRMED_SERVICE.UNCONFIRMED_COV_NOTIFICATION);
                                EndWait();

                                if (ind is ReqTypeTimeout) throw new ExceptionDiagFail("tpde00854 - Timeout received waiting for COV event message that is due immediately after successful registration");
                                if (ind is ReqTypeUnconfirmedRequest)
                                {
                                    //we do not respond to unconfirmed requests, nothing to do here
                                    Diagnostic.Log("Unconfirmed Notification received, continuing (sending no ACK)");
                                }
                            }

                            //clear our subscription, which is required at the end of this test
                            Diagnostic.Log("Unsubscribe from COV");
                            op = new BACnetOutPacket(device);
                            op.SetDestinationAddress(device);
                            op.SetApplicationMessageFunction(CONFIRMED_SERVICE.SUBSCRIBE_COV);
                            op.SetAckProcessID(ackProcessID);
                            // Leaving out Issue Confirmed Notifications and Lifetime makes this a
                            // cancellation under BACnet SubscribeCOV rules; setting either would
                            // renew the subscription instead.
                            op.SetObjectID(candidateObjectID);
                            //no subscribe or unsubscribe parameters included end result (just like the variant of this test that does 
                            //CANCEL all in one)
                            invokeID = op.EncodeAndSendConfirmedServicePacket();

                            // Uses the new invoke ID from the cancellation, not the one from the
                            // subscribe request.
                            ip = WaitForPacket(5000,invokeID);
                            response = ip.ResponseAllocator();
                            //if we did not NOT get an ACK, we have a problem. Error or Timeout will be caught.
                            if (!(response is RespTypeSimpleAck))
                            {
                                string unsubscribeErrorText;
                                //if OPTIONAL_FUNCTIONALITY_NOT_SUPPORTED is the error code then note it and continue
                                if (response.CheckErrorPDU(ERROR_CLASS.OBJECT, ERROR_CODE.OPTIONAL_FUNCTIONALITY_NOT_SUPPORTED, out unsubscribeErrorText))
                                {
                                    Diagnostic.Log($"tpde00879 - IUT supports COV but Unsubscribe COV to {candidateObjectID} failed.");
                                    // This flag stops the final block from marking success, even
                                    // when other objects subscribed and unsubscribed without
                                    // error.
                                    oneSupportedObjectTypeDidNotRespondToCOVregistration = true;
                                }
                                //if another error code is provided that is a real problem
                                else
                                {
                                    MarkDiagnosticFailed("tpde00853 - Unexpected Error: " + response);
                                    return;
                                }
                            }

                            
                            //check if we received ANOTHER notification (we should not receive anything, so we will always have a timeout because
                            //we cancelled this. But if we get a notification something is wrong.
                            Diagnostic.Log("And we better not receive another Notification...");
                            // Seconds to milliseconds, e.g. a Notification Fail Time of 10 gives a
                            // 10000 ms silence window.
                            uint silenceMilliseconds = device.deviceParameters.notificationFailTime * 1000;
                            ind = WaitForRequest(silenceMilliseconds, true, false, false, null, CONFIRMED_SERVICE.CONFIRMED_COV_NOTIFICATION);
                            // Any packet other than a timeout counts as a notification after
                            // cancellation, and the test fails.
                            if (!(ind is ReqTypeTimeout))
                            {
                                MarkDiagnosticFailed($"tpde01316 - Not expecting any further confirmations, but we received: {ind}");
                                return;
                            }
                        }

                    //(off to the next type, this particular ObjectID)
                    }
                }//end foreach object type

                //the test passes only if a subscription succeeded and every unsubscribe was acknowledged
                if (oneSubscriptionSucceeded && !oneSupportedObjectTypeDidNotRespondToCOVregistration)
                {
                    Diagnostic.Log("At least one subscription completed, so test passes");
                    MarkDiagnosticSuccess();
                }
                else if (!oneSubscriptionSucceeded)
                {
                    MarkDiagnosticSkippingTest("tpde01191 - Cannot test this device because there are no suitable BACnet Objects in this Device to test with");
                }

            }//end we don't have empty list
        }
    }
}
