using System;
using System.Collections.Generic;
using System.Linq;
using BaseLibrary;
using static BACnetLibrary.BACnetEnums;

// What the object-model diagnostics rest on: dates and times, week-n-day, date ranges, calendar
// entries, schedules, priority arrays, reliability and list properties (clause 21 encodings).
namespace BACnetLibrary
{
    /// <summary>
    /// A Date with the constructors the diagnostics use: (year, month, day), a DateTime, or a wildcard (255) part
    /// </summary>
    public class BACnetDate : BACnetDatatypeDate
    {
        /// <summary>
        /// Month values with the odd / even / unspecified specials (clause 21, Date); yYYYY_Mon names a month for readability
        /// </summary>
        public enum Month
        {
            January = 1, February = 2, March = 3, April = 4, May = 5, June = 6, July = 7, August = 8, September = 9, October = 10,
            November = 11, December = 12, odd = 13, even = 14, unspecified = 255,
            /// <summary>
            /// This shares the value 11 with November, so Enum.ToString may return either name for
            /// 11.
            /// </summary>
            y2016_Nov = 11,
        }

        public BACnetDate(DateTime dt) : base(dt)
        {
        }

        /// <summary>
        /// year 1900..2154 or 255; month and day 255 = any; the day of week follows from a full date, else 255
        /// </summary>
        public BACnetDate(int year, int month, int day) : base(DateTime.MinValue)
        {
            // Nothing is range-checked here. Month and day are cast to byte, so for example 256
            // becomes 0.
            this.year = year;
            this.month = (byte)month;
            this.day = (byte)day;
            dayOfWeek = 255;
            // The year and month tests must come before DateTime.DaysInMonth, which throws for a
            // month outside 1..12. The && short-circuit keeps that order.
            if (year >= 1900 && year <= 2154 && month >= 1 && month <= 12 && day >= 1 && day <= DateTime.DaysInMonth(year, month))
            {
                DayOfWeek dow = new DateTime(year, month, day).DayOfWeek;
                // .NET counts Sunday as 0, but this field uses Monday = 1 .. Sunday = 7, so Sunday
                // is remapped to 7.
                dayOfWeek = (byte)(dow == DayOfWeek.Sunday ? 7 : (int)dow);
            }
        }

        public BACnetDate(byte[] content) : base(content)
        {
        }

        public static BACnetDate Today
        {
            get { return new BACnetDate(DateTime.Now); }
        }

        /// <summary>
        /// The date as a DateTime (midnight); a wildcard part gives null
        /// </summary>
        public DateTime? ToDateTime()
        {
            // Month 13 or 14 (odd/even), a wildcard year, or a day of 0 or above 31 all give null.
            if (year == 255 || month < 1 || month > 12 || day < 1 || day > 31) return null;
            // A day past the month's end is clamped, so February 31 in a non-leap year becomes
            // February 28.
            return new DateTime(year, month, Math.Min(day, DateTime.DaysInMonth(year, month)));
        }
    }

    /// <summary>
    /// A Time with the constructors the diagnostics use: (hour, minute, second, hundredths) or a DateTime
    /// </summary>
    public partial class BACnetTime : BACnetDatatypeTime
    {
        public BACnetTime(DateTime dt) : base(dt)
        {
        }

        public BACnetTime(int hour, int minute, int second, int hundredths) : base(DateTime.MinValue)
        {
            this.hour = (byte)hour;
            this.minute = (byte)minute;
            this.second = (byte)second;
            this.hundredths = (byte)hundredths;
        }

        public static BACnetTime Now
        {
            get { return new BACnetTime(DateTime.Now); }
        }
    }

    /// <summary>
    /// BACnetDateTime: SEQUENCE { Date, Time }, both application tagged
    /// </summary>
    public class BACnetDateTime : BACnetDatatype
    {
        public BACnetDatatypeDate date;
        public BACnetDatatypeTime time;

        public BACnetDateTime(BACnetDatatypeDate date, BACnetDatatypeTime time)
        {
            this.date = date;
            this.time = time;
        }

        public BACnetDateTime(DateTime dt) : this(new BACnetDate(dt), new BACnetTime(dt))
        {
        }

