using System;
using System.Diagnostics;
using Reporters;

namespace BaseLibrary
{
    /// <summary>
    /// Fires the handler every firstInterval until firstInterval has passed once, then every
    /// consecutiveInterval. A stopwatch supplies elapsed time and the ETA.
    /// </summary>
    public class EtaTimer
    {
        private System.Timers.Timer timer;
        private System.Timers.Timer switchToConsec;
        private Stopwatch stopwatch;
        private int firstInterval;
        private int consecutiveInterval;
        private string finishedMessage;
        private bool eventHandlerSet;

        public EtaTimer(int firstInterval, int consecutiveIntervals, string finishedMessage)
        {
            //firstintervals is in SECONDS !! OOPS
            this.firstInterval = firstInterval * 1000;
            // Both arguments are seconds, converted to milliseconds: 5 becomes 5000.
            this.consecutiveInterval = consecutiveIntervals * 1000;
            this.finishedMessage = finishedMessage;
            //we actually create 2 timers a dual time scale by switching the larger consecutive timer in instead of the first timer.
            this.timer = new System.Timers.Timer(this.firstInterval);
            // Fires once, after firstInterval, to switch the main timer to the longer period.
            this.switchToConsec = new System.Timers.Timer(this.firstInterval);
            this.switchToConsec.Elapsed += new System.Timers.ElapsedEventHandler(switchToConsec_Elapsed);
            //don't start it.
            this.stopwatch = new Stopwatch();
        }

        private void switchToConsec_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // AutoReset defaults to true, so stopping here keeps the switch to a single time.
            switchToConsec.Stop(); 
            SwitchToConsecutive();
        }

        ~EtaTimer()
        {
            this.timer.Stop();
            this.timer.Dispose();
            this.switchToConsec.Stop();
            this.switchToConsec.Dispose();
            this.stopwatch.Stop();
        }

        public void SetEvent(System.Timers.ElapsedEventHandler eventHandler)
        {
            //adding this event handler generates the periodic event that can be used to update the ETA and Progress Bar
            // e.g. add a handler in the main GUI form that can update the form.
            this.timer.Elapsed += eventHandler;
            this.eventHandlerSet = true;
        }

        private void SwitchToConsecutive()
        {
            //switch to the lengthier period monitoring of ETA and progress...
            this.timer.Stop();
            // The timer is stopped first, so the next event comes a full consecutiveInterval after
            // the switch.
            this.timer.Interval = this.consecutiveInterval;
            this.timer.Start();
        }


        /// <summary>
        /// Milliseconds, unlike the constructor. Before the switch, SwitchToConsecutive replaces
        /// this value.
        /// </summary>
        public void SetInterval(int interval)
        {
            this.timer.Interval = interval;
        }

        public void Start()
        {
            if (!this.eventHandlerSet)
            {
                throw new NotImplementedException("You forgot to set the event handler for the timer. See: SetEvent()");
            }
            //start the elapsed timer - can be queried by UI for progress
            this.stopwatch.Start();
            //start the periodic events - user will update ETA
            this.timer.Start();
            //start the observation timer -when ready to change to long period timing.
            this.switchToConsec.Start();
        }

        public void Stop()
        {
            this.switchToConsec.Stop();
            this.timer.Stop();
            this.stopwatch.Stop();
        }

        public TimeSpan Elapsed()
        {
            return this.stopwatch.Elapsed;
        }

        public string GetETA(int progressPercentage)
        {
            string eta = string.Empty;
            if (progressPercentage > 0)
            {
                //don't crash if the progresspercentage = 0, because we are dividing by it.
                TimeSpan ts = this.stopwatch.Elapsed;
                // Total is estimated as elapsed / percent * 100, and the remainder is total minus
                // elapsed. For example, 2 minutes at 25% gives 8 minutes total and 6 remaining.
                // Abs keeps results above 100% positive.
                TimeSpan ts2 = TimeSpan.FromTicks(((ts.Ticks / progressPercentage) * 100));
                TimeSpan tsRemaining = TimeSpan.FromTicks(Math.Abs(ts.Ticks - ts2.Ticks));
                // Only the largest unit is shown for days. Under one second remaining gives
                // finishedMessage.
                if (tsRemaining.Days > 0)
                    eta = "Estimated Time Remaining: " + tsRemaining.Days.ToString() + " days";
                else if (tsRemaining.Hours > 0)
                    eta = "Estimated Time Remaining: " + tsRemaining.Hours.ToString() + " hours, " + tsRemaining.Minutes.ToString() + " minutes";
                else if (tsRemaining.Minutes > 0)
                    eta = "Estimated Time Remaining: " + tsRemaining.Minutes.ToString() + " minutes, " + tsRemaining.Seconds.ToString() + " seconds";
                else if (tsRemaining.Seconds > 0)
                    eta = "Estimated Time Remaining: " + tsRemaining.Seconds.ToString() + " seconds";
                else
                    eta = finishedMessage;
            }
            return eta;
        }
    }
}
