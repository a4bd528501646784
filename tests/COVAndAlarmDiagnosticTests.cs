using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using BACnetLibrary;
using BaseLibrary;
using Diagnostics;
using DiagnosticSupport;
using GUILibrary;
using Xunit;
using static BACnetLibrary.BACnetEnums;

namespace BACnet_Site_Auditor.Tests
{
    /// <summary>
    /// The diagnostics host for the change of value and alarm diagnostics: our channel on 127.0.0.1:47860, the stand-in 460001 on 47861
    /// </summary>
    public sealed class COVAndAlarmFixture : DiagnosticHost
    {
        public const uint StandIn = 460001;

        public COVAndAlarmFixture() : base("COVAndAlarmDiagnosticTests", 47860, StandIn, 47861, 460099)
        {
        }
    }

    [Collection("Loopback site")]
    public class COVAndAlarmDiagnosticTests : IClassFixture<COVAndAlarmFixture>
    {
        readonly COVAndAlarmFixture fx;

        public COVAndAlarmDiagnosticTests(COVAndAlarmFixture fx)
        {
            this.fx = fx;
        }

        /// <summary>
        /// This is the text shown when a diagnostic stops because it needs a login.
        /// </summary>
        const string LoginRefused = "You need to be logged in";

        /// <summary>
        /// With a null reason only the kind of ending is checked, not the text shown.
        /// </summary>
        void AssertEnded<T>(Diagnostic d, string reason)
        {
            Assert.IsType<T>(d.diagNotificationLevel);
            if (reason != null)
            {
                Assert.Contains(fx.Shown(d), t => t.Contains(reason));
            }
        }

        [Fact]
        public void COVSubscriptionDiagnosticsStopAtTheLoginAndTheActiveSubscriptionsCheckFails()
        {
            // The checks below index the result in the order the types are given to Run.
            List<Diagnostic> diags = fx.Run(typeof(BC_9_10_1_1_Register_for_Confirmed_COV_Notifications), typeof(BC_8_3_3_B_Unconfirmed_Change_of_Value_Notification_from_BO_Present_Value_Property),
                typeof(BITS_00500_Are_Active_COV_Subscriptions_for_Device_Object_consistent), typeof(BITS_00501_If_Subscribe___COV_allowed_comma_confirm_COV_related_Properties_exist));
            AssertEnded<diagNotificationIgnore>(diags[0], LoginRefused);
            AssertEnded<diagNotificationIgnore>(diags[1], LoginRefused);
            // SubscribeCOV is claimed but the Device object has no Active_COV_Subscriptions
            AssertEnded<diagNotificationFail>(diags[2], "Active_COV_Subscriptions property expected");
            // it depends on 9.10.1.1, which did not run
            AssertEnded<diagNotificationIgnore>(diags[3], "tpde01576");
        }

        [Fact]
        public void COVLifetimeAndCancelDiagnosticsStopAtTheLogin()
        {
            List<Diagnostic> diags = fx.Run(typeof(BC_9_10_1_7_A_COV_Finite_Lifetime_Subscription_BI_Present_Value), typeof(BC_9_10_1_4_Canceling_COV_Subscriptions));
            Assert.All(diags, d => AssertEnded<diagNotificationIgnore>(d, LoginRefused));
        }

        [Fact]
        public void EventInformationAndAlarmSummaryEndInTheirOwnIgnoreForADeviceWithoutAlarms()
        {
            List<Diagnostic> diags = fx.Run(typeof(BC_9_6_1_Alarm_Summary_with_No_Active_Alarms), typeof(BC_9_7_1_1_Enrollment_Summary_with_Zero_Summaries),
                typeof(BC_9_8_1_Event_Information_with_no_Active_Events), typeof(BITS_01002_Notification_Objects_Supported));
            AssertEnded<diagNotificationIgnore>(diags[0], "does not support the GET_ALARM_SUMMARY");
            AssertEnded<diagNotificationIgnore>(diags[1], "does not support the GET_ENROLLMENT_SUMMARY");
            AssertEnded<diagNotificationIgnore>(diags[2], LoginRefused);
            AssertEnded<diagNotificationIgnore>(diags[3], "Notification Class Objects are not supported");
        }