        public override BACNET_APPLICATION_TAG applicationTag
        {
            get { return BACNET_APPLICATION_TAG.DATE; }
        }

        public override byte[] ContentBytes()
        {
            BuildBufferBase b = new BuildBufferBase();
            Encode(b);
            return b.ToArray();
        }

        public override void Encode(BuildBufferBase bbuf)
        {
            date.Encode(bbuf);
            time.Encode(bbuf);
        }

        public override void EncodeContext(BuildBufferBase bbuf, int tagNumber)
        {
            // The two application-tagged values are wrapped in an opening/closing pair under
            // tagNumber; they are not written as a single context tag.
            BACnetTag.EncodeOpening(bbuf, tagNumber);
            Encode(bbuf);
            BACnetTag.EncodeClosing(bbuf, tagNumber);
        }

        public BACnetDateTime AddSeconds(double seconds)
        {
            // A date of another subclass is rebuilt from its content bytes so it can be turned
            // into a DateTime.
            DateTime? d = date is BACnetDate bd ? bd.ToDateTime() : new BACnetDate(date.ContentBytes()).ToDateTime();
            // A date that gives null falls back to today's local date. Hundredths become
            // milliseconds, so 10:30:15.50 adds 500 ms after 10 h, 30 min and 15 s.
            DateTime dt = (d ?? DateTime.Today).AddHours(time.hour).AddMinutes(time.minute).AddSeconds(time.second).AddMilliseconds(time.hundredths * 10);
            return new BACnetDateTime(dt.AddSeconds(seconds));
        }

        public override string ToString()
        {
            return date + " " + time;
        }
    }

    /// <summary>
    /// BACnetWeekNDay: an Octet String of 3 octets, month (1..14, 255), week of month (1..6, 255), day of week (1..7, 255)
    /// </summary>
    public class BACnetWeekNDay : BACnetDatatype
    {
        public enum WeekOfMonth
        {
            days_1_7 = 1, days_8_14 = 2, days_15_21 = 3, days_22_28 = 4, days_29_31 = 5, last_7_days = 6, any = 255,
        }

        public enum DayOfWeek
        {
            Monday = 1, Tuesday = 2, Wednesday = 3, Thursday = 4, Friday = 5, Saturday = 6, Sunday = 7, any = 255,
        }

        public byte month;
        public byte weekOfMonth;
        public byte dayOfWeek;

        public BACnetWeekNDay(BACnetDate.Month month, WeekOfMonth weekOfMonth, DayOfWeek dayOfWeek)
        {
            this.month = (byte)month;
            this.weekOfMonth = (byte)weekOfMonth;
            this.dayOfWeek = (byte)dayOfWeek;
        }

        public BACnetWeekNDay(BACnetDate.Month month, WeekOfMonth weekOfMonth, DAYS_OF_WEEK dayOfWeek) : this(month, weekOfMonth, (DayOfWeek)dayOfWeek)
        {
        }

        public BACnetWeekNDay(byte[] content)
        {
            // The content must be exactly the three octets month, week and day; any other length
            // throws m2990.
            if (content.Length != 3)
            {
                throw new ProtocolException("m2990 - WeekNDay of length " + content.Length, null, ProtocolException.ExceptionType.Invalid);
            }
            month = content[0];
            weekOfMonth = content[1];
            dayOfWeek = content[2];
        }

        public override BACNET_APPLICATION_TAG applicationTag
        {
            get { return BACNET_APPLICATION_TAG.OCTET_STRING; }
        }

        public override byte[] ContentBytes()
        {
            return new byte[] { month, weekOfMonth, dayOfWeek };
        }

