/*
 * Runs a change-of-value test against a binary input object. It subscribes to COV notifications,
 * drives changes on the device and checks that each change produces a notification whose
 * Present_Value and Status_Flags match what the device reports. Execute hands everything to
 * ExecuteHelper_8_2_3. That method picks an object, empties the active subscription list and
 * shelves Out_Of_Service and Present_Value. It then subscribes and sanity-checks the first
 * notification with COVsanityCheckState and COVsanityCheckPV. Next it changes the object, either
 * itself through SetAndVerifyOOS and direct writes or by prompting the user through WaitManualCOV.
 * Finally it ends the subscription and makes sure no further notification arrives. The incoming
 * packet queue is cleared before each expected notification, and failure paths restore the shelved
 * properties before returning false.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

using BaseLibrary;
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;
using Reporters;
using static BACnetLibrary.BACnetEnums;
using DeviceKnowledgebase;

namespace Diagnostics
{
    /// <summary>
    /// this is a generic test for COV from a binary type input
    /// </summary>

    public class BC_8_2_3_A_Confirmed_Change_of_Value_Notification_from_BI_Present_Value_Property : DiagnosticNew
    {
        /// <summary>
        /// The constructor binds the diagnostic to the given device tree node through the base
        /// class.
        /// </summary>
        public BC_8_2_3_A_Confirmed_Change_of_Value_Notification_from_BI_Present_Value_Property(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            // Tells this diagnostic to be called upon the execute of a write access diagnostic
            isWriteDiagnostic = true;
            // The flow below waits for up to the device's Notification_Fail time several times, so
            // the real run time depends on that setting as well as on this figure.
            approximateDurationSecondsPerObject = 50;
        }

        /// <summary>
        /// The arguments select Present_Value mode on a binary input: requirePV becomes true and
        /// requireStatusFlags false. The subscription is confirmed, so each notification is
        /// acknowledged. It is not a lifetime test, so the subscription is cancelled explicitly. No
        /// COV_Increment handling is done.
        /// </summary>
        protected override void Execute()
        {
            // The helper's bool result is discarded; the outcome is recorded only through its
            // MarkDiagnostic calls.
            ExecuteHelper_8_2_3(OBJECT_TYPE.OBJECT_BINARY_INPUT, false, true, false, true);
        }

        /// <summary>
        /// Returns true only when the received message has the notification type that matches
        /// confirmedSubscription and its presentValue Equals expectedPV. A wrong message type makes
        /// the as-cast yield null and is reported as a failure. The caller must pass a request
        /// whose bacnetInPacket is a BACnetPacket, because the direct cast below is not guarded.
        /// </summary>
        protected bool COVsanityCheckPV(string tpde, ReqType incomingReq, bool confirmedSubscription, BACnetDatatype expectedPV)
        {
            if (confirmedSubscription)
            {
                // Example: the subscription is confirmed but the device sent an unconfirmed
                // notification. The cast yields null and the first failure branch is taken.
                APDUconfirmedServiceRequestCOVnotification COV = ((BACnetPacket)incomingReq.bacnetInPacket).bacnetMessage as APDUconfirmedServiceRequestCOVnotification;
                if (COV == null)
                {
                    MarkDiagnosticFailed(tpde + " - Request from IUT not expected COV notification, but: " + incomingReq);
                    return false;
                }
                else if (!COV.commonCOV.presentValue.Equals(expectedPV))
                {
                    MarkDiagnosticFailed("tpde01619 - Expected COV Notification PV to be {0} but found it to be {1}", expectedPV, COV.commonCOV.presentValue);
                    return false;
                }
            }
            else
            {
                APDUunconfirmedServiceRequestCOVnotification COV = ((BACnetPacket)incomingReq.bacnetInPacket).bacnetMessage as APDUunconfirmedServiceRequestCOVnotification;
                if (COV == null)
                {
                    MarkDiagnosticFailed(tpde + " - Request from IUT not expected COV notification, but: " + incomingReq);
                    return false;
                }
                else if (!COV.commonCOV.presentValue.Equals(expectedPV))
                {
                    MarkDiagnosticFailed(tpde + " - Expected COV Notification PV to be {0} but found it to be {1}", expectedPV, COV.commonCOV.presentValue);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// helper function to check the contents of a COV notificaiton
        /// as received from a device
        /// state is OOS and Alarm
        /// </summary>
        /// <param name="tpde"></param>
        /// <param name="incomingReq"></param>
        /// <param name="expectedOOS"></param>
        /// <param name="expectedAlarm"></param>
        protected bool COVsanityCheckState(string tpde, ReqType incomingReq, bool confirmedSubscription, bool expectedOOS, bool? expectedAlarm)
        {
            // A missing request, a packet that is not a BACnetPacket, or a packet with no message
            // returns false without calling MarkDiagnosticFailed. The caller then decides what
            // failure to report; the initial check, for example, adds tpde01649.
            if ((incomingReq?.bacnetInPacket as BACnetPacket)?.bacnetMessage == null)
            {
                Reports.MessageTodo("m2490 - validate all occurrences of this, we don't really want to depend on this test");
                return false;
            }

            // retrieve the status flags and time remaining from the packet that we received from the wire
            // this is from the COV notification that we have received on the wire from the stack under test
            BACnetStatusFlags incomingNotificationStatusFlags;
            uint incomingNotificationTimeRemaining;
            // The branch follows the message actually received. A notification whose kind
            // disagrees with confirmedSubscription is treated as an internal error and throws,
            // rather than being reported as a device failure.
            if ((incomingReq.bacnetInPacket as BACnetPacket).bacnetMessage is APDUconfirmedServiceRequestCOVnotification)
            {
                if (!confirmedSubscription) throw new ProgrammingException("m1758");
                APDUconfirmedServiceRequestCOVnotification COV = ((BACnetPacket)incomingReq.bacnetInPacket).bacnetMessage as APDUconfirmedServiceRequestCOVnotification;
                incomingNotificationStatusFlags = (((BACnetPacket)incomingReq.bacnetInPacket).bacnetMessage as APDUconfirmedServiceRequestCOVnotification).commonCOV.statusFlags;
                incomingNotificationTimeRemaining = (((BACnetPacket)incomingReq.bacnetInPacket).bacnetMessage as APDUconfirmedServiceRequestCOVnotification).commonCOV.timeRemaining;
            }
            else if ((incomingReq.bacnetInPacket as BACnetPacket).bacnetMessage is APDUunconfirmedServiceRequestCOVnotification)
            {
                if (confirmedSubscription) throw new ProgrammingException("m1759");
                incomingNotificationStatusFlags = (((BACnetPacket)incomingReq.bacnetInPacket).bacnetMessage as APDUunconfirmedServiceRequestCOVnotification).commonCOV.statusFlags;
                incomingNotificationTimeRemaining = (((BACnetPacket)incomingReq.bacnetInPacket).bacnetMessage as APDUunconfirmedServiceRequestCOVnotification).commonCOV.timeRemaining;
            }
            else
            {
                // Any message that is not a COV notification also throws, with the message text
                // appended.
                throw new ProgrammingException("m1760 - " + (((BACnetPacket)incomingReq.bacnetInPacket).bacnetMessage)?.ToString());
            }

            if (incomingNotificationTimeRemaining < 0)
            {
                MarkDiagnosticFailed(tpde + " - Cannot have negative time remaining {0}", incomingNotificationTimeRemaining);
                return false;
            }

            // The checks run in order: Out_Of_Service must equal expectedOOS, Overridden must be
            // clear, In_Alarm must match when expectedAlarm is given, and Fault must be clear. The
            // first check that fails reports and returns false.
            if (incomingNotificationStatusFlags.outOfService != expectedOOS)
            {
                MarkDiagnosticFailed(tpde + " - Expected Status_Flag OOS to be {0} but found it to be {1}", expectedOOS, incomingNotificationStatusFlags.outOfService);
                return false;
            }

            if (incomingNotificationStatusFlags.overridden)
            {
                MarkDiagnosticFailed(tpde + " - Expected Status_Flag OOS to be {0} but found it to be {1}", false, incomingNotificationStatusFlags.overridden);
                return false;
            }

            // A null expectedAlarm skips the In_Alarm comparison. SetAndVerifyOOS passes null,
            // while the initial check passes the In_Alarm value just read from the device.
            if (expectedAlarm != (bool?)null)
            {
                if (incomingNotificationStatusFlags.inAlarm != expectedAlarm)
                {
                    MarkDiagnosticFailed(tpde + " - Expected Status_Flag Alarm to be {0} but found it to be {1}", ((bool?)expectedAlarm).Value, incomingNotificationStatusFlags.inAlarm);
                    return false;
                }
            }

            if (incomingNotificationStatusFlags.fault)
            {
                MarkDiagnosticFailed(tpde + " - Expected Status_Flag OOS to be {0} but found it to be {1}", false, incomingNotificationStatusFlags.fault);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes Out_Of_Service, then waits up to Notification_Fail time for the matching
        /// notification kind and checks that its Out_Of_Service flag equals oosState. The request
        /// received is handed back through the out parameter so the caller can check Present_Value
        /// on it. On failure the shelved properties are restored; a failed flag check also empties
        /// the subscription list first.
        /// </summary>
        private bool SetAndVerifyOOS(string tpde, BACnetObject testObject, bool confirmedSubscription, bool oosState, out ReqType request)
        {
            uint waitTimeBase;
            // Clearing before the write means only a notification sent after this write can
            // satisfy the wait.
            ClearIncomingPacketQueue();
            Diagnostic.Log($"Writing a {Diagnostic.cm_ObjectPropertyValueWrite(testObject, PROPERTY_ID.PROP_OUT_OF_SERVICE, oosState)}, expecting COV as a result.");
            testObject.WriteProperty(PROPERTY_ID.PROP_OUT_OF_SERVICE, oosState);
            // StartWait logs the message and returns the value passed as WaitForRequest's wait
            // argument. EndWait is called only after a notification has arrived.
            waitTimeBase = StartWait("Waiting Notification_Fail time = {0} seconds for a notification due to the state change", device.deviceParameters.notificationFailTime);
            if (confirmedSubscription)
            {
                request = WaitForRequest(waitTimeBase, true, false, false, null, APDUConfirmedService.CONFIRMED_SERVICE.CONFIRMED_COV_NOTIFICATION);
            }
            else
            {
                // The unconfirmed overload takes an extra null ahead of the unconfirmed service
                // selector.
                request = WaitForRequest(waitTimeBase, true, false, false, null, null, APDUUnconfirmedService.UNCONFIRMED_SERVICE.UNCONFIRMED_COV_NOTIFICATION);
            }
            // A confirmed notification is answered with a SimpleACK, since BACnet confirmed
            // requests expect a reply. An unconfirmed one needs no answer.
            if (request is ReqTypeConfirmedRequest)
            {
                EndWait();
                Diagnostic.Log("COV notification received, sending a simple ACK");
                ((ReqTypeConfirmedRequest)request).RespondSimpleAck();
            }
            else if (request is ReqTypeUnconfirmedRequest)
            {
                EndWait();
                Diagnostic.Log("Unconfirmed COV notification received");
            }
            else
            {
                // Any other result, such as a timeout, reaches this branch. Two failure lines are
                // written: the second one points the user at the device setting that bounds the
                // wait.
                MarkDiagnosticFailed("{0} - Expected a COV notification based on the change to Out_Of_Service, received: [{1}].", tpde, request);
                MarkDiagnosticFailed("Check \"Notification Fail Time\" in Device Settings.");
                testObject.RestoreProperties();
                return false;
            }
            // Passes null for expectedAlarm, so In_Alarm is not compared after an Out_Of_Service
            // change.
            if (!COVsanityCheckState(tpde, request, confirmedSubscription, oosState, null))
            {
                ClearCOVtable();
                testObject.RestoreProperties();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Used in manual mode. It reads Object_Name so the user can locate the point, then shows a
        /// modal 120-second dialog fed from the application packet queue. OK continues. Cancel
        /// marks the test as skipped, and any other result counts as a timeout failure. Both of
        /// those paths restore the shelved properties.
        /// </summary>
        private bool WaitManualCOV(string tpde, string prompt, BACnetObject bo)
        {
            ReqType lastRequest;
            DialogResult dlgResult;
            Diagnostic.Log("Reading Object Name to make things easier for user to find point");
            bo.ReadProperty(PROPERTY_ID.PROP_OBJECT_NAME);
            string ObjectName = bo.FindProperty(PROPERTY_ID.PROP_OBJECT_NAME).ToString();


            // The 120 seconds logged here match the 120 * 1000 milliseconds given to the dialog.
            Diagnostic.Log($"Waiting for {120} seconds for a manually generated COV notification");
            // The wrapper starts empty and is handed to the dialog.
            Wrapper<ExchangeType> wrapedExchange = new Wrapper<BACnetLibrary.ExchangeType>(null);
            FormDialogWait dialog = new FormDialogWait(pktQueueToDiagnosticApplication, $"{prompt} for {bo}, Object Name [{ObjectName}]", 120 * 1000, wrapedExchange);
            dlgResult = dialog.ShowDialog();

            if (dlgResult != DialogResult.OK)
            {
                if (dlgResult == DialogResult.Cancel)
                {
                    MarkDiagnosticSkippingTest("User canceled test");
                }
                else
                {
                    MarkDiagnosticFailed("tpde01618 - Timeout - Test fails");
                }
                bo.RestoreProperties();
                return false;
            }

            // After the dialog closes, the queue is cleared and the code waits Notification_Fail
            // time, converted to milliseconds, for a confirmed COV notification. That notification
            // is acknowledged but not sanity-checked.
            ClearIncomingPacketQueue();
            lastRequest = WaitForRequest(device.deviceParameters.notificationFailTime * 1000, true, false, false, null, APDUConfirmedService.CONFIRMED_SERVICE.CONFIRMED_COV_NOTIFICATION);
            if (lastRequest is ReqTypeConfirmedRequest)
            {
                Diagnostic.Log($"COV notification [{ lastRequest }] received, sending a simple ACK");
                ((ReqTypeConfirmedRequest)lastRequest).RespondSimpleAck();
            }
            else
            {
                MarkDiagnosticFailed("tpde00865 - Did not receive COV notification from " + bo);
                bo.RestoreProperties();
                return false;
            }

            return true;
        }

        /// <summary>
        /// The flags choose the phases. isCOVwithIncrementTest writes values below and above
        /// COV_Increment. presentValueElseStatusFlags chooses the Present_Value phase over the
        /// Status_Flags round trip. isLifetimeTest subscribes with a finite lifetime and waits for
        /// it to expire instead of cancelling. confirmedSubscription selects the notification kind.
        /// The method returns false on skips and failures, and true on success and on the path
        /// where the object rejects COV.
        /// </summary>
        protected bool ExecuteHelper_8_2_3(BACnetLibrary.BACnetEnums.OBJECT_TYPE objectType, bool isCOVwithIncrementTest = false, bool presentValueElseStatusFlags = false, bool isLifetimeTest = false, bool confirmedSubscription = true)
        {
            ExchangeType exchange;
            ReqType lastRequest;
            uint waitTimeBase;

            // The candidate builder searches the device's objects for one that can be used for
            // this object type.
            CandidateBuilder candidates = new CandidateBuilder(device);

            ConfirmObjectTypesSupportedRead();

            // some form of input to the program as to what output to test against
            bool requirePV = false;
            // Exactly one of requirePV and requireStatusFlags ends up true.
            bool requireStatusFlags = true;

            if (presentValueElseStatusFlags)
            {
                requirePV = true;
                requireStatusFlags = false;
            }

            // Check if the device under test (DUT) supports the Subscribe COV service. 
            if (!ConfirmProtocolServiceSupported(APDUConfirmedService.CONFIRMED_SERVICE.CONFIRMED_SUBSCRIBE_COV))
            {
                return false;
            }

            // A note naming the object type is written before the search, so it appears in the
            // report even when no object is found.
            MarkDiagnosticNote("Testing Object [{0}]", objectType);

            /* attempt to find a readable PV object*/
            BACnetDatatypeObjectIdentifier testObjectID = candidates.FindFirstSuitableObjectID(objectType);

            // When no object is found, the device's Object_Types_Supported list tells the two
            // cases apart. Example: the list contains BINARY_INPUT but no usable instance exists,
            // which gives a skip (tpde00169). If the list lacks the type, the diagnostic is
            // ignored (tpde00890).
            if (testObjectID == null)
            {
                bool objectTypeIsSupported = false;
                foreach (OBJECT_TYPE objectTypeSupported in device.propertyObjectTypesSupported.objectTypesSupportedList)
                {
                    if (objectTypeSupported == objectType)
                    {
                        objectTypeIsSupported = true;
                    }
                }
                if (objectTypeIsSupported)
                {
                    MarkDiagnosticSkippingTest(string.Format("tpde00169 - Could not find a suitable {0} object type to test against. Skipping.", objectType.ToString()));
                }
                else
                {
                    MarkDiagnosticIgnore($"tpde00890 - Object type {objectType.ToString()} not supported by this device, ignoring.");
                }
                return false;
            }

            // Binary objects have no COV_Increment, so asking for the increment test on one is
            // rejected as a programming error.
            if (BACnetObject.isBinaryType(testObjectID) && isCOVwithIncrementTest)
            {
                throw new ProgrammingException("m1960 - Wrong choice of method parameters");
            }

            // Check for dependencies
            if (DependencyCheckFails("tpde00877", typeof(BITS_01101_OutǂOfǂService_Write_Check_For_COV))) return false;

            Reports.MessageTodo("m1662 - Backup PV, OOS and COV subscription list for cleanup");

            // clear the COV list
            Diagnostic.Log("Ensuring Active COV Subscription list is empty");
            // Emptying the active subscription list first keeps notifications from earlier
            // subscriptions out of the waits below.
            ClearCOVtable();

            // check if it is safe to continue, there may be outstanding COV notifications coming through to stop this test
            if (staticsForBaseLib.stopDiagnosticsAndScans)
            {
                // This returns false without marking any result.
                return false;
            }

            // Find the test objects
            BACnetObjectWithPresentValue testObject = BACnetObjectWithPresentValue.Factory(device, testObjectID);
            Diagnostic.Log("Testing BACnet Object: " + testObject);

            // always save and set OOS to false as a safety
            Diagnostic.Log("Saving Original OOS");
            // Shelving records the value so that RestoreProperties can put it back. Every exit
            // after this point calls RestoreProperties.
            BACnetProperty originalOOS = testObject.ShelveProperty(PROPERTY_ID.PROP_OUT_OF_SERVICE, true);
            Diagnostic.Log("Ensure Out_Of_Service is disabled");
            BACnetPropertyOutOfService currentOOS = testObject.ReadProperty(PROPERTY_ID.PROP_OUT_OF_SERVICE) as BACnetPropertyOutOfService;
            // If the object starts out of service, it is returned to service first, so the initial
            // notification should carry Out_Of_Service false, as the sanity check below expects.
            if (currentOOS.ToBool())
            {
                Diagnostic.Log("Setting Out_Of_Service flag");
                testObject.WriteProperty(PROPERTY_ID.PROP_OUT_OF_SERVICE, false);
            }

            /* save original PV */
            BACnetProperty originalPV = testObject.ShelveProperty(PROPERTY_ID.PROP_PRESENT_VALUE, true);
            // This shelved value is logged here. The variable itself is reassigned further down
            // from a fresh read taken after the initial notification.
            Diagnostic.Log($"Saving Original PV: {Diagnostic.cm_ObjectPropertyValue(testObject, PROPERTY_ID.PROP_PRESENT_VALUE, originalPV.GetBACnetApplicationData())}");
            BACnetStatusFlags originalStatusFlags = testObject.ReadBACnetData(PROPERTY_ID.PROP_STATUS_FLAGS) as BACnetStatusFlags;
            Diagnostic.Log($"Original Status Flags: {Diagnostic.cm_ObjectPropertyValue(testObject, PROPERTY_ID.PROP_STATUS_FLAGS, originalStatusFlags)}");

            // Send Subscribe COV
            ClearIncomingPacketQueue();
            // Example: a Notification_Fail time of 10 seconds gives 32.5, which the int cast
            // truncates to 32 seconds.
            int lifetimeSeconds = (int)(device.deviceParameters.notificationFailTime * 3.25); // magic factor 3.25 is used to give tolerances for slow device which sometimes take extra time to report the COV has cancelled
            // The same process identifier is used later to cancel this subscription.
            uint processId = uniqueUInt;
            byte invokeID;
            if (isLifetimeTest)
            {
                Diagnostic.Log($"Sending a COV subscription with a finite lifetime of {lifetimeSeconds} seconds");
                invokeID = SendCOVsubscription(testObjectID, processId, confirmedSubscription, lifetimeSeconds);
            }
            else
            {
                Diagnostic.Log("Sending a COV subscription");
                invokeID = SendCOVsubscription(testObjectID, processId, confirmedSubscription);
            }
            // Waits 5000 milliseconds for the reply that matches the subscription's invoke ID.
            exchange = WaitForResponse(5000, true, false, false, invokeID, null, device);
            // An error reply always leads to an ignore note, restored properties and a return of
            // true. Unless the error is unknown-property or optional-functionality-not-supported,
            // a failure (tpde00846) is recorded first.
            if (exchange is RespTypeErrorPDU)
            {
                string errorMessage;
                if (!(exchange as RespTypeErrorPDU).CheckErrorPDU(MessageTypeApp.ERROR_CLASS.ERROR_CLASS_PROPERTY, MessageTypeApp.ERROR_CODE.ERROR_CODE_UNKNOWN_PROPERTY, out errorMessage)
                    && !(exchange as RespTypeErrorPDU).CheckErrorPDU(MessageTypeApp.ERROR_CLASS.ERROR_CLASS_OBJECT, MessageTypeApp.ERROR_CODE.ERROR_CODE_OPTIONAL_FUNCTIONALITY_NOT_SUPPORTED, out errorMessage))
                {
                    MarkDiagnosticFailed($"tpde00846 - IUT supports COV but Subscribe COV failed: {errorMessage}");
                }
                MarkDiagnosticIgnore("This object type does not support COV, ignoring.");
                testObject.RestoreProperties();
                return true;
            }
            else if (!(exchange is RespTypeSimpleAck))
            {
                // Any other reply that is not a SimpleACK aborts the diagnostic by throwing.
                throw new ExceptionDiagFail($"tpde00482 - Expecting a Simple ACK, received a {exchange}");
            }

            // we have got a simple ACK to our subscrbe COV service request. Now we need the IUT to send us a confirmed or uncinformed COV with the PV and the status fields
            Stopwatch EvaluationElapsedTimerCOV = Stopwatch.StartNew();
            // The stopwatch started just above measures time from the subscription ACK. The
            // lifetime test uses it to decide how long to sleep. The wait here is limited to
            // notifications from bacnetNode.
            waitTimeBase = StartWait("Waiting {0} seconds for initial Confirmed COV notification as a result of the subscription", device.deviceParameters.notificationFailTime);
            // If nothing matching arrives, lastRequest holds whatever WaitForRequest returned. The
            // sanity check below then reports tpde01649.
            lastRequest = null; // only required if we are not confirmed
            if (confirmedSubscription)
            {
                lastRequest = WaitForRequest(waitTimeBase, false, false, false, bacnetNode, APDUConfirmedService.CONFIRMED_SERVICE.CONFIRMED_COV_NOTIFICATION);
                if (lastRequest is ReqTypeConfirmedRequest)
                {
                    EndWait();
                    Diagnostic.Log($"Received [{lastRequest}], now sending a simple ACK");
                    ((ReqTypeConfirmedRequest)lastRequest).RespondSimpleAck();
                }
            }
            else
            {
                lastRequest = WaitForRequest(waitTimeBase, false, false, false, bacnetNode, null, APDUUnconfirmedService.UNCONFIRMED_SERVICE.UNCONFIRMED_COV_NOTIFICATION);
                if (lastRequest is ReqTypeUnconfirmedRequest)
                {
                    EndWait();
                    Diagnostic.Log($"Received");
                }
            }

            // Let's do a sanity test to see if it is the same as what we are expecting to normally receive
            // We want to ensure that the remote device is not sending [Present_Value = (Enum)0] when we are expecting [Present_Value = (Enum)1]
            // and also that it is not setting flags: Status_Flags = [IsAlarm = False, IsFault = True, IsOutOfService = False, IsOverridden = False]
            // reading off the IUT again with status flags and PV, allows us to check for a tampered state before we even do however many operations we want with WriteProperty
            // this last read requires it's own PV and Status_Flags check

            Diagnostic.Log("Making a record of original Present_Value at the start of the test"); /* retrieve the PV at the time of the notifcation as sent*/
            // The baseline is re-read after the notification, so the check compares the
            // notification with the device's current Present_Value and Status_Flags.
            originalPV = testObject.ReadPropertyPresentValue();

            Diagnostic.Log(Diagnostic.cm_ReadValue("Current PV", originalPV));
            BACnetProperty currentStatusFlags = testObject.ReadProperty(PROPERTY_ID.PROP_STATUS_FLAGS, -1, false);
            originalStatusFlags = currentStatusFlags.GetBACnetApplicationData() as BACnetStatusFlags;
            Diagnostic.Log(Diagnostic.cm_ReadValue("Current Status_Flags", currentStatusFlags));

            // sanity check what we received with what we should receive
            if (!COVsanityCheckState("tpde01241", lastRequest, confirmedSubscription, false, originalStatusFlags.inAlarm) || !COVsanityCheckPV("tpde01240", lastRequest, confirmedSubscription, originalPV.GetBACnetApplicationData()))
            {
                // On a failed check the subscription is removed before restoring, so it cannot
                // keep sending notifications.
                ClearCOVtable();
                testObject.RestoreProperties();
                MarkDiagnosticFailed($"tpde01649 - COV sanity check failed for {lastRequest}");
                return false;
            }

            // set the var for the original PV as it was in the notification - given that sometimes setting OOS changes the present_value
            BACnetProperty newTestProperty = lastRequest.GetProperty();

            // at the moment we only really care about COV Increment if we are using COV with increment test in this diagnostic
            BACnetPropertyCOVincrement testObjectCOVincrement = null;
            // COV_Increment is read only for the increment test on non-binary objects. Otherwise
            // testObjectCOVincrement stays null, and the increment branch below is the only place
            // that uses it.
            if (isCOVwithIncrementTest && !testObject.isBinary)
            {
                testObjectCOVincrement = (BACnetPropertyCOVincrement)testObject.ReadProperty(PROPERTY_ID.PROP_COV_INCREMENT, -1, false);
                Diagnostic.Log(Diagnostic.cm_ReadValue("COV Increment read", testObjectCOVincrement));
            }

            // test with OOS changing to TRUE
            if (isManualDiagnostic)
            {
                // In manual mode this step prompts only when status flags are required. In
                // Present_Value mode, as Execute uses, it is skipped, and newTestProperty stays
                // the property taken from the initial notification.
                if (requireStatusFlags)
                {
                    if (!WaitManualCOV("tpde01317", "Generate COV by setting OOS to FALSE", testObject))
                        return false;
                }
            }
            else
            {
                // Automatic mode always sets Out_Of_Service to true here, in both modes, and
                // expects a notification flagged out of service.
                if (!SetAndVerifyOOS("tpde01318", testObject, confirmedSubscription, true, out lastRequest))
                    return false;

                Diagnostic.Log("Sometimes setting OOS changes the PV, so re-reading PV to check against notification");
                BACnetProperty newPV = testObject.ReadPropertyPresentValue();
                Diagnostic.Log($"Current PV: {Diagnostic.cm_ObjectPropertyValue(testObject, PROPERTY_ID.PROP_PRESENT_VALUE, newPV)}");
                // The notification's Present_Value must equal the value read right after the
                // Out_Of_Service write.
                if (!COVsanityCheckPV("tpde01607", lastRequest, confirmedSubscription, newPV.GetBACnetApplicationData()))
                {
                    ClearCOVtable();
                    testObject.RestoreProperties();
                    return false;
                }
                // This re-read value becomes the baseline for the Present_Value change and the
                // later write-back.
                newTestProperty = newPV;
            }

            if (requirePV)
            {
                if (isManualDiagnostic)
                {
                    if (!WaitManualCOV("tpde01608", "Generate COV by changing Present_Value", testObject))
                        return false;
                }
                else
                {
                    // Two writes follow. The first uses a value from CreateUniqueDataDeltaLess on
                    // the COV_Increment and must produce no notification within Notification_Fail
                    // time. The second uses CreateUniqueDataDeltaMore and must produce a confirmed
                    // notification.
                    if (isCOVwithIncrementTest)
                    {
                        Diagnostic.Log("Change PV with a value that IS different, but less than the increment amount");
                        BACnetDatatype newDatatype = newTestProperty.GetBACnetApplicationData();
                        BACnetProperty newProperty = new BACnetPropertyPresentValueReal(newDatatype.CreateUniqueDataDeltaLess(testObjectCOVincrement.value.ToReal()));
                        testObject.WritePresentValue(newProperty.GetBACnetApplicationData());
                        Diagnostic.Log($"Waiting {device.deviceParameters.notificationFailTime} seconds for Notification that should never arrive..");
                        lastRequest = WaitForRequest(device.deviceParameters.notificationFailTime * 1000, true, false, false, null, APDUConfirmedService.CONFIRMED_SERVICE.CONFIRMED_COV_NOTIFICATION);
                        // Here only a timeout passes; any received request fails the diagnostic.
                        if (!(lastRequest is ReqTypeTimeout))
                        {
                            MarkDiagnosticFailed("tpde00866 - An unexpected COV Notification (or something): " + lastRequest);
                            testObject.RestoreProperties();
                            return false;
                        }

                        // The queue is cleared after the silent period, so anything left over from
                        // it cannot satisfy the next wait.
                        ClearIncomingPacketQueue();
                        BACnetDatatype newDatatype2 = newTestProperty.GetBACnetApplicationData();
                        BACnetProperty newProperty2 = new BACnetPropertyPresentValueReal(newDatatype2.CreateUniqueDataDeltaMore(testObjectCOVincrement.value.ToReal()));
                        Diagnostic.Log($"Writing value that should trigger COV: {Diagnostic.cm_ObjectPropertyValueWrite(testObject, PROPERTY_ID.PROP_PRESENT_VALUE, newProperty2.GetBACnetApplicationData())}");
                        testObject.WritePresentValue(newProperty2.GetBACnetApplicationData());
                        waitTimeBase = StartWait("Wait up to {0} seconds for a Notification due to the Present Value change", device.deviceParameters.notificationFailTime);
                        lastRequest = WaitForRequest(waitTimeBase, true, false, false, null, APDUConfirmedService.CONFIRMED_SERVICE.CONFIRMED_COV_NOTIFICATION);
                        if (lastRequest is ReqTypeConfirmedRequest)
                        {
                            EndWait();
                            Diagnostic.Log("COV notification received, sending a simple ACK");
                            ((ReqTypeConfirmedRequest)lastRequest).RespondSimpleAck();
                        }
                        else
                        {
                            MarkDiagnosticFailed("tpde00867 - Did not receive COV notification from " + testObjectID);
                            testObject.RestoreProperties();
                            return false;
                        }
                    }
                    else
                    {
                        // CloneUnique gives the value to write. StartWait and the queue clearing
                        // come before the write, so the notification it triggers is not discarded.
                        BACnetDatatype datatype = newTestProperty.GetBACnetApplicationData();
                        BACnetDatatype clonedDatatype = datatype.CloneUnique();

                        Diagnostic.Log($"Writing a {Diagnostic.cm_ObjectPropertyValueWrite(testObject, PROPERTY_ID.PROP_PRESENT_VALUE, clonedDatatype)}");
                        waitTimeBase = StartWait("Waiting up to {0} seconds for a COV notification due to the change in PV", device.deviceParameters.notificationFailTime);
                        ClearIncomingPacketQueue();
                        testObject.WritePresentValue(clonedDatatype);
                        if (confirmedSubscription)
                        {
                            lastRequest = WaitForRequest(waitTimeBase, true, false, false, null, APDUConfirmedService.CONFIRMED_SERVICE.CONFIRMED_COV_NOTIFICATION);
                        }
                        else
                        {
                            lastRequest = WaitForRequest(waitTimeBase, true, false, false, null, null, APDUUnconfirmedService.UNCONFIRMED_SERVICE.UNCONFIRMED_COV_NOTIFICATION);
                        }
                        // The result is handled as in SetAndVerifyOOS: confirmed notifications are
                        // acknowledged, unconfirmed ones are accepted, and anything else fails
                        // with tpde00868.
                        if (lastRequest is ReqTypeConfirmedRequest)
                        {
                            EndWait();
                            Diagnostic.Log("COV notification received, sending a simple ACK");
                            ((ReqTypeConfirmedRequest)lastRequest).RespondSimpleAck();
                        }
                        else if (lastRequest is ReqTypeUnconfirmedRequest)
                        {
                            EndWait();
                            Diagnostic.Log("Unconfirmed COV notification received");
                        }
                        else
                        {
                            MarkDiagnosticFailed("tpde00868 - Did not receive COV notification from " + testObjectID);
                            testObject.RestoreProperties();
                            return false;
                        }
                    }

                    // write back the original value - necessary for analog input objects
                    if (!isManualDiagnostic)
                    {
                        // Writing back the baseline is itself a Present_Value change, so another
                        // notification is required. Its absence fails the diagnostic with
                        // tpde00869.
                        ClearIncomingPacketQueue();
                        Diagnostic.Log(Diagnostic.cm_WriteTextObjectPropertyValue("Writing back the original value", newTestProperty));
                        testObject.WritePresentValue(newTestProperty.GetBACnetApplicationData());
                        waitTimeBase = StartWait("Waiting up to {0} seconds for a COV notification", device.deviceParameters.notificationFailTime);
                        if (confirmedSubscription)
                        {
                            lastRequest = WaitForRequest(waitTimeBase, true, false, false, null, APDUConfirmedService.CONFIRMED_SERVICE.CONFIRMED_COV_NOTIFICATION);
                        }
                        else
                        {
                            lastRequest = WaitForRequest(waitTimeBase, true, false, false, null, null, APDUUnconfirmedService.UNCONFIRMED_SERVICE.UNCONFIRMED_COV_NOTIFICATION);
                        }
                        if (lastRequest is ReqTypeConfirmedRequest)
                        {
                            Diagnostic.Log("Confirmed COV notification received, sending a simple ACK");
                            EndWait();
                            ((ReqTypeConfirmedRequest)lastRequest).RespondSimpleAck();
                        }
                        else if (lastRequest is ReqTypeUnconfirmedRequest)
                        {
                            Diagnostic.Log("Unconfirmed COV notification received");
                            EndWait();
                        }
                        else
                        {
                            MarkDiagnosticFailed("tpde00869 - Did not receive COV notification from " + testObjectID);
                            testObject.RestoreProperties();
                            return false;
                        }
                    }
                }
            }
            // Out_Of_Service is true after the earlier step. In automatic mode it is written false
            // and then true again, and each write must bring a notification whose Out_Of_Service
            // flag matches the value written.
            if (requireStatusFlags)
            {
                // test with OOS changing to FALSE
                if (isManualDiagnostic)
                {
                    if (!WaitManualCOV("tpde01609", "Generate COV by setting OOS to FALSE", testObject)) return false;
                    if (!WaitManualCOV("tpde01610", "Generate COV by setting OOS to TRUE", testObject)) return false;
                }
                else
                {
                    Diagnostic.Log("This is the Status Flags test, let us make sure that they change when the OOS is set to FALSE");
                    if (!SetAndVerifyOOS("tpde01611", testObject, confirmedSubscription, false, out lastRequest))
                        return false;

                    Diagnostic.Log("And change OOS back again for the rest of this test");
                    if (!SetAndVerifyOOS("tpde01612", testObject, confirmedSubscription, true, out lastRequest))
                        return false;
                }
            }

            // just remove all packets - if anything were to come in from after the initial test procedure
            ClearIncomingPacketQueue();

            // The lifetime test lets the subscription expire by itself. Example: a lifetime of 32
            // seconds and 25000 ms elapsed give 32 - 25 + 10 = 17 seconds of sleep. The division
            // truncates to whole seconds.
            if (isLifetimeTest)
            {
                int sleepTimeRelative = (int)(lifetimeSeconds - EvaluationElapsedTimerCOV.ElapsedMilliseconds / 1000 + 10); // 10 seconds after it is supposed to have expired, just to make sure that we are meeting expectations
                Diagnostic.Log($"Waiting a further delay of {sleepTimeRelative} seconds.");
                Diagnostic.Sleep(sleepTimeRelative * 1000);
            }
            else
            {
                // Send Cancel Subcribe COV request as a result
                Diagnostic.Log("Cancel the COV notification");
                // The cancel uses the same object and process identifier as the subscription. Only
                // a RespTypeError reply counts as a failure here.
                invokeID = SendCOVcancelSubscription(testObjectID, processId);
                exchange = WaitForResponse(5000, true, false, false, invokeID);
                if (exchange is RespTypeError)
                {
                    MarkDiagnosticFailed("tpde00870 - Cancel Subscription Failed");
                    testObject.RestoreProperties();
                    return false;
                }
            }
            
            // Make sure there is no notification with the OOS changed to FALSE
            if (!isManualDiagnostic)
            {
                // With no subscription left, this write changes Out_Of_Service, which is true at
                // this point in automatic mode. A confirmed notification arriving within the wait
                // fails the diagnostic, and only a timeout passes.
                Diagnostic.Log("Set Out_of_Service to false (no COV subscription anymore, no notification expected");
                testObject.WriteProperty(PROPERTY_ID.PROP_OUT_OF_SERVICE, false);
                Diagnostic.Log($"    Waiting {notificationFailTime} seconds to confirm that there are no further COVs");
                lastRequest = WaitForRequest(notificationFailTime * 1000, true, false, false, null, APDUConfirmedService.CONFIRMED_SERVICE.CONFIRMED_COV_NOTIFICATION);
                if (!(lastRequest is ReqTypeTimeout))
                {
                    MarkDiagnosticFailed("tpde00871 - An unexpected COV Notification (or something): " + lastRequest);
                    testObject.RestoreProperties();
                    return false;
                }
            }

            // Cleanup
            testObject.RestoreProperties();

            // Reached only when every enabled phase passed, after the shelved properties have been
            // restored.
            MarkDiagnosticSuccess();
            return true;
        }
    }
}