        [Fact]
        public void AcknowledgmentsTheDeviceDoesNotSupportAreRejectedAsTheDiagnosticsExpect()
        {
            List<Diagnostic> diags = fx.Run(typeof(BC_9_1_2_3_A_ACKnonExistingObject), typeof(BITS_01200_Ack_Wrong_Alarm),
                typeof(BC_9_1_1_1_A_Successful_Alarm_Acknowledgment_of_Confirmed_Event_Notifications_Using_the_Time_Form_AI_NOTIFY_ALARM));
            // the stand-in rejects AcknowledgeAlarm (unrecognized service)
            AssertEnded<diagNotificationIgnore>(diags[0], "Reject message appropriate");
            AssertEnded<diagNotificationSuccess>(diags[1], null);
            AssertEnded<diagNotificationIgnore>(diags[2], LoginRefused);
        }

        [Fact]
        public void OutOfRangeAlarmsAndUnsuccessfulAcknowledgmentsStopAtTheLogin()
        {
            List<Diagnostic> diags = fx.Run(typeof(BC_8_4_6_A_Intrinsic_Alarm_ǂ_Out_of_Range_ǂ_Confirmed), typeof(BC_8_5_6_D_Intrinsic_Alarm_ǂ_Out_of_Range_ǂ_IV_PIV_LAV_ǂ_Unconfirmed),
                typeof(BC_9_1_2_5_Unsuccessful_Alarm_Acknowledgment_of_Unconfirmed_Event_Notifications_Because_the__apos_Time_Stamp_apos__is_Too_Old),
                typeof(BC_9_1_2_7_Unsuccessful_Alarm_Acknowledgment_of_Unconfirmed_Event_Notifications_Because_the__apos_Event_State_Acknowledged_apos__is_Invalid));
            Assert.All(diags, d => AssertEnded<diagNotificationIgnore>(d, LoginRefused));
        }

        [Fact]
        public void RecipientListDiagnosticsStopAtTheLoginAndTheObjectTypesCheckPasses()
        {
            List<Diagnostic> diags = fx.Run(typeof(BC_7_3_2_21_3_5_Recipient___List_Property_Supports_Device_Identifier_Recipients),
                typeof(BC_7_3_2_21_3_X7_A_endRef_Recipient_List_non_dashnospace_volatility_test_comma_using_Write___Property), typeof(BITS_00023_ObjectTypesCheck),
                typeof(BITS_01504_Do_Services_Match_Device_Settings));
            AssertEnded<diagNotificationIgnore>(diags[0], LoginRefused);
            AssertEnded<diagNotificationIgnore>(diags[1], LoginRefused);
            // revision 14: 55 object types (after BITS_00004, which it depends on, has passed)
            AssertEnded<diagNotificationSuccess>(diags[2], null);
            AssertEnded<diagNotificationSkipping>(diags[3], "Device Settings have not been set up");
        }