        /// <summary>
        /// Whether the date falls on this week-n-day (clause 12.9.7)
        /// </summary>
        public bool Matches(DateTime d)
        {
            // 13 matches odd months and 14 matches even months. For example, 13 matches March
            // because 3 % 2 == 1.
            bool monthOK = month == 255 || month == d.Month || (month == 13 && d.Month % 2 == 1) || (month == 14 && d.Month % 2 == 0);
            // Weeks 1..5 count 7-day blocks from the 1st: day 29 gives 28 / 7 + 1 = 5. Week 6 is
            // the last seven days of the month, which are days 24..30 in a 30-day month, so it
            // overlaps weeks 4 and 5.
            bool weekOK = weekOfMonth == 255 || (weekOfMonth >= 1 && weekOfMonth <= 5 && (d.Day - 1) / 7 + 1 == weekOfMonth)
                || (weekOfMonth == 6 && d.Day > DateTime.DaysInMonth(d.Year, d.Month) - 7);
            // This maps .NET's Sunday = 0 onto 7 to match the dayOfWeek field.
            int dow = d.DayOfWeek == System.DayOfWeek.Sunday ? 7 : (int)d.DayOfWeek;
            return monthOK && weekOK && (dayOfWeek == 255 || dayOfWeek == dow);
        }

        public override bool Equals(object obj)
        {
            BACnetWeekNDay o = obj as BACnetWeekNDay;
            return o != null && o.month == month && o.weekOfMonth == weekOfMonth && o.dayOfWeek == dayOfWeek;
        }

        public override int GetHashCode()
        {
            // Each field is one byte shifted into its own octet, so different triples never share
            // a hash.
            return (month << 16) ^ (weekOfMonth << 8) ^ dayOfWeek;
        }

        public override string ToString()
        {
            return string.Format("({0},{1},{2})", month, weekOfMonth, dayOfWeek);
        }
    }

    /// <summary>
    /// BACnetDateRange: SEQUENCE { startDate Date, endDate Date }, both application tagged
    /// </summary>
    public class BACnetDatatypeDateRange : BACnetDatatype
    {
        public BACnetDatatypeDate startDate;
        public BACnetDatatypeDate endDate;

        public BACnetDatatypeDateRange(BACnetDatatypeDate startDate, BACnetDatatypeDate endDate)
        {
            this.startDate = startDate;
            this.endDate = endDate;
        }

        public BACnetDatatypeDateRange(DateTime start, DateTime end) : this(new BACnetDate(start), new BACnetDate(end))
        {
        }

        /// <summary>
        /// Decodes the two application-tagged dates at bbuf.ptr
        /// </summary>
        public static BACnetDatatypeDateRange Decode(BuildBufferBase bbuf)
        {
            // Both values are decoded before the check, so bbuf.ptr moves past two values even
            // when the first is not a date.
            BACnetDatatypeDate start = BACnetDatatype.DecodeApplication(bbuf) as BACnetDatatypeDate;
            BACnetDatatypeDate end = BACnetDatatype.DecodeApplication(bbuf) as BACnetDatatypeDate;
            if (start == null || end == null)
            {
                throw new ProtocolException("m2991 - a date range needs two dates", null, ProtocolException.ExceptionType.Invalid);
            }
            return new BACnetDatatypeDateRange(start, end);
        }

        public override BACNET_APPLICATION_TAG applicationTag
        {
            get { return BACNET_APPLICATION_TAG.DATE; }
        }

        public override byte[] ContentBytes()
        {
            BuildBufferBase b = new BuildBufferBase();
            Encode(b);
            return b.ToArray();
        }

        public override void Encode(BuildBufferBase bbuf)
        {
            startDate.Encode(bbuf);
            endDate.Encode(bbuf);
        }

        public override void EncodeContext(BuildBufferBase bbuf, int tagNumber)
        {
            BACnetTag.EncodeOpening(bbuf, tagNumber);
            Encode(bbuf);
            BACnetTag.EncodeClosing(bbuf, tagNumber);
        }

        public override bool Equals(object obj)
        {
            BACnetDatatypeDateRange o = obj as BACnetDatatypeDateRange;
            return o != null && startDate.Equals(o.startDate) && endDate.Equals(o.endDate);
        }

        public override int GetHashCode()
        {
            // The start and end hashes are weighted differently, so a range and its reverse
            // usually hash apart.
            return startDate.GetHashCode() ^ (endDate.GetHashCode() * 31);
        }

        public override string ToString()
        {
            return startDate + ".." + endDate;
        }
    }

