/*
 * Gathers timing and reliability statistics. FurtherDetail pairs a detail string with its own rate
 * average. ExponentialWeightedMovingAverage turns the gaps between UpdateLatency calls into a
 * running average interval and an events-per-hour rate. BroadcastStat bundles one such average
 * with its list of details. CritStats counts tries, responses and pings with min, max and total
 * times, derives timeout counts and percentages from them, merges several instances through
 * AccumulateMeasurements, and writes a text summary. Timeouts are never stored: they are always
 * tries minus responses, so every success must add to both counters and every failure only to
 * tries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;

using Reporters;

using BACnetLibrary;

namespace CommonSiteAnalyzers {
  /// <summary>
  /// Equality and ordering use only the detail string; the average plays no part.
  /// </summary>
  public class FurtherDetail : IEquatable<FurtherDetail>, IComparable<FurtherDetail> {
    public string detail;
    public ExponentialWeightedMovingAverage weightedAverage = new ExponentialWeightedMovingAverage();

    public FurtherDetail(string detail) {
      this.detail = detail;
      }

    public bool Equals(FurtherDetail other) {
      return this.detail.Equals(other.detail);
      }
    public int CompareTo(FurtherDetail other) {
      return this.detail.CompareTo(other.detail); ;
      }
    }
  // Weighted moving average
  public class ExponentialWeightedMovingAverage {
    public uint     count;
    /// <summary>
    /// Average interval in milliseconds.
    /// </summary>
    public Double   iir = 0;     // true exponential weighted moving average
    /// <summary>
    /// Caps the divisor: for the first 100 samples iir is a plain running mean, and after that each
    /// new sample moves it 1/100 of the way.
    /// </summary>
    private const int factor = 100;
    internal Stopwatch sw2 = new Stopwatch();

    /// <summary>
    /// If the time since the last event already exceeds the average, that pending gap is blended in
    /// as a provisional sample, so a source that has gone quiet shows a falling rate before its
    /// next event arrives. Example: iir 1500 ms and 500 ms elapsed keeps 1500, giving 3,600,000 /
    /// 1500 = 2400 per hour.
    /// </summary>
    public double perHour {
      get {
        double ret;
        try {
          double uInterval;
          double thisInterval = sw2.ElapsedMilliseconds;
          if (thisInterval > iir) {
            uInterval = iir + (thisInterval - iir) / Math.Min(count, factor);
            }
          else {
            uInterval = iir;
            }
          ret = 1000 * 60 * 60 / uInterval;
          return ret;
          }
        catch (Exception e) {
          // Any exception is reported and the rate reads as 0.
          Reports.MessagePanic("mxxxx", e);
          }
        return 0;
        }
      }

    /// <summary>
    /// The first call only starts the stopwatch and records no sample, so n calls give n-1
    /// intervals. Example: a gap of 2000 ms sets iir to 2000 with count 1, and a later gap of 1000
    /// ms gives 2000 + (1000-2000)/2 = 1500.
    /// </summary>
    public void UpdateLatency() {
      if (!sw2.IsRunning) {
        sw2.Start();
        return;
        }
      var thisInterval = sw2.ElapsedMilliseconds;
      this.count++;
      // Restart rather than Start, so the next reading measures only the gap since this call.
      sw2.Restart();

      this.iir += (thisInterval - iir) / Math.Min(count, factor);

      // Reports a negative average through MessagePanic but keeps the value.
      if (iir < 0) {
        Reports.MessagePanic("m2553");
        }
      }
    }
  public class BroadcastStat {
    //precise info about how they vary over time is not saved or illustrated.
    //it just adds too much data to what is already too far to use GUI
    //note: in general, I don't trust local clocks to find out how long they lasted;
    //but, these are host outbound statistics, so they should be trustworthy.
    public ExponentialWeightedMovingAverage weightedMovingAverage = new ExponentialWeightedMovingAverage();
    public List<FurtherDetail> furtherDetails = new List<FurtherDetail>();

    /// <summary>
    /// One call records one broadcast arrival.
    /// </summary>
    public void UpdateLatency() {
      this.weightedMovingAverage.UpdateLatency();
      }

    /// <summary>
    /// Replaces the average object, so its stopwatch is stopped and the next update counts again as
    /// a first call with no sample.
    /// </summary>
    public void Clear() {
      this.weightedMovingAverage = new ExponentialWeightedMovingAverage();
      this.furtherDetails.Clear();
      }

    /// <summary>
    /// Shortcut to a monitor's per-type stat through its BroadcastStats table.
    /// </summary>
    public static BroadcastStat GetStat(BACnetMonitor mon, GBT statType) {
      return mon.broadcastStats.GetStat(statType);
      }
    }
  public class CritStats {
    internal      uint count = 0;
    public        ulong tries = 0;                      // from host's perspective, there have been this many messages
    public        ulong responses = 0;                  // from host's perspective, this many were successfullly acknowledged (confirmed services)
    public        ulong seqTimeouts = 0;                // how many timeouts in a row
    public        ulong routerBusy = 0;                 // how many times has this router told the host it cannot accept another message
    public        ulong offlineCount = 0;               // how many times has this router told the host it is permanently offline? (not comms: operational)
    public        ulong pingTries = 0;
    public        ulong pingResponses = 0;
    public        ulong pingSeqTimeouts = 0;
    /// <summary>
    /// 999999 acts as a "no sample yet" marker. The public getter shows it as 0, while Math.Min and
    /// the merge read the raw field so the first real sample always wins.
    /// </summary>
    double _minMilliseconds = 999999;
    public        double _pingMinMilliseconds = 999999;
    public        double minMilliseconds {              // host's perspective
      get { return this._minMilliseconds == 999999 ? 0 : this._minMilliseconds; }
      set { _minMilliseconds = value; }
      }
    public        double pingMinMilliseconds {
      get { return this._pingMinMilliseconds == 999999 ? 0 : this._pingMinMilliseconds; }
      set { _pingMinMilliseconds = value; }
      }
    public        double maxMilliseconds = 0;           // from host[application]'s perspective
    public        double totMilliseconds = 0;           // for averaging the delay (only counted over responses)
    public        double pingMaxMilliseconds = 0;
    public        double pingTotMilliseconds = 0;

    public        DateTime lastResponse = DateTime.MinValue;
    public        DateTime lastTimeout = DateTime.MinValue;
    public        DateTime firstResponse = default(DateTime);
    public        DateTime firstTimeout = default(DateTime);
    public        DateTime longestDelay = default(DateTime);

    // responses are where we have receieved a network layer message but have not posted an error. The relevence of this statistic is that the target [likely] received our message and produced a response.
    public CritStats() {
      this.Clear();
      }
    /// <summary>
    /// A success adds to both tries and responses, which keeps timeouts = tries - responses. Only
    /// successes feed the total, minimum and maximum, so averageResponse is an average over
    /// responses only.
    /// </summary>
    internal void UpdateMeasurements(double timeInMilliseconds) {
      lock (this) {
        this.tries++;
        this.responses++;
        this.totMilliseconds += timeInMilliseconds;
        this.minMilliseconds  = Math.Min(this._minMilliseconds, timeInMilliseconds);
        this.lastResponse     = DateTime.UtcNow;

        // firstResponse is set only the first time, while default(DateTime) still marks it as
        // unset.
        if (this.firstResponse.Equals(default(DateTime)))
          this.firstResponse = this.lastResponse;
        // The time of the slowest response is kept alongside its duration for the report.
        if (timeInMilliseconds > this.maxMilliseconds) {
          this.longestDelay = this.lastResponse;
          this.maxMilliseconds = timeInMilliseconds;
          }
        }
      }
    internal void UpdatePingMeasurements(BACnetMonitor dev, Stopwatch sw) {
      lock (this) {
        // Converts stopwatch ticks to milliseconds. Example: 250,000 ticks at a frequency of
        // 10,000,000 gives 25 ms.
        double timeInMilliseconds = sw.ElapsedTicks * 1000.0 / Stopwatch.Frequency;
        this.pingTries++;
        this.pingResponses++;
        // Logs recovery only after at least three recorded ping failures, then resets the counter
        // so a later run of failures is logged again.
        if (this.pingSeqTimeouts >= 3) {
          SiteAnalyzers.LogUnusual(string.Format("Device {0} IP pingable again", dev.ToString()));
          this.pingSeqTimeouts = 0;
          }
        this.pingTotMilliseconds += timeInMilliseconds;
        this.pingMinMilliseconds  = Math.Min(this._pingMinMilliseconds, timeInMilliseconds);
        if (timeInMilliseconds > this.pingMaxMilliseconds) {
          this.pingMaxMilliseconds = timeInMilliseconds;
          }
        }
      }
    /// <summary>
    /// Adds to tries without responses, so the failure shows up in timeouts. No time sample is
    /// taken.
    /// </summary>
    internal void UpdateFailureMeasurements() {
      this.tries++;
      this.lastTimeout = DateTime.UtcNow;
      if (this.firstTimeout.Equals(default(DateTime)))
        this.firstTimeout = this.lastTimeout;
      }
    internal void UpdatePingFailureMeasurements(BACnetMonitor dev) {
      this.pingTries++;
      this.pingSeqTimeouts++;
      // Uses == rather than >= so the warning is logged once, at the third failure, not on every
      // later one.
      if (this.pingSeqTimeouts == 3) {
        SiteAnalyzers.LogUnusual(string.Format("Device {0} has just failed IP Pings 3x in a row", dev.ToString()));
        }
      }
    public ulong timeouts {
      get {
        lock (this) {
          return this.tries - this.responses;
          }
        }
      }
    internal ulong pingTimeouts {
      get {
        lock (this) {
          return this.pingTries - this.pingResponses;
          }
        }
      }
    /// <summary>
    /// No tries reads as 0% and tries with no responses as 100%. Otherwise, 40 tries with 30
    /// responses gives 10/40*100 = 25%.
    /// </summary>
    public double failsPercentage {
      get {
        lock (this) {
          if (this.tries == 0)
            return 0;
          if (this.responses == 0)
            return 100;
          return (double)this.timeouts / (double)this.tries * 100;
          }
        }
      }
    public double pingFailsPercentage {
      get {
        lock (this) {
          if (this.pingTries == 0)
            return 0;
          if (this.pingResponses == 0)
            return 100;
          return (double)this.pingTimeouts / (double)this.pingTries * 100;
          }
        }
      }
    /// <summary>
    /// The total only grows on successes, so this is the mean delay of answered requests.
    /// </summary>
    public double averageResponse {
      get {
        if (this.responses == 0)
          return 0;
        return this.totMilliseconds / (double)this.responses;
        }
      }
    internal double averagePingResponse {
      get {
        if (this.pingResponses == 0)
          return 0;
        return this.pingTotMilliseconds / (double)this.pingResponses;
        }
      }
    /// <summary>
    /// Highest failure percentage seen by the merged total after any call to
    /// AccumulateMeasurements.
    /// </summary>
    public double worstFailPercentage = 0;

    /// <summary>
    /// Merges another instance into this one as a running total. Counts and time totals add up, the
    /// max and min keep the extremes (the min is compared through the raw fields so the 999999
    /// marker loses to any real value), and the first and last response times widen the span. The
    /// worst fail percentage is checked after each merge.
    /// </summary>
    internal void AccumulateMeasurements(CritStats newstat) {
      count++;
      this.tries += newstat.tries;
      this.responses += newstat.responses;
      this.totMilliseconds += newstat.totMilliseconds;
      this.pingTries += newstat.pingTries;
      this.pingResponses += newstat.pingResponses;
      this.pingTotMilliseconds += newstat.pingTotMilliseconds;

      if (this.maxMilliseconds < newstat.maxMilliseconds)
        this.maxMilliseconds = newstat.maxMilliseconds;

      if (this._minMilliseconds > newstat._minMilliseconds)
        this.minMilliseconds = newstat._minMilliseconds;

      // Takes the other instance's firstResponse when it is earlier, or when this one has none
      // yet.
      if (newstat.firstResponse < this.firstResponse || this.firstResponse == default(DateTime))
        this.firstResponse = newstat.firstResponse;
      if (newstat.lastResponse > this.lastResponse)
        this.lastResponse = newstat.lastResponse;

      if (this.failsPercentage > this.worstFailPercentage) {
        this.worstFailPercentage = this.failsPercentage;
        }
      }

    /// <summary>
    /// Skips timestamps that were never set. DateTime.MinValue equals default(DateTime), so the
    /// Clear values are skipped too.
    /// </summary>
    static void OurTime(StreamWriter outfile, string format, DateTime time) {
      if (time == default (DateTime))
        return;
      outfile.WriteLine(string.Format(format, time.ToString("yyyy.MM.dd HH:mm:ss.fff")));
      }
    /// <summary>
    /// With pertinentOnly, only tries and timeouts are written, and only when there are errors,
    /// plus the max response, which is always written. Without it, timestamps, min and average, and
    /// ping figures (when any pings were tried) are added.
    /// </summary>
    internal void WriteCritStats(StreamWriter outfile, bool pertinentOnly = false) {
      // This info concerns the whole road between host and server
      ulong errors = this.tries - this.responses;

      // Example: 12 tries with 2 responses prints Tries 12 and then "Timeouts : 10/12 (83.33%)".
      if (pertinentOnly == false || errors != 0) {
        outfile.WriteLine("   Tries         : " + this.tries);
        }

      if (errors != 0) {
        outfile.Write("   Timeouts      : " + errors);
        outfile.Write(string.Format("/{0} ({1:f2}%)", this.tries, this.failsPercentage));
        outfile.Write("\n");
        }

      if (pertinentOnly == false) {
        OurTime(outfile, "   First Tmo     : {0} Z", this.firstTimeout);
        OurTime(outfile, "   Last tmo      : {0} Z", this.lastTimeout);
        OurTime(outfile, "   First Resp    : {0} Z", this.firstResponse);
        OurTime(outfile, "   Last Resp     : {0} Z", this.lastResponse);

        outfile.WriteLine(string.Format("   Min resp (ms) : {0:f2}", this.minMilliseconds));
        outfile.WriteLine(string.Format("   Avg resp (ms) : {0:f2}", this.averageResponse));
        }
      outfile.WriteLine(string.Format("   Max resp (ms) : {0:f2}", this.maxMilliseconds));
      if (pertinentOnly == false) {
        OurTime(outfile, "   Max Delay at  : {0} Z", this.longestDelay);
        }

      if (pertinentOnly == false && this.pingTries != 0) {
        ulong pingErrors = this.pingTries - this.pingResponses;
        outfile.WriteLine("   Pings         : " + this.pingTries);
        if (pingErrors != 0) {
          outfile.Write("   Ping Timeouts : " + pingErrors);
          outfile.Write(string.Format("/{0} ({1:f2}%)", this.pingTries, this.pingFailsPercentage));
          outfile.Write("\n");
          }
        outfile.WriteLine(string.Format("   Ping Avg (ms) : {0:f2}", this.averagePingResponse));
        }
      }
    /// <summary>
    /// Puts every counter back to zero and the minimums back to the 999999 marker.
    /// </summary>
    public void Clear() {
      this.totMilliseconds = 0;
      this.tries = 0;
      this.responses = 0;
      this.seqTimeouts = 0;
      this.pingTries = 0;
      this.pingResponses = 0;
      this.pingSeqTimeouts = 0;

      this.minMilliseconds = 999999;
      this.maxMilliseconds = 0;
      this.totMilliseconds = 0;
      this.pingMinMilliseconds = 999999;
      this.pingMaxMilliseconds = 0;
      this.pingTotMilliseconds = 0;

      // list these as zero so they don't show as significant
      this.lastResponse = DateTime.MinValue;
      this.lastTimeout = DateTime.MinValue;

      this.firstResponse = default(DateTime);
      this.firstTimeout = default(DateTime);
      this.longestDelay = default(DateTime);
      }
    }

  }