        /// <summary>
        /// A confirmed SubscribeCOV to the stand-in's Analog Input: its ConfirmedCOVNotification decodes, with the present value and status
        /// flags, and is acknowledged; the cancellation is acknowledged too
        /// </summary>
        [Fact]
        public void ACOVNotificationFromTheStandInDecodesAndIsAcknowledged()
        {
            BACnetDevice dev = fx.standInNode.device;
            BACnetDatatypeObjectIdentifier ai = new BACnetDatatypeObjectIdentifier(OBJECT_TYPE.OBJECT_ANALOG_INPUT, 1);
            // The response and the notification are both awaited on this queue, so it is opened
            // before the subscribe is sent.
            using (PacketQueue queue = new PacketQueue(fx.manager, "COV notifications", null, dev))
            {
                BACnetOutPacket subscribe = new BACnetOutPacket(dev);
                subscribe.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.SUBSCRIBE_COV);
                subscribe.SetObjectID(ai);
                // 77 comes back as the subscriber process identifier in the notification, and it
                // names the subscription again in the cancel.
                subscribe.SetAckProcessID(77);
                subscribe.SetConfirmedNotifications(true);
                // The notification's timeRemaining is checked against these 120 s, allowing up to
                // 20 s to have passed.
                subscribe.SetLifetimeSeconds(120);
                byte invokeID = subscribe.EncodeAndSendConfirmedServicePacket();
                Assert.IsType<RespTypeSimpleAck>(queue.WaitForResponse(5000, invokeID));

                ReqType request = queue.WaitForRequest(5000, false, false, false, null, null, APDUConfirmedService.CONFIRMED_SERVICE.CONFIRMED_COV_NOTIFICATION);
                APDUconfirmedServiceRequestCOVnotification cov = Assert.IsType<APDUconfirmedServiceRequestCOVnotification>(request.bacnetInPacket.bacnetMessage);
                Assert.Equal(77u, cov.commonCOV.subscriberProcessIdentifier);
                Assert.Equal(COVAndAlarmFixture.StandIn, cov.commonCOV.initiatingDeviceIdentifier.objectInstance);
                Assert.Equal(ai, cov.commonCOV.monitoredObjectIdentifier);
                Assert.InRange(cov.commonCOV.timeRemaining, 100u, 120u);
                Assert.Equal(21.5f, Assert.IsType<BACnetDatatypeReal>(cov.commonCOV.presentValue).value);
                Assert.False(cov.commonCOV.statusFlags.inAlarm || cov.commonCOV.statusFlags.fault || cov.commonCOV.statusFlags.overridden || cov.commonCOV.statusFlags.outOfService);
                ((ReqTypeConfirmedRequest)request).RespondSimpleAck();

                // The notification was acknowledged just above. A SubscribeCOV with the same
                // process and object but no lifetime or confirmation flag is a cancellation.
                BACnetOutPacket cancel = new BACnetOutPacket(dev);
                cancel.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.SUBSCRIBE_COV);
                cancel.SetObjectID(ai);
                cancel.SetAckProcessID(77);
                invokeID = cancel.EncodeAndSendConfirmedServicePacket();
                Assert.IsType<RespTypeSimpleAck>(queue.WaitForResponse(5000, invokeID));
                // acknowledged: the stand-in does not send it again (within 3 s)
                Assert.IsType<ReqTypeTimeout>(queue.WaitForRequest(3000, true, false, false, null, null, APDUConfirmedService.CONFIRMED_SERVICE.CONFIRMED_COV_NOTIFICATION));
            }
        }

        /// <summary>
        /// A ConfirmedEventNotification with out-of-range values: the octets of clause 13.8 / 13.3 and back
        /// </summary>
        [Fact]
        public void AnEventNotificationEncodesAndDecodes()
        {
            EventParameters ep = new EventParameters
            {
                processIdentifier = 1,
                deviceID = new BACnetDatatypeObjectIdentifier(OBJECT_TYPE.OBJECT_DEVICE, 4),
                eventObjectID = new BACnetDatatypeObjectIdentifier(OBJECT_TYPE.OBJECT_ANALOG_INPUT, 2),
                timestamp = new BACnetTimeStampSequenceNumber(new BACnetDatatypeUnsigned(16)),
                notificationClass = 4,
                priority = 100,
                eventType = new BACnetEventTypeValue(EVENT_TYPE.OUT_OF_RANGE),
                notifyType = NOTIFY_TYPE.ALARM,
                ackRequired = true,
                fromState = new BACnetEventStateValue(EVENT_STATE.NORMAL),
                toState = new BACnetEventStateValue(EVENT_STATE.HIGH_LIMIT),
                eventValues = new BACnetNotificationParametersOutOfRange(80.1f, new BACnetStatusFlags(true, false, false, false), 1.0f, 80.0f),
            };
            APDUconfirmedServiceEventNotification en = new APDUconfirmedServiceEventNotification(ep) { invokeID = 16 };
            BuildBufferBase b = new BuildBufferBase();
            // Only the APDU is encoded, with no BVLC or NPDU in front of it, and
            // MessageTypeApp.Decode reads it back from those same bytes.
            en.Encode(b);
            byte[] expected =
            {
                0x00, 0x05, 0x10, 0x02,
                0x09, 0x01, 0x1C, 0x02, 0x00, 0x00, 0x04, 0x2C, 0x00, 0x00, 0x00, 0x02, 0x3E, 0x19, 0x10, 0x3F, 0x49, 0x04, 0x59, 0x64, 0x69, 0x05,
                0x89, 0x00, 0x99, 0x01, 0xA9, 0x00, 0xB9, 0x03,
                0xCE, 0x5E, 0x0C, 0x42, 0xA0, 0x33, 0x33, 0x1A, 0x04, 0x80, 0x2C, 0x3F, 0x80, 0x00, 0x00, 0x3C, 0x42, 0xA0, 0x00, 0x00, 0x5F, 0xCF,
            };
            // Comparing hex strings shows the whole differing sequence when the test fails.
            Assert.Equal(BitConverter.ToString(expected), BitConverter.ToString(b.ToArray()));

            APDUconfirmedServiceEventNotification back = Assert.IsType<APDUconfirmedServiceEventNotification>(MessageTypeApp.Decode(new BuildBufferBase(b.ToArray(), 0)));
            Assert.Equal(1u, back.processID);
            Assert.Equal(ep.eventObjectID, back.objectID);
            Assert.Equal(EVENT_TYPE.OUT_OF_RANGE, back.eParams.eventType.value);
            Assert.Equal(NOTIFY_TYPE.ALARM, back.eParams.notifyType);
            Assert.Equal(EVENT_STATE.HIGH_LIMIT, back.eParams.toState.enumeratedValue);
            Assert.Equal(true, back.eParams.ackRequired);
            BACnetNotificationParametersOutOfRange oor = Assert.IsType<BACnetNotificationParametersOutOfRange>(back.eParams.eventValues);
            Assert.Equal(80.1f, oor.exceedingValue);
            Assert.Equal(80.0f, oor.exceededLimit);
            Assert.True(oor.statusFlags.inAlarm);
            Assert.False(oor.statusFlags.fault);
            // The time stamp must compare by value, since it is a new object after decoding.
            Assert.Equal(ep.timestamp, back.eParams.timestamp);
        }

        /// <summary>
        /// A device whose clock is an hour ahead of ours (stand-in 460002 on 47862): once its clock is established, the
        /// alarm diagnostics take its time, not ours, for the time stamps they expect
        /// </summary>
        [Fact]
        public void TheDevicesClockIsTakenAsItsLocalDateAndTimeShowIt()
        {
            // This device runs an hour ahead of this machine.
            fx.devices.Start(460002, 47862, "Clock ahead", options: "--clockoffset 3600");
            try
            {
                BACnetDevice dev = fx.Discover(460002, 47862).device;
                // Until it is confirmed, realTimeClockTime follows our clock.
                Assert.InRange((dev.realTimeClockTime - DateTime.Now).TotalSeconds, -1, 1);
                dev.ConfirmRealTimeClockTimeEstablished();
                // After confirming, it carries the device's hour offset. The range 3598 to 3601 s
                // leaves room for the time the exchange takes.
                Assert.InRange((dev.realTimeClockTime - DateTime.Now).TotalSeconds, 3598, 3601);
            }
            finally
            {
                // It is stopped in finally so the extra device does not stay up for later tests in
                // the collection.
                fx.devices.Stop(460002);
            }
        }

        /// <summary>
        /// The three BACnetTimeStamp choices: their octets, decoded back, and compared with a time
        /// </summary>
        [Fact]
        public void TimeStampsEncodeEachChoiceAndCompareWithATime()
        {
            DateTime t = new DateTime(2026, 12, 10, 13, 45, 30, 500);
            BACnetTimeStampChoice[] stamps =
            {
                new BACnetTimeStampTime(t), new BACnetTimeStampSequenceNumber(new BACnetDatatypeUnsigned(300)), new BACnetTimeStampDateTime(new BACnetDateTime(t)),
            };
            string[] expected = { "0C-0D-2D-1E-32", "1A-01-2C", "2E-A4-7E-0C-0A-04-B4-0D-2D-1E-32-2F" };
            for (int i = 0; i < stamps.Length; i++)
            {
                BuildBufferBase b = new BuildBufferBase();
                stamps[i].Encode(b);
                Assert.Equal(expected[i], BitConverter.ToString(b.ToArray()));
                BACnetTimeStampChoice back = BACnetTimeStampChoice.Decode(new BuildBufferBase(b.ToArray(), 0));
                Assert.IsType(stamps[i].GetType(), back);
                // Assert.Equal needs each choice to compare by value with its decoded copy.
                Assert.Equal(stamps[i], back);
            }
            BACnetDateTime near = new BACnetDateTime(t.AddSeconds(3));
            BACnetDateTime far = new BACnetDateTime(t.AddMinutes(2));
            // 3 s apart is within 5 s; 2 min apart is outside both 5 s and 60 s.
            Assert.True(stamps[0].WithinRange(near, 5));
            Assert.False(stamps[0].WithinRange(far, 5));
            Assert.True(stamps[2].WithinRange(near, 5));
            Assert.False(stamps[2].WithinRange(far, 60));
            // A sequence-number stamp holds no time, so it counts as within range only when the
            // third argument is true.
            Assert.False(stamps[1].WithinRange(near, 5));
            Assert.True(stamps[1].WithinRange(near, 5, true));
        }
    }
}