    /// <summary>
    /// BACnetCalendarEntry: CHOICE { date [0] Date, dateRange [1] BACnetDateRange, weekNDay [2] BACnetWeekNDay }
    /// </summary>
    public class BACnetCalendarEntry : BACnetDatatype
    {
        public BACnetDatatype entry;

        public BACnetCalendarEntry(BACnetDatatype entry)
        {
            // A null entry fails this test too, and its name prints as empty because of the ?.
            // operator.
            if (!(entry is BACnetDatatypeDate || entry is BACnetDatatypeDateRange || entry is BACnetWeekNDay))
            {
                throw new ProgrammingException("m2992 - a calendar entry is a date, a date range or a week-n-day, not " + entry?.GetType().Name);
            }
            this.entry = entry;
        }

        public int choice
        {
            // The choice numbers 0, 1 and 2 double as context tag numbers. Choice 2 is only
            // reached by elimination, which holds because the constructor admits just these three
            // kinds.
            get { return entry is BACnetDatatypeDate ? 0 : entry is BACnetDatatypeDateRange ? 1 : 2; }
        }

        public override BACNET_APPLICATION_TAG applicationTag
        {
            get { return entry.applicationTag; }
        }

        public override byte[] ContentBytes()
        {
            BuildBufferBase b = new BuildBufferBase();
            Encode(b);
            return b.ToArray();
        }

        public override void Encode(BuildBufferBase bbuf)
        {
            // The date range's own EncodeContext adds the opening and closing tag 1 itself.
            entry.EncodeContext(bbuf, choice);
        }

        /// <summary>
        /// Decodes one entry at bbuf.ptr
        /// </summary>
        public static BACnetCalendarEntry Decode(BuildBufferBase bbuf)
        {
            BACnetTag tag = BACnetTag.Decode(bbuf);
            // Only a date range is constructed. Choices 0 and 2 are primitive, and their length
            // comes from the tag.
            if (tag.tagNumber == 1 && tag.isOpening)
            {
                BACnetDatatypeDateRange range = BACnetDatatypeDateRange.Decode(bbuf);
                BACnetTag.ExpectClosing(bbuf, 1);
                return new BACnetCalendarEntry(range);
            }
            // The content is consumed before the choice is checked, so for an unknown choice
            // bbuf.ptr is already past its bytes when m2993 is thrown.
            byte[] content = BACnetTag.GetBytes(bbuf, (int)tag.lengthValueType);
            if (tag.tagNumber == 0)
            {
                return new BACnetCalendarEntry(new BACnetDate(content));
            }
            if (tag.tagNumber == 2)
            {
                return new BACnetCalendarEntry(new BACnetWeekNDay(content));
            }
            throw new ProtocolException("m2993 - calendar entry choice " + tag.tagNumber, null, ProtocolException.ExceptionType.Invalid);
        }

        public override bool Equals(object obj)
        {
            BACnetCalendarEntry o = obj as BACnetCalendarEntry;
            return o != null && entry.Equals(o.entry);
        }

        public override int GetHashCode()
        {
            return entry.GetHashCode();
        }

        public override string ToString()
        {
            return entry.ToString();
        }
    }

    /// <summary>
    /// BACnetTimeValue: SEQUENCE { time Time, value ABSTRACT-SYNTAX.&amp;Type (primitive) }
    /// </summary>
    public class BACnetTimeValue : BACnetDatatype
    {
        public BACnetDatatypeTime time;
        public BACnetDatatype value;

        public BACnetTimeValue(BACnetDatatypeTime time, BACnetDatatype value)
        {
            this.time = time;
            this.value = value;
        }

        public override BACNET_APPLICATION_TAG applicationTag
        {
            get { return BACNET_APPLICATION_TAG.TIME; }
        }

        public override byte[] ContentBytes()
        {
            BuildBufferBase b = new BuildBufferBase();
            Encode(b);
            return b.ToArray();
        }

        public override void Encode(BuildBufferBase bbuf)
        {
            time.Encode(bbuf);
            value.Encode(bbuf);
        }

        public override string ToString()
        {
            return time + "=" + value;
        }
    }

