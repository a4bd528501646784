// https://www.calculator.net/ip-subnet-calculator.html?cclass=any&csubnet=16&cip=0.0.0.0&ctype=ipv4&printit=0&x=28&y=15
using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;

using BaseLibrary;
using BACnetLibrary;
using extensionMethodsA;

using Reporters;

namespace CommonSiteAnalyzers {
  public class Subnet : IComparable<Subnet> {
    public static string toStringFormat = "{0,-15} {1,-15}   {2,-5} {3,-6} {4}";
    public List<BACnetMonitor> bacnetNodes = new List<BACnetMonitor>();
    public List<BACnetMonitor> monitorlist=new List<BACnetMonitor>();
    public IPAddress network;
    public IPAddress netmask;
    public string comment;
    public bool activeInConfig;

    public Subnet(IPAddress network, IPAddress netmask, string comment, bool active) {
      if ((netmask.Address & 0xFF) != 255) {
        throw new Exception("m2169 - we do not believe you");
        }

      this.netmask = netmask;
      this.comment = comment;
      this.activeInConfig = active;
      try
        {
        this.network = new IPAddress(network.Address & netmask.Address);
        } catch (Exception e) {
        Reports.MessagePanic("m2170",e);
        }
      }

    /// <summary>
    /// True when host and network agree on every bit the mask keeps.
    /// </summary>
    public bool onSubnet(IPAddress host) {
      return (host.Address & this.netmask.Address) == (this.network.Address & this.netmask.Address);
      }

    /// <summary>
    /// Fills the given format with network, mask, node count, active flag and comment, in that
    /// order, matching the five slots of toStringFormat.
    /// </summary>
    public string ToString(string format) {
      return string.Format(format,
        this.network,
        this.netmask,
        this.bacnetNodes.Count,
        this.activeInConfig,
        this.comment
        );
      }
    public override string ToString() {
      return string.Format("{0}, {1}, {2}",
        this.network,
        this.netmask,
        this.comment
        );
      }

    /// <summary>
    /// Ordering by network address lets Submit keep the subnets list sorted.
    /// </summary>
    public int CompareTo(Subnet sn) {
      return this.network.CompareTo(sn.network);
      }
    }

  public class SubnetControl {
    /// <summary>
    /// Kept sorted by Submit. GetSubnet returns the first entry in this order whose masked network
    /// matches.
    /// </summary>
    public List<Subnet> subnets = new List<Subnet>();
    // a single logging of unknown unit not in program is enough.
    private static List<myIPEndPoint> alreadyLogged = new List<myIPEndPoint>();

    /// <summary>
    /// Returns null for a null address or when no subnet matches.
    /// </summary>
    public Subnet GetSubnet(IPAddress ipaddress) {
      if (ipaddress == null)
        return null;

      foreach (Subnet s in subnets) {
        IPAddress nw = new IPAddress(ipaddress.Address & s.netmask.Address);
        if (nw.Equals(s.network))
          return s;
        }

      return null;
      }

    public bool InSubnet(IPAddress ipaddress) {
      return GetSubnet(ipaddress) != null;
      }

    public void Submit(IPAddress ipaddress, IPAddress mask, string comment, bool active) {
      // we do not want duplicate subnets.
      foreach (Subnet sn in this.subnets) {
        if (mask.Equals(sn.netmask)) {
          if ((ipaddress.Address & mask.Address) == sn.network.Address) {
            return;
            }
          }
        }

      // Host bits set in the entry only trigger a warning. The Subnet constructor masks them off
      // anyway.
      if ((ipaddress.Address & mask.Address) != ipaddress.Address) {
        SiteAnalyzers.LogError("Network Entry [{0}] is not strictly compatible with Mask [{1}], double check entry for safety.", ipaddress, mask);
        }

      Subnet sn1 = new Subnet(ipaddress, mask, comment, active);
      this.subnets.Add(sn1);
      this.subnets.Sort();
      }


    public void Submit(BACnetMonitor mon, ExchangeType incomingExchange) {
      this.Submit(mon, incomingExchange.bacnetRoute);
      }

    public void Submit(BACnetMonitor mon, BACnetRoute route) {
      // A route that is not a BACnetRouteDynamic also credits its local MAC. The BACnet address's
      // MAC is always tried, and a null or non-IP MAC is ignored.
      if (!(route is BACnetRouteDynamic)) {
        this.Submit(mon, route.localMACaddress);
        }
      this.Submit(mon, route.bacnetAddress?.mac);
      }

    public void Submit(BACnetMonitor mon, BACnetMACaddress mac) {
      if (!(mac is BACnetMACaddressIPEP mai)) return;

      this.SubmitCount(mon, mai.ipEndPoint);
      }
    /// <summary>
    /// An endpoint outside every known subnet is logged once per endpoint and not counted.
    /// Otherwise the monitor is added unless a node already in the subnet matches it by route or
    /// ID.
    /// </summary>
    internal void SubmitCount(BACnetMonitor mon, myIPEndPoint ipep) {
      Subnet sn = GetSubnet(ipep.Address);
      if (sn == null) {
        if (alreadyLogged.Contains(ipep))
          return;
        alreadyLogged.Add(ipep);
        SiteAnalyzers.LogError("Subnet not found for Endpoint [{0}]", ipep);
        return;
        }


      foreach (BACnetMonitor od in sn.bacnetNodes) {
        if (od.EqualsRouteOrID(mon)) {
          return;
          }
        }

      sn.bacnetNodes.Add(mon);
      }
    }
  }
