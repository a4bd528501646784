using System.Diagnostics;

namespace DiagnosticSupport
{
    /// <summary>
    /// A diagnostic's "keep listening for this long" timer: it lingers for a time in milliseconds, or (for the alarm tests) for
    /// Time_Delay + Notification_Fail_Time seconds or until the expected number of events has arrived.
    /// </summary>
    public class LingerTimer
    {
        /// <summary>
        /// Timing starts at construction, and Restart starts it again from zero.
        /// </summary>
        readonly Stopwatch stopwatch = Stopwatch.StartNew();
        readonly long lingerMs;
        readonly int requiredCount;

        /// <summary>
        /// These two constructors leave requiredCount at 0, so StillLingeringEvents is false from
        /// the start.
        /// </summary>
        public LingerTimer(int lingerMs)
        {
            this.lingerMs = lingerMs;
        }

        /// <summary>
        /// Values above int.MaxValue become negative in the cast, so such a timer is finished at
        /// once.
        /// </summary>
        public LingerTimer(uint lingerMs) : this((int)lingerMs)
        {
        }

        /// <summary>
        /// Lingers Time_Delay + Notification_Fail_Time (both in seconds), or until requiredCount events have been counted
        /// </summary>
        public LingerTimer(uint timeDelaySeconds, uint notificationFailTimeSeconds, int requiredCount)
        {
            // Long arithmetic keeps large inputs from overflowing. For example, a 30 s delay plus
            // a 10 s fail time gives 40000 ms.
            lingerMs = (timeDelaySeconds + (long)notificationFailTimeSeconds) * 1000;
            this.requiredCount = requiredCount;
        }

        public bool stillLingering
        {
            get { return stopwatch.ElapsedMilliseconds < lingerMs; }
        }

        /// <summary>
        /// Milliseconds left (0 when done)
        /// </summary>
        public int remainingLingerTime
        {
            get { return (int)System.Math.Max(0, lingerMs - stopwatch.ElapsedMilliseconds); }
        }

        /// <summary>
        /// True while fewer than the required events have been counted and the time is not up
        /// </summary>
        public bool StillLingeringEvents(int count)
        {
            return count < requiredCount && stillLingering;
        }

        public void Restart()
        {
            stopwatch.Restart();
        }
    }
}