    /// <summary>
    /// BACnetDailySchedule: SEQUENCE { day-schedule [0] SEQUENCE OF BACnetTimeValue }
    /// </summary>
    public class BACnetDailySchedule : BACnetDatatype
    {
        public List<BACnetTimeValue> values = new List<BACnetTimeValue>();

        public override BACNET_APPLICATION_TAG applicationTag
        {
            get { return BACNET_APPLICATION_TAG.TIME; }
        }

        public override byte[] ContentBytes()
        {
            BuildBufferBase b = new BuildBufferBase();
            Encode(b);
            return b.ToArray();
        }

        public override void Encode(BuildBufferBase bbuf)
        {
            // An empty day still writes the opening and closing tag 0 with nothing between them.
            BACnetTag.EncodeOpening(bbuf, 0);
            foreach (BACnetTimeValue tv in values)
            {
                tv.Encode(bbuf);
            }
            BACnetTag.EncodeClosing(bbuf, 0);
        }

        public override string ToString()
        {
            return "[" + string.Join(", ", values) + "]";
        }
    }

    /// <summary>
    /// Reliability (clause 12): the value of a Reliability property
    /// </summary>
    public class BACnetPropertyReliability : BACnetPropertyWithSingleValue
    {
        public enum RELIABILITY
        {
            RELIABLE_NO_FAULT_DETECTED = 0,
            RELIABILITY_NO_SENSOR = 1,
            RELIABILITY_OVER_RANGE = 2,
            RELIABILITY_UNDER_RANGE = 3,
            RELIABILITY_OPEN_LOOP = 4,
            RELIABILITY_SHORTED_LOOP = 5,
            RELIABILITY_NO_OUTPUT = 6,
            RELIABILITY_UNRELIABLE_OTHER = 7,
            RELIABILITY_PROCESS_ERROR = 8,
            RELIABILITY_MULTI_STATE_FAULT = 9,
            RELIABILITY_CONFIGURATION_ERROR = 10,
            /// <summary>
            /// The enum has no member for 11. Casting 11 gives an unnamed value.
            /// </summary>
            RELIABILITY_COMMUNICATION_FAILURE = 12,
            RELIABILITY_MEMBER_FAULT = 13,
            /// <summary>
            /// These aliases share their values with the longer names, so Enum.ToString may return
            /// either name.
            /// </summary>
            NO_FAULT_DETECTED = RELIABLE_NO_FAULT_DETECTED,
            NO_SENSOR = RELIABILITY_NO_SENSOR,
            OVER_RANGE = RELIABILITY_OVER_RANGE,
            UNDER_RANGE = RELIABILITY_UNDER_RANGE,
            OPEN_LOOP = RELIABILITY_OPEN_LOOP,
            SHORTED_LOOP = RELIABILITY_SHORTED_LOOP,
            NO_OUTPUT = RELIABILITY_NO_OUTPUT,
            UNRELIABLE_OTHER = RELIABILITY_UNRELIABLE_OTHER,
        }

        public BACnetPropertyReliability(RELIABILITY value) : base(PROPERTY_ID.PROP_RELIABILITY, new BACnetDatatypeEnumerated((uint)value))
        {
        }

        public BACnetPropertyReliability(BACnetDatatype value) : base(PROPERTY_ID.PROP_RELIABILITY, value)
        {
        }

        public RELIABILITY Value
        {
            // A property with no value reads as 0, which is NO_FAULT_DETECTED.
            get { return (RELIABILITY)(GetBACnetApplicationData()?.ToUInt() ?? 0); }
        }
    }

    /// <summary>
    /// A property whose value is a BACnetLIST (recipient lists, date lists, object property references, log buffers ...)
    /// </summary>
    public partial class BACnetPropertyTypeList : BACnetProperty
    {
        public BACnetPropertyTypeList(PROPERTY_ID propertyID, IEnumerable<BACnetDatatype> values) : base(propertyID, values)
        {
        }

        public BACnetPropertyTypeList(PROPERTY_ID propertyID) : base(propertyID)
        {
        }

