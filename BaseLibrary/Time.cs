using System;

namespace BaseLibrary
{
    /// <summary>
    /// Timestamp essentially a way for the Diag Server to tell when the packet was encoded
	///
	/// Note: seconds and nanoseconds must allow calculation of the elapsed time between two packets.
	/// This is true for a timestamp generated with DateTime.UtcNonw as long as the elapsed time is less
	/// than 136 years
    /// </summary>
    public class Timestamp
    {
		private uint seconds;		// since 1 Jan 1970
		private uint nanoseconds;
		private uint startSeconds;

		public Timestamp()
		{
			TimeStampHelper(DateTime.UtcNow);
		}
        public Timestamp(BuildBufferBase bbuf)
        {
			uint seconds = bbuf.DecodeUInt32();
			if (startSeconds == 0) startSeconds = this.seconds;
			this.seconds = seconds - startSeconds;
            nanoseconds = bbuf.DecodeUInt32();
        }
		public Timestamp(DateTime msoftFormatLocalTime)
		{
			TimeStampHelper(msoftFormatLocalTime.ToUniversalTime());
		}
		void TimeStampHelper(DateTime tNowUTC)
		{
			// based upon https://stackoverflow.com/questions/5276067/epoch-time-and-net-frameworks
			long ticks = (tNowUTC.Ticks - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks);
			// Ticks are 100 ns, so the remainder times 100 gives nanoseconds: a remainder of
			// 1,234,567 ticks gives 123,456,700 ns. The uint seconds field covers about 136 years
			// past the epoch.
			seconds = (uint)(ticks / TimeSpan.TicksPerSecond);
			nanoseconds = (uint)((ticks % TimeSpan.TicksPerSecond) * 100);
		}
        public void Encode(BuildBufferBase bbuf)
        {
            bbuf.AddUInt32(seconds);
            bbuf.AddUInt32(nanoseconds);
        }
        public override string ToString()
        {
			// Nanoseconds / 1000 gives microseconds, padded to six digits: 123,456,700 ns prints
			// as .123456.
			return string.Format("{0}.{1}", GetUTCtime().ToString("HH:mm:ss"), (nanoseconds / 1000).ToString("d6"));
		}

		DateTime GetUTCtime()
		{
			// The uint seconds widens to long here, so the product cannot overflow. nanoseconds /
			// 100 turns back into ticks, dropping the last two digits.
			long ticks = seconds * TimeSpan.TicksPerSecond + nanoseconds / 100;		// this gets the  Unix epoch offset, the shifting of the zero tick
			ticks += new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
			return new DateTime(ticks);
		}			
        public string ToStringFormatLong()
        {
			string s = string.Format("{0}.{1}",
				GetUTCtime().ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss"),
				(nanoseconds / 1000).ToString("d6"));
			return s;
		}
		/// <summary>
		/// Subtracts two timestamps and returns the number of elapsed nanoseconds.
		/// </summary>
		/// <param name="t1">A later timestamp</param>
		/// <param name="t2">An earlier timestamp</param>
		/// <returns>NS elapsed from t2 to t1</returns>
		public static UInt64 operator - (Timestamp t1, Timestamp t2)
        {
			UInt64 d;
			if (t2.seconds == t1.seconds)
			{
				d = t1.nanoseconds - t2.nanoseconds;
            }
            else
            {
				// Borrows one second. For t1 = 5 s + 200 ns and t2 = 3 s + 900,000,000 ns:
				// 1,000,000,000 + 200 + 100,000,000 = 1,100,000,200 ns.
				d = (t1.seconds - t2.seconds - 1) * 1000000000ul;
				UInt64 a = t1.nanoseconds;
				UInt64 c = 1000000000 - t2.nanoseconds;
				d += a + c;
            }
			return d;
		}
		/// <summary>
		/// Tests two timestamps and returns true if timestamp 1 is chronologically before timestamp 2
		/// </summary>
		/// <param name="t1">An earlier timestamp</param>
		/// <param name="t2">A later timestamp</param>
		/// <returns></returns>
		public static bool operator <= (Timestamp t1, Timestamp t2)
        {
			// The ul literal makes the product ulong, so seconds times 10^9 cannot overflow a
			// uint.
			UInt64 a = t1.seconds * 1000000000ul + t1.nanoseconds;
			UInt64 b = t2.seconds * 1000000000ul + t2.nanoseconds;
			return a <= b;
		}
		public static bool operator >=(Timestamp t1, Timestamp t2)
        {
			UInt64 a = t1.seconds * 1000000000ul + t1.nanoseconds;
			UInt64 b = t2.seconds * 1000000000ul + t2.nanoseconds;
			return a >= b;
		}
		public static int Compare(Timestamp t1, Timestamp t2)
        {
			UInt64 a = t1.seconds * 1000000000ul + t1.nanoseconds;
			UInt64 b = t2.seconds * 1000000000ul + t2.nanoseconds;
			if (a > b) return 1;
			else if (a < b) return -1;
			else return 0;
		}
	}
}
