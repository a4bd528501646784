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
    /// The diagnostics host for the object model diagnostics: our channel on 127.0.0.1:47850, the stand-in 450001 on 47851
    /// </summary>
    public sealed class ObjectModelFixture : DiagnosticHost
    {
        public const uint StandIn = 450001;

        public ObjectModelFixture() : base("ObjectModelDiagnosticTests", 47850, StandIn, 47851, 450099)
        {
        }
    }

    /// <summary>
    /// Sharing the Loopback site collection with SiteAuditorTests makes xUnit run the two classes
    /// one after the other, not side by side, as both bind BACnet ports on loopback.
    /// </summary>
    [Collection("Loopback site")]
    public class ObjectModelDiagnosticTests : IClassFixture<ObjectModelFixture>
    {
        readonly ObjectModelFixture fx;

        public ObjectModelDiagnosticTests(ObjectModelFixture fx)
        {
            this.fx = fx;
        }

        /// <summary>
        /// Checks that d ended at the given notification level. A null reason skips the text check;
        /// otherwise one of the texts shown for d must contain it.
        /// </summary>
        void AssertEnded(Diagnostic d, Type level, string reason)
        {
            Assert.IsType(level, d.diagNotificationLevel);
            if (reason != null)
            {
                Assert.Contains(fx.Shown(d), t => t.Contains(reason));
            }
        }

        /// <summary>
        /// The text a diagnostic ends with when it stops at the login check; the tests below expect
        /// these diagnostics to end as Ignore.
        /// </summary>
        const string LoginCheck = "You need to be logged in";

        [Fact]
        public void ObjectModelChecksPassOnTheStandInsObjectListTypesAndProperties()
        {
            List<Diagnostic> diags = fx.Run(typeof(BITS_00242_Is_Object___List_consistent_with_Protocol___Object___Types___Supported),
                typeof(BITS_00241_Commandable_Object_Consistency_Tests), typeof(BC_7_3_2_18_2_MultiStateNumberOfStatesMatch),
                typeof(BITS_00212_Ensure_Optional_Properties_not_implemented_according_to_Property_List_respond_as_unknown), typeof(BC_7_1_2_Nonǂdocumented_Property_Test));
            Assert.All(diags, d => Assert.IsType<diagNotificationSuccess>(d.diagNotificationLevel));
        }

        [Fact]
        public void StatusFlagsReliabilityAndEventStateAgreeWhileOutOfServiceWritesStopAtTheLogin()
        {
            // In these tests each diags[i] is read as the result of the i-th type handed to Run.
            List<Diagnostic> diags = fx.Run(typeof(BITS_01110_Reliability_EventǂState_StatusǂFlags_Consistency),
                typeof(BC_7_3_1_1_Out_Of_Service_comma_Status_Flags_comma_and_Reliability_Tests));
            AssertEnded(diags[0], typeof(diagNotificationSuccess), null);
            AssertEnded(diags[1], typeof(diagNotificationIgnore), LoginCheck);
        }

        [Fact]
        public void CommandPrioritizationAndRelinquishDefaultStopAtTheLogin()
        {
            List<Diagnostic> diags = fx.Run(typeof(BC_7_3_1_3_B_Command_Prioritization_BO), typeof(BC_7_3_1_3_A_Command_Prioritization_AO),
                typeof(BC_7_3_1_2_A_Relinquish___Default_Test));
            Assert.All(diags, d => AssertEnded(d, typeof(diagNotificationIgnore), LoginCheck));
        }

        [Fact]
        public void ListManipulationStopsAtTheLogin()
        {
            List<Diagnostic> diags = fx.Run(typeof(BC_9_14_1_1_A_Adding_a_single_element_to_a_list_by_OID), typeof(BC_9_15_1_2_Removing_multiple_elements_from_a_list),
                typeof(BITS_00800_Removing_an_incorrect_Datatype_from_a_List));
            Assert.All(diags, d => AssertEnded(d, typeof(diagNotificationIgnore), LoginCheck));
        }

        [Fact]
        public void ReadRangeThatTheStandInRejectsPassesAndWithoutTrendLogsNothingIsTested()
        {
            List<Diagnostic> diags = fx.Run(typeof(BC_9_21_1_1_ReadRange_All_Items_in_the_List),
                typeof(BC_9_21_2_3_Attempting_to_ReadRange_a_nonǂArray_List_Property_with_an_Array_Index), typeof(BC_8_21_1_Reading_a_Range_of_Items_Using_Any_Valid_Range));
            // the stand-in answers ReadRange with Reject UNRECOGNIZED_SERVICE and does not claim the service: acceptable to 9.21
            AssertEnded(diags[0], typeof(diagNotificationSuccess), null);
            AssertEnded(diags[1], typeof(diagNotificationSuccess), null);
            // 8.21.1 returns unmarked when Protocol_Object_Types_Supported has no Trend Log
            AssertEnded(diags[2], typeof(diagNotificationNotTested), null);
        }

        [Fact]
        public void ScheduleAndCalendarDiagnosticsEndInTheirOwnChecks()
        {
            List<Diagnostic> diags = fx.Run(typeof(BC_7_3_2_23_3_2_Calendar_Entry_Date_Test), typeof(BC_7_3_2_8_3_Calendar_ǂ_WeekNDay),
                typeof(BITS_00701_Write_Weekly_Schedule), typeof(BITS_01600_Trendlog_Trigger_Consistency));
            AssertEnded(diags[0], typeof(diagNotificationIgnore), LoginCheck);
            AssertEnded(diags[1], typeof(diagNotificationIgnore), LoginCheck);
            AssertEnded(diags[2], typeof(diagNotificationIgnore), LoginCheck);
            AssertEnded(diags[3], typeof(diagNotificationSuccess), null);
        }

        [Fact]
        public void TimeSynchronizationIsIgnoredByADeviceThatDoesNotClaimIt()
        {
            Diagnostic d = fx.Run(typeof(BC_9_30_1_1_Time_Synch_ǂ_Local_Broadcast)).Single();
            AssertEnded(d, typeof(diagNotificationIgnore), "Device does not support Time Synchronization Service");
        }

        [Fact]
        public void DeviceCommunicationControlAndReinitializeStopAtTheLogin()
        {
            List<Diagnostic> diags = fx.Run(typeof(BC_9_24_1_1_A_Indefinite_Duration_Restored_by_DCC), typeof(BC_9_24_1_3_CommControlFiniteDuration),
                typeof(BC_9_27_1_3_A_Reǂinitialize_Warmstart_with_no_Password));
            Assert.All(diags, d => AssertEnded(d, typeof(diagNotificationIgnore), LoginCheck));
        }

        [Fact]
        public void PropertySanityDatatypeAndPropertyListChecksPassAndTheBIBBCheckWantsADeviceProfile()
        {
            List<Diagnostic> diags = fx.Run(typeof(BITS_00250_Property_Value_Sanity_Checks), typeof(BITS_00252_Validate_Datatype_of_each_Object_aposs_Properties),
                typeof(BC_7_1_X3_endRef_Verifying_PropertyǂList_against_the_EPICS), typeof(BITS_01500_Do_all_BIBBs_Exist_For_Device_Profile));
            AssertEnded(diags[0], typeof(diagNotificationSuccess), null);
            AssertEnded(diags[1], typeof(diagNotificationSuccess), null);
            AssertEnded(diags[2], typeof(diagNotificationSuccess), null);
            AssertEnded(diags[3], typeof(diagNotificationSkipping), "Device Profile");
        }

        [Fact]
        public void SanityLimitsDatatypesProfilesAndPropertyReferencesComeFromTheirTables()
        {
            // A Protocol_Version of 2 must be flagged by the sanity table as outrageous.
            BACnetProperty version = new BACnetProperty(PROPERTY_ID.PROP_PROTOCOL_VERSION, new BACnetDatatype[] { new BACnetDatatypeUnsigned(2) });
            Assert.True(version.hasSanityCheck);
            Assert.Equal(SANITY_CHECK.SANITY_CHECK_OUTRAGEOUS, version.SanityCheck(out string why));
            Assert.Equal(BACNET_APPLICATION_TAG.REAL, BACnetObject.ObjectPropertyDatatype(OBJECT_TYPE.OBJECT_ANALOG_INPUT, PROPERTY_ID.PROP_PRESENT_VALUE));
            BACnetProperty units = new BACnetProperty(PROPERTY_ID.PROP_UNITS, new BACnetDatatype[] { new BACnetDatatypeReal(1) });
            // The parent object is set first because the datatype expected for Units depends on
            // the object type; a Real does not match it.
            units.parentBACnetObject = new BACnetObject(new BACnetDatatypeObjectIdentifier(OBJECT_TYPE.OBJECT_ANALOG_INPUT, 1));
            Assert.False(units.ConfirmValidDatatype());

            // A B-ASC profile must execute WriteProperty and must not bring ReadPropertyMultiple
            // into the configured list.
            BACnetNodeParameters asc = new BACnetNodeParameters { BACnetProfile = new BACnetProfile(BACnetNodeProfiles.Profile.B_ASC) };
            List<BIBBservice> services = asc.MakeServicesConfiguredList(14);
            Assert.Contains(services, s => s.service == SERVICES_SUPPORTED.WRITE_PROPERTY && s.execute);
            Assert.DoesNotContain(services, s => s.service == SERVICES_SUPPORTED.READ_PROP_MULTIPLE);

            BACnetListOfObjectPropertyReferences list = new BACnetListOfObjectPropertyReferences();
            // The array index is null, so tag [2] is left out of the encoding below.
            list.listOfObjectPropertyReferences.Add(new BACnetDeviceObjectPropertyReference(new BACnetDatatypeObjectIdentifier(OBJECT_TYPE.OBJECT_DEVICE, ObjectModelFixture.StandIn),
                new BACnetObjectPropertyReference(new BACnetDatatypeObjectIdentifier(OBJECT_TYPE.OBJECT_ANALOG_INPUT, 1), PROPERTY_ID.PROP_PRESENT_VALUE, null)));
            BuildBufferBase b = new BuildBufferBase();
            list.Encode(b);
            // [0] AI 1, [1] Present_Value (85), [3] Device 450001 (0x0206DDD1)
            Assert.Equal(new byte[] { 0x0C, 0, 0, 0, 1, 0x19, 85, 0x3C, 0x02, 0x06, 0xDD, 0xD1 }, b.ToArray());
        }

        [Fact]
        public void PropertiesAnObjectMayHaveFollowClause12AndTheProtocolRevision()
        {
            // Each property is allowed on one object type and refused on another, as the per-type
            // property lists of clause 12 give them.
            Assert.True(BACnetObject.couldHaveProperty(OBJECT_TYPE.OBJECT_ANALOG_INPUT, PROPERTY_ID.COV_Increment));
            Assert.False(BACnetObject.couldHaveProperty(OBJECT_TYPE.OBJECT_BINARY_INPUT, PROPERTY_ID.COV_Increment));
            Assert.True(BACnetObject.couldHaveProperty(OBJECT_TYPE.OBJECT_PULSE_CONVERTER, PROPERTY_ID.COV_Period));
            Assert.False(BACnetObject.couldHaveProperty(OBJECT_TYPE.OBJECT_ANALOG_VALUE, PROPERTY_ID.COV_Period));
            Assert.True(BACnetObject.couldHaveProperty(OBJECT_TYPE.OBJECT_TRENDLOG, PROPERTY_ID.PROP_CLIENT_COV_INCREMENT));
            Assert.False(BACnetObject.couldHaveProperty(OBJECT_TYPE.OBJECT_ANALOG_INPUT, PROPERTY_ID.PROP_CLIENT_COV_INCREMENT));
            Assert.True(BACnetObject.couldHaveProperty(OBJECT_TYPE.OBJECT_ACCUMULATOR, PROPERTY_ID.PROP_LIMIT_ENABLE));
            Assert.False(BACnetObject.couldHaveProperty(OBJECT_TYPE.OBJECT_BINARY_VALUE, PROPERTY_ID.PROP_LIMIT_ENABLE));
            // Event_Detection_Enable came in at protocol revision 13
            Assert.False(BACnetObject.isPropertyPossible(OBJECT_TYPE.OBJECT_ANALOG_INPUT, PROPERTY_ID.PROP_EVENT_DETECTION_ENABLE, 12));
            Assert.True(BACnetObject.isPropertyPossible(OBJECT_TYPE.OBJECT_ANALOG_INPUT, PROPERTY_ID.PROP_EVENT_DETECTION_ENABLE, 13));
            BACnetObject bi = new BACnetObject(new BACnetDatatypeObjectIdentifier(OBJECT_TYPE.OBJECT_BINARY_INPUT, 1));
            // The instance form takes the object type from bi. Limit_Enable stays refused on a
            // Binary Input even at revision 14.
            Assert.False(bi.isPropertyPossible(PROPERTY_ID.PROP_LIMIT_ENABLE, 14));
            Assert.True(bi.isPropertyPossible(PROPERTY_ID.PROP_EVENT_DETECTION_ENABLE, 13));
        }

        static byte[] Encoded(BACnetDatatype value)
        {
            BuildBufferBase b = new BuildBufferBase();
            value.Encode(b);
            return b.ToArray();
        }

        static BACnetDatatype Decoded(byte[] bytes)
        {
            return BACnetDatatype.DecodeApplication(new BuildBufferBase(bytes, 0, bytes.Length));
        }

        [Fact]
        public void DatesAndTimesEncodeAsClause20AndComeBack()
        {
            // 2001-02-23 is a Friday: year - 1900, month, day, day of week
            BACnetDate date = new BACnetDate(2001, 2, 23);
            Assert.Equal(new byte[] { 0xA4, 101, 2, 23, 5 }, Encoded(date));
            Assert.Equal(date, Decoded(Encoded(date)));
            // A year of 255 is not offset by 1900 but kept as 0xFF. Day 255 and the day of week
            // likewise stay 255.
            Assert.Equal(new byte[] { 0xA4, 0xFF, 12, 255, 255 }, Encoded(new BACnetDate(255, 12, 255)));
            BACnetTime time = new BACnetTime(1, 2, 3, 4);
            Assert.Equal(new byte[] { 0xB4, 1, 2, 3, 4 }, Encoded(time));
            // Compared by content octets, not as objects, since the decode hands back a
            // BACnetDatatypeTime.
            Assert.Equal(time.ContentBytes(), ((BACnetDatatypeTime)Decoded(Encoded(time))).ContentBytes());
            // 01:02:03.04 plus 23 h 58 min is 25:00:03.04. That wraps past midnight to
            // 01:00:03.04, and the hundredths are kept.
            time.AddSeconds(3600 * 23 + 58 * 60);
            Assert.Equal(new byte[] { 1, 0, 3, 4 }, time.ContentBytes());
            BACnetDateTime dt = new BACnetDateTime(new DateTime(2016, 12, 14, 9, 30, 0));
            // 116 = 2016 - 1900, and 14 December 2016 is a Wednesday (3); the time 09:30:00.00
            // follows.
            Assert.Equal(new byte[] { 0xA4, 116, 12, 14, 3, 0xB4, 9, 30, 0, 0 }, Encoded(dt));
        }

        [Fact]
        public void WeekNDayIsAThreeOctetStringAndMatchesItsDays()
        {
            BACnetWeekNDay lastThursdayOfNovember = new BACnetWeekNDay(BACnetDate.Month.November, BACnetWeekNDay.WeekOfMonth.last_7_days, BACnetWeekNDay.DayOfWeek.Thursday);
            // Tag 6 with three octets: month 11, week code 6 for the last seven days, Thursday as
            // 4.
            Assert.Equal(new byte[] { 0x63, 11, 6, 4 }, Encoded(lastThursdayOfNovember));
            Assert.Equal(lastThursdayOfNovember, new BACnetWeekNDay(((BACnetDatatypeOctetString)Decoded(Encoded(lastThursdayOfNovember))).value));
            // 24 November 2016 is the last Thursday, falling in days 24 to 30; the 17th is a
            // Thursday outside the last seven days.
            Assert.True(lastThursdayOfNovember.Matches(new DateTime(2016, 11, 24)));
            Assert.False(lastThursdayOfNovember.Matches(new DateTime(2016, 11, 17)));
            BACnetWeekNDay anyOddMonthFirstWeek = new BACnetWeekNDay(BACnetDate.Month.odd, BACnetWeekNDay.WeekOfMonth.days_1_7, BACnetWeekNDay.DayOfWeek.any);
            // 5 March 2017 lies in days 1 to 7 of an odd month. April is even, so the 5th there
            // does not match.
            Assert.True(anyOddMonthFirstWeek.Matches(new DateTime(2017, 3, 5)));
            Assert.False(anyOddMonthFirstWeek.Matches(new DateTime(2017, 4, 5)));
        }

        [Fact]
        public void DateRangesAndCalendarEntriesCarryTheirChoiceTags()
        {
            BACnetDatatypeDateRange range = new BACnetDatatypeDateRange(new DateTime(2016, 12, 12), new DateTime(2016, 12, 19));
            // 12 and 19 December 2016 are both Mondays, hence day of week 1 in each date.
            Assert.Equal(new byte[] { 0xA4, 116, 12, 12, 1, 0xA4, 116, 12, 19, 1 }, Encoded(range));
            BACnetCalendarEntry[] entries =
            {
                new BACnetCalendarEntryDate(new BACnetDate(2016, 12, 14)),
                new BACnetCalendarEntryDateRange(range),
                new BACnetCalendarEntryWeekNDay(new BACnetWeekNDay(BACnetDate.Month.December, BACnetWeekNDay.WeekOfMonth.any, BACnetWeekNDay.DayOfWeek.Wednesday)),
            };
            // The choice is carried as a context tag. The date is tag 0 with four octets, and the
            // range sits between opening and closing tag 1. The WeekNDay is tag 2 with three
            // octets: December, any week as 255, Wednesday as 3.
            Assert.Equal(new byte[] { 0x0C, 116, 12, 14, 3 }, Encoded(entries[0]));
            Assert.Equal(new byte[] { 0x1E, 0xA4, 116, 12, 12, 1, 0xA4, 116, 12, 19, 1, 0x1F }, Encoded(entries[1]));
            Assert.Equal(new byte[] { 0x2B, 12, 255, 3 }, Encoded(entries[2]));
            BACnetPropertyDateList dateList = new BACnetPropertyDateList(entries);
            BuildBufferBase all = new BuildBufferBase();
            dateList.values.ForEach(e => e.Encode(all));
            BuildBufferBase back = new BuildBufferBase(all.ToArray(), 0, all.ToArray().Length);
            // Decode is called once per entry on the same buffer, so the entries must come back in
            // the order they were written.
            Assert.Equal(entries, entries.Select(e => BACnetCalendarEntry.Decode(back)).ToArray());
        }

        [Fact]
        public void APriorityArrayCommandsFromItsHighestSlotAndRelinquishesToTheDefault()
        {
            // A new array has all 16 slots empty, so no priority is active.
            BACnetPropertyPriorityArray pa = new BACnetPropertyPriorityArray();
            BACnetDatatype relinquishDefault = new BACnetDatatypeReal(0);
            Assert.Null(pa.ActivePriority);
            pa[8] = new BACnetDatatypeReal(21.5f);
            pa[16] = new BACnetDatatypeReal(5f);
            // The lowest-numbered filled slot commands, so 8 wins over 16.
            Assert.Equal(8, pa.ActivePriority);
            Assert.Equal(21.5f, ((BACnetDatatypeReal)pa.PresentValue(relinquishDefault)).value);
            BuildBufferBase b = new BuildBufferBase();
            pa.values.ForEach(v => v.Encode(b));
            byte[] bytes = b.ToArray();
            // slots 1-7 Null, slot 8 Real 21.5 (0x41AC0000), 9-15 Null, 16 Real 5.0 (0x40A00000)
            Assert.Equal(Enumerable.Repeat((byte)0, 7).Concat(new byte[] { 0x44, 0x41, 0xAC, 0, 0 }).Concat(Enumerable.Repeat((byte)0, 7))
                .Concat(new byte[] { 0x44, 0x40, 0xA0, 0, 0 }).ToArray(), bytes);
            BACnetPropertyPriorityArray back = new BACnetPropertyPriorityArray(BACnetDatatype.DecodeApplicationList(new BuildBufferBase(bytes, 0, bytes.Length), -1));
            // Null slots survive the round trip, so all 16 come back.
            Assert.Equal(16, back.values.Count);
            Assert.Equal(8, back.ActivePriority);
            // Emptying slot 8 hands control to the next filled slot, 16. With every slot empty,
            // the relinquish default itself, not a copy, is the present value.
            back[8] = null;
            Assert.Equal(16, back.ActivePriority);
            back[16] = null;
            Assert.Same(relinquishDefault, back.PresentValue(relinquishDefault));
        }
    }
}