        public override object Clone()
        {
            // MemberwiseClone would share one list between the copy and the original. Giving the
            // copy its own list keeps adds and removes apart, although the items themselves are
            // still shared.
            BACnetPropertyTypeList copy = (BACnetPropertyTypeList)MemberwiseClone();
            copy.values = new List<BACnetDatatype>(values);
            return copy;
        }
    }

    /// <summary>
    /// Date_List of a Calendar object: a list of BACnetCalendarEntry
    /// </summary>
    public partial class BACnetPropertyDateList : BACnetPropertyTypeList
    {
        public BACnetPropertyDateList() : base(PROPERTY_ID.PROP_DATE_LIST)
        {
        }

        public BACnetPropertyDateList(IEnumerable<BACnetDatatype> values) : base(PROPERTY_ID.PROP_DATE_LIST, values)
        {
        }
    }

    /// <summary>
    /// Priority_Array: 16 slots of a commandable object, each Null (relinquished) or a value; slot n is index n
    /// </summary>
    public class BACnetPropertyPriorityArray : BACnetPropertyTypeArray
    {
        public BACnetPropertyPriorityArray(IEnumerable<BACnetDatatype> values) : base(PROPERTY_ID.PROP_PRIORITY_ARRAY, values)
        {
        }

        /// <summary>
        /// A new array starts with all 16 slots relinquished.
        /// </summary>
        public BACnetPropertyPriorityArray() : this(Enumerable.Range(0, 16).Select(i => (BACnetDatatype)new BACnetDatatypeNull()))
        {
        }

        /// <summary>
        /// The value at priority 1..16, null when relinquished
        /// </summary>
        public BACnetDatatype this[int priority]
        {
            get
            {
                // Priority is 1-based: priority 1 is values[0] and priority 16 is values[15].
                BACnetDatatype v = values[priority - 1];
                return v is BACnetDatatypeNull ? null : v;
            }
            set
            {
                // Assigning null stores a Null, which relinquishes that slot.
                values[priority - 1] = value ?? new BACnetDatatypeNull();
            }
        }

        /// <summary>
        /// The highest priority (lowest number) that holds a value, or null if all are relinquished
        /// </summary>
        public int? ActivePriority
        {
            get
            {
                // The loop runs up to values.Count, not a fixed 16. The first non-Null slot wins.
                for (int p = 1; p <= values.Count; p++)
                {
                    if (!(values[p - 1] is BACnetDatatypeNull)) return p;
                }
                return null;
            }
        }

        /// <summary>
        /// The present value that this array and the relinquish default command (clause 19.2)
        /// </summary>
        public BACnetDatatype PresentValue(BACnetDatatype relinquishDefault)
        {
            int? p = ActivePriority;
            // With values only at priorities 8 and 16, the value at 8 is returned. If every slot
            // is relinquished, relinquishDefault is returned.
            return p == null ? relinquishDefault : values[p.Value - 1];
        }
    }

    /// <summary>
    /// Static helpers some diagnostics import with 'using static BACnetLibrary.BACnetMisc'
    /// </summary>
    public static class BACnetMisc
    {
    }
}

namespace BACnetLibrary
{
    /// <summary>
    /// Unsigned, as the command prioritization diagnostics spell it
    /// </summary>
    public class BACnetDatatypeUnsignedInt : BACnetDatatypeUnsigned
    {
        public BACnetDatatypeUnsignedInt(ulong value) : base(value)
        {
        }

        /// <summary>
        /// A negative int wraps when cast, so -1 becomes 18446744073709551615.
        /// </summary>
        public BACnetDatatypeUnsignedInt(int value) : base((ulong)value)
        {
        }
    }
}

namespace BACnetLibrary
{
    /// <summary>
    /// BACnetWeeklySchedule as one value: the 7 daily schedules, Monday first (Weekly_Schedule written whole)
    /// </summary>
    public class BACnetWeeklySchedule : BACnetDatatype
    {
        /// <summary>
        /// The schedule starts as seven empty daily schedules.
        /// </summary>
        public List<BACnetDatatype> values = Enumerable.Range(0, 7).Select(i => (BACnetDatatype)new BACnetDailySchedule()).ToList();

        public override BACNET_APPLICATION_TAG applicationTag
        {
            get { return BACNET_APPLICATION_TAG.TIME; }
        }

