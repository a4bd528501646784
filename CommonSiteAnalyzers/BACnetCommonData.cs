/*
 * Keeps per-device bookkeeping and a table of broadcast-rate statistics keyed by GBT message type.
 * BroadcastStats holds one BroadcastStat per type; GetStat maps a type to its field, and every
 * update or reset goes through it, so a type left out of the switch lands in bcastAny after a
 * panic report. UpdateBroadcastStats times the arrival on the type's moving average and, when a
 * detail string is given, also on a per-detail average that is created the first time that string
 * is seen.
 */
using System;
using System.Collections.Generic;

using Reporters;

using BACnetLibrary;

namespace CommonSiteAnalyzers {
  /// <summary>
  /// Plain per-device state with no logic; the three tried flags and the two lists start false and
  /// empty, and nothing here sets them.
  /// </summary>
  public class CommonData {
    public DateTime                 timeOffline;
    public bool                     triedDescription;
    public bool                     triedBDT;
    public bool                     triedFDT;

    public        List<double>  responseMeasurementList = new List<double>();
    public        List<string>  errors = new List<string>();
    }
  public class BroadcastStats {
    /// <summary>
    /// Maps a GBT value to its dedicated BroadcastStat field, so callers share one object per type;
    /// GBT.All returns bcastAny.
    /// </summary>
    public BroadcastStat GetStat(GBT statType) {
      switch (statType) {
        case GBT.Unknown:
          return this.bcastUnknown;
        case GBT.Unconfirmed_COV:
          return this.bcastUnconfirmedCOV;
        case GBT.Who_Is:
          return this.bcastWhoIs;
        case GBT.Who_Has:
          return this.bcastWhoHas;
        case GBT.I_Am:
          return this.bcastIAm;
        case GBT.I_Have:
          return this.bcastIHave;
        case GBT.Who_Is_Router_to_Network:
          return this.bcastWhoIsRouter;
        case GBT.I_Am_Router_to_Network:
          return this.bcastIAmRouter;
        case GBT.Router_Busy_to_Network:
          return this.bcastRouterBusy;
        case GBT.Router_Available_to_Network:
          return this.bcastRouterAvailable;
        case GBT.All:
          return this.bcastAny;
        case GBT.Network_Number_Is:
          return this.bcastNNI;
        case GBT.What_Is_Network_Number:
          return this.bcastWhatIsNetworkNumber;
        case GBT.Reject_Message_to_Network:
          return this.bcastReject;
        // An unmapped type is reported through MessagePanic, then execution falls through to
        // return bcastAny below.
        default:
          Reports.MessagePanic("m2555 - " + statType.ToString());
          break;
        }
      return bcastAny;
      }

    public BroadcastStat  bcastUnknown			= new BroadcastStat();
    public BroadcastStat  bcastUnconfirmedCOV   = new BroadcastStat();
    public BroadcastStat  bcastWhoIs			= new BroadcastStat();
    public BroadcastStat  bcastWhoHas			= new BroadcastStat();
    public BroadcastStat  bcastIAm				= new BroadcastStat();
    public BroadcastStat  bcastIHave			= new BroadcastStat();
    public BroadcastStat  bcastWhoIsRouter		= new BroadcastStat();
    public BroadcastStat  bcastIAmRouter		= new BroadcastStat();
    public BroadcastStat  bcastRouterBusy		= new BroadcastStat();
    public BroadcastStat  bcastRouterAvailable  = new BroadcastStat();
    public BroadcastStat  bcastAny				= new BroadcastStat();
    public BroadcastStat  bcastNNI				= new BroadcastStat();
    public BroadcastStat  bcastWhatIsNetworkNumber = new BroadcastStat();
    public BroadcastStat  bcastReject			= new BroadcastStat();

    /// <summary>
    /// Each call counts as one arrival: the type's average gets a new interval sample, and the
    /// first call for a stat only starts its stopwatch.
    /// </summary>
    public void UpdateBroadcastStats(GBT bcastType, string furtherDetail) {
      var stat = GetStat(bcastType);
      stat.UpdateLatency();
      // With no detail only the type-level average moves.
      if (furtherDetail == null)
        return;
      // Details are matched by exact string equality, so "x" and "X" get separate FurtherDetail
      // entries, each with its own average.
      var mm = stat.furtherDetails.Find(p=>p.detail.Equals(furtherDetail));
      if (mm == null) {
        mm = new FurtherDetail(furtherDetail);
        stat.furtherDetails.Add(mm);
        }

      mm.weightedAverage.UpdateLatency();
      }
    /// <summary>
    /// Walks every GBT value through GetStat and clears the result, so the per-type averages and
    /// detail lists all restart from empty.
    /// </summary>
    public void ClearStats() {
      foreach(GBT g in Enum.GetValues(typeof(GBT))) {
        BroadcastStat b = this.GetStat(g);
        b.Clear();
        }
      }
    }
  }