        public override byte[] ContentBytes()
        {
            BuildBufferBase b = new BuildBufferBase();
            Encode(b);
            return b.ToArray();
        }

        public override void Encode(BuildBufferBase bbuf)
        {
            // There is no outer tag. Each day writes its own tag-0 pair, so an empty week gives
            // seven empty pairs.
            foreach (BACnetDatatype day in values)
            {
                day.Encode(bbuf);
            }
        }

        public override string ToString()
        {
            return string.Join(" ", values);
        }
    }

    /// <summary>
    /// Weekly_Schedule: a BACnetARRAY[7] of BACnetDailySchedule, Monday first
    /// </summary>
    public class BACnetPropertyWeeklySchedule : BACnetPropertyTypeArray
    {
        public BACnetPropertyWeeklySchedule() : base(PROPERTY_ID.PROP_WEEKLY_SCHEDULE, Enumerable.Range(0, 7).Select(i => (BACnetDatatype)new BACnetDailySchedule()))
        {
        }
    }

    /// <summary>
    /// Effective_Period of a Schedule: a BACnetDateRange
    /// </summary>
    public class BACnetPropertyEffectivePeriod : BACnetPropertyWithSingleValue
    {
        public BACnetPropertyEffectivePeriod(DateTime start, DateTime end) : base(PROPERTY_ID.PROP_EFFECTIVE_PERIOD, new BACnetDatatypeDateRange(start, end))
        {
        }
    }

    public class BACnetCalendarEntryDate : BACnetCalendarEntry
    {
        public BACnetCalendarEntryDate(BACnetDatatypeDate date) : base(date)
        {
        }
    }

    public class BACnetCalendarEntryDateRange : BACnetCalendarEntry
    {
        public BACnetCalendarEntryDateRange(BACnetDatatypeDateRange range) : base(range)
        {
        }
    }

    public class BACnetCalendarEntryWeekNDay : BACnetCalendarEntry
    {
        public BACnetCalendarEntryWeekNDay(BACnetWeekNDay weekNDay) : base(weekNDay)
        {
        }
    }

    public partial class BACnetPropertyDateList
    {
        /// <summary>
        /// The list becomes this one entry
        /// </summary>
        public void SetValue(BACnetCalendarEntry entry)
        {
            // Replaces the whole list, so any earlier entries are dropped.
            values = new List<BACnetDatatype> { entry };
        }
    }

    public partial class BACnetPropertyTypeList
    {
        /// <summary>
        /// A new item for the list that equals none of its items: a copy of the first made unique, or a BACnetDestination to us
        /// </summary>
        public BACnetDatatype MakeUniqueItem()
        {
            // The template is the first BACnetDestination in the list. If there is none, a fixed
            // device recipient with process 1 is used instead.
            BACnetDestination first = values.OfType<BACnetDestination>().FirstOrDefault();
            BACnetDestination item = first != null
                ? new BACnetDestination(first.recipient, first.processIdentifier, first.issueConfirmedNotifications)
                : new BACnetDestination(new BACnetRecipient(new BACnetDatatypeObjectIdentifier(OBJECT_TYPE.OBJECT_DEVICE, 4194302, false)), 1, false);
            // The new item is only made to differ from the list; it is not added to it.
            item.MakeMeUnique(values);
            return item;
        }
    }

    /// <summary>
    /// BACnetReliability values under their bare names
    /// </summary>
    public enum BACnetReliability
    {
        NO_FAULT_DETECTED = 0,
        NO_SENSOR = 1,
        OVER_RANGE = 2,
        UNDER_RANGE = 3,
        OPEN_LOOP = 4,
        SHORTED_LOOP = 5,
        NO_OUTPUT = 6,
        UNRELIABLE_OTHER = 7,
        PROCESS_ERROR = 8,
        MULTI_STATE_FAULT = 9,
        CONFIGURATION_ERROR = 10,
        /// <summary>
        /// There is no value 11 here either, matching RELIABILITY above.
        /// </summary>
        COMMUNICATION_FAILURE = 12,
        MEMBER_FAULT = 13,
    }
}
