using System;
using System.Net;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Xml.Serialization;
using System.Collections.Generic;

using BaseLibrary;

using Reporters;
using GUILibrary;
using BACnetLibrary;

namespace CommonSiteAnalyzers {
    /// <summary>
    /// A monitor wraps one observed BACnet node, together with its statistics and how it was first
    /// found. Its node can be upgraded in place from a generic node to a device, a router, or both.
    /// </summary>
    [Serializable]
    public sealed class BACnetMonitor : IComparable<BACnetMonitor> {

        public DeviceDescriptor devDescriptor;
        /// <summary>
        /// Could be a BACnetNode, BACnetRouter or a BACnetDevice
        /// </summary>
        [XmlIgnore]
        private BACnetNode _BACnetNodeBeingMonitored;
        internal MonitorOrigin origin;
        public BACnetNode BACnetNodeBeingMonitored {
            get {
                return _BACnetNodeBeingMonitored;
            }
            set {
                // A value that fails SanityCheck2 is silently ignored and the previous node stays
                // in place. During construction that previous node is null. A BACnetDevice without
                // a device object is always rejected.
                if (!SanityCheck2(value)) return;
                _BACnetNodeBeingMonitored = value;
            }
        }
       
        
        public CommonData data = new CommonData();
        public CritStats critStats = new CritStats();
        public BroadcastStats broadcastStats = new BroadcastStats();

        [XmlIgnore]
        public HashSet<BACnetDatatypeObjectIdentifier> duplicateBACnetAddresses = new HashSet<BACnetDatatypeObjectIdentifier>(); // same callerAE (callerBACnetInstance) on separated networks

        public BACnetMonitor(MonitorOrigin origin, BACnetRouteDynamic route) {

            FlagOrigin(this, origin);
            BACnetNodeBeingMonitored = new BACnetNode(route);

            SiteDatabase.SaveMonitorToSiteDatabase(this);
        }

        public BACnetMonitor(MonitorOrigin origin, BACnetRouteDynamic route, uint bacnetInstance, string bacnetDevName = null) {

            FlagOrigin(this, origin);
            BACnetNodeBeingMonitored = new BACnetDevice(route, bacnetInstance, bacnetDevName);

            SiteDatabase.SaveMonitorToSiteDatabase(this);
        }

        public BACnetMonitor(MonitorOrigin origin, CommChannelBACnet commChan, myIPEndPoint ipep) {
            // BACnetNodeBeingMonitored determined on receipt of an appropriate incoming (IHAVE, RA, IA, IAR)

            BACnetNodeBeingMonitored = new BACnetNode(commChan, ipep);
            FlagOrigin(this, origin);
            SiteDatabase.SaveMonitorToSiteDatabase(this);
        }

        /// <summary>
        /// The node type is chosen from the kind of incoming exchange. Anything unrecognised is
        /// logged and monitored as a generic BACnetNode built from the packet.
        /// </summary>
        public BACnetMonitor(MonitorOrigin origin, ExchangeType incomingExchange) {  // cases where we detected a node by virtue of an incoming packet report 

            // BACnetNodeBeingMonitored determined on receipt of an appropriate incoming (IHAVE, RA, IA, IAR)
            if (incomingExchange is ReqTypeIAm)     // we've seen a device's Iam on the network 
                BACnetNodeBeingMonitored = new BACnetDevice(incomingExchange.bacnetInPacket);  // pull the bacdevice instance out and use it            
            else if (incomingExchange is ReqTypeConfirmedRequest || incomingExchange is ReqTypeUnconfirmedRequest) {  // a reqtype (unconfirmed or confirmed) 
                BACnetNodeBeingMonitored = new BACnetNode(incomingExchange.bacnetInPacket);
            } else if (incomingExchange is ExchTypeNetworkMessageIAmRouter) {    // we've seen a i-am router message (a mac and its accessable networks)    - 
                BaseLib.BreakPointTriggerSetFreePass();
                BACnetNodeBeingMonitored = new BACnetRouter(incomingExchange);   
            } else if (    incomingExchange is ExchTypeNetworkMessageRouterAvailableToNetwork 
                        || incomingExchange is ReqTypeNetworkMessageRouterBusyToNetwork      // we've seen a RA message (a mac and one of its accessable networks)
                        || incomingExchange is ExchTypeNetworkMessageICouldBeRouter) {

                BACnetNodeBeingMonitored = new BACnetRouter(incomingExchange);  


            } else if (incomingExchange is ExchTypeNetworkNumberIs || incomingExchange is ReqTypeNetworkMessageWhoIsRouterToNetwork) {
                BACnetNodeBeingMonitored = new BACnetNode(incomingExchange.bacnetInPacket);  
            } else {
                SiteAnalyzers.LogError("m2389" + incomingExchange);  // should be some sort of networkNumberIs or whoIsRTN

                BACnetNodeBeingMonitored = new BACnetNode(incomingExchange.bacnetInPacket);  
            }

            FlagOrigin(this, origin);
            SiteDatabase.SaveMonitorToSiteDatabase(this);
        }

        /// <summary>
        /// Monitors only get flagged during construction 
        /// </summary>
        /// <param name="mon"></param>
        /// <param name="origin"></param>
        private void FlagOrigin(BACnetMonitor mon, MonitorOrigin origin) {
            // Construction is allowed only for imports or once one of the discovery, learn, import
            // or opportunistic phases has started. The constructors call this before
            // SaveMonitorToSiteDatabase, so an early construction throws before anything is saved.
            if (origin != MonitorOrigin.import && (SiteAnalyzers.startToDiscover == false &&
                                                   SiteAnalyzers.startToLearn == false &&
                                                   SiteAnalyzers.startImport == false &&
                                                   SiteAnalyzers.startOpportunistic == false))
                throw new ProgrammingException("m2556 - premature construction: " + Environment.StackTrace);

            this.origin = origin;
        }

        // for example we learned about the existence of this device from its mention in the Device Binding table of another device 
        // or from Partner Table, or from previous analyzer session, or exported from a prior siteDatabase
        public static BACnetMonitor EstablishMonitor(CommChannelBACnet commchan, myIPEndPoint ipep, MonitorOrigin origin) { 

            // An existing monitor for the endpoint is returned as-is, with no merge. The origin
            // passed in only applies when a new monitor is created.
            BACnetMonitor retVal = FindMonitor(ipep);
            if (retVal != null) {
                return retVal;           // were already monitoring it
            }
            BACnetMonitor newMon = new BACnetMonitor(origin, commchan, ipep);
            // Pinging starts straight away, before any reply has shown what kind of node this is.
            SiteAnalyzers.subnetControl.Submit(newMon, newMon.bacnetRoute);   // start pinging it, even before we know if its a BACnetNode 
            return newMon;
        }

        /// <summary>
        /// Add a monitor to site monitors presuming there is not one already there that matches 
        /// </summary>
        /// <param name="newmon"></param>
        /// <returns></returns>
        public static BACnetMonitor EstablishMonitor(BACnetMonitor newmon) {

            // When a match exists, the new monitor's knowledge is merged into the existing one and
            // the existing one is returned. The argument is then not added to the list, so callers
            // must use the return value.
            BACnetMonitor retVal = FindMonitor(newmon);
            if (retVal != null) {
                retVal.Merge(newmon);
                return retVal;
            }

            SiteAnalyzers.subnetControl.Submit(newmon, newmon.bacnetRoute);   // start pinging it, even before we know if its a BACnetNode 
            return SiteAnalyzers.AddMonitor(newmon);           // BACnetNode
        }

        public static BACnetMonitor EstablishMonitor(MonitorOrigin origin, ExchangeType incomingExchange) { return EstablishMonitor(new BACnetMonitor(origin, incomingExchange)); }
     


        /// <summary>
        /// The first device with this instance wins. The same instance seen on separate networks
        /// (see duplicateBACnetAddresses) cannot be told apart here.
        /// </summary>
        internal static BACnetMonitor FindMonitor(uint objectInstance) {

            lock (SiteAnalyzers.monitoredDeviceList) {
                foreach (BACnetMonitor mon in SiteAnalyzers.monitoredDeviceList) {
                    if (mon.BACnetNodeBeingMonitored is BACnetDevice) {
                        if (((BACnetDevice)mon.BACnetNodeBeingMonitored).bacnetDeviceObject.propObjectID.objectInstance == objectInstance)
                            return mon;
                    }
                }
            }
            return null;
        }

        // our normal matching technique, we look for an endpoint we have seen previously.
        internal static BACnetMonitor FindMonitor(myIPEndPoint ipep) {

            lock (SiteAnalyzers.monitoredDeviceList) {
                
                foreach (BACnetMonitor mon in SiteAnalyzers.monitoredDeviceList) {

                    // Nodes with no route, or with a MAC that is not an IP endpoint, are skipped
                    // rather than compared.
                    if (mon.BACnetNodeBeingMonitored.bacnetRoute?.bacnetAddress.mac is BACnetMACaddressIPEP macEPtype) {
                        if (ipep.Equals(macEPtype.ipEndPoint))
                            return mon;
                    }
                }
            }
            return null;
        }

        private static BACnetMonitor FindMonitor(BACnetAddress addr) {

            lock (SiteAnalyzers.monitoredDeviceList) {
                foreach (BACnetMonitor mon in SiteAnalyzers.monitoredDeviceList) {

                    if (mon.bacnetRoute != null) {
                        if (mon.bacnetRoute.bacnetAddress.Equals(addr)) {
                            return mon;
                        }
                    }
                }
            }
            return null;
        }



        private static BACnetMonitor FindBACnetMonitorOnMonitoredDeviceList(ExchangeType exch) {
            return FindMonitor(exch.bacnetRoute.bacnetAddress); 
        }

        // compare monitor in list by ip endpoint (for BDT contains...)
        private static BACnetMonitor FindBACnetMonitorOnMonitoredDeviceList(myIPEndPoint ipEndPoint) {

            lock (SiteAnalyzers.monitoredDeviceList) {
                foreach (BACnetMonitor mon in SiteAnalyzers.monitoredDeviceList) {
                    // bacnetRouteUncertain may be null before the node's location is known, so
                    // such monitors are skipped.
                    BACnetRoute mrte = mon.BACnetNodeBeingMonitored.bacnetRouteUncertain;
                    if (mrte == null) continue;
                    BACnetAddress maddr = mrte.bacnetAddress;
                    if (maddr.mac is BACnetMACaddressIPEP) {
                        if (((BACnetMACaddressIPEP)maddr.mac).ipEndPoint.Equals(ipEndPoint)) {
                            return mon;      // if we already have a copy of this, don't create a new one 
                        }
                    }
               }
            }

            return null;   // i.e. the FDR (or BDT) entry isn't on our monitoredDeviceList
        }

        /// <summary>
        /// With no route, the only key is the device instance. A monitor that is neither routed nor
        /// a device can never be matched and gets null.
        /// </summary>
        public static BACnetMonitor FindMonitor(BACnetMonitor mon) {
            if (mon.bacnetRoute == null) {
                if (mon.BACnetNodeBeingMonitored is BACnetDevice)
                    return FindMonitor(((BACnetDevice)mon.BACnetNodeBeingMonitored).bacnetDeviceObject.propObjectID.objectInstance);                   
                return null;
            }
            return FindMonitor(mon.BACnetNodeBeingMonitored.bacnetRouteUncertain.bacnetAddress);
        }

        public static BACnetMonitor FindMonitor(ExchangeType exch) {

            return FindMonitor(exch.bacnetRoute.bacnetAddress);
        }

        private BACnetMonitor FindMonitorOnNewDeviceQueue(BACnetMonitor oldmon) {
            lock (SiteAnalyzers.newDeviceQueue) {
                foreach (BACnetMonitor newmon in SiteAnalyzers.newDeviceQueue) {
                    // Every queued monitor and oldmon must have a route, because the address
                    // comparison dereferences both.
                    if (newmon.bacnetRoute.bacnetAddress.Equals(oldmon.bacnetRoute.bacnetAddress))   // eg. IP:EP
                        return newmon;
                }
            }
            return null;
        }


        /// <summary>
        /// Review things from previous sessions - before starting the discovery process.
        /// </summary>
        /// <param name="mon"></param>
        public static bool LearnAboutDevice(BACnetMonitor mon) {

            RespType rt;


            // BBMD table probing is controlled only by this setting. When it is off, the triedBDT
            // and triedFDT flags are left untouched.
            if (Properties.Settings.Default.probeBBMDs) {
                Reporters.Reports.MessageTodo("m2567 - investigate tridium - why do they break FDR when we try read their tables (over FD connection only)...", ReleaseTarget.ALPHA);
                bool the22 = false;
                if (mon.bacnetRoute.bacnetAddress.mac is BACnetMACaddressIPEP) {
                    if (((BACnetMACaddressIPEP)mon.bacnetRoute.bacnetAddress.mac).ipEndPoint.Equals(new myIPEndPoint("10.51.60.54:47808")))  // Tridium - ...and other Triuum R ...some
                        the22 = true;  
                }
                // Only nodes on the local BACnet network are asked for BDT and FDT. Routed or
                // excluded nodes get both flags set, so they are never probed later either.
                if (mon.bacnetRoute.isOnLocalBACnetNetwork && !the22) {     // can't expect a foreign device (routed) to have a fd or bd table

                    // triedBDT is set whether or not an ack came back, so each monitor's BDT is
                    // requested at most once.
                    if (!mon.data.triedBDT) {

                        rt = mon.BACnetNodeBeingMonitored.ReadBroadcastDistributionTable(true, 3);
                        if (rt is RespTypeBVLLreadBroadcastDistributionTableAck bdt) {
                            mon.BACnetNodeBeingMonitored.UpdateBroadcastDistributionTable(bdt.bvll.bdt);

                            foreach (BDTentry be in bdt.bvll.bdt) {

                                BACnetMonitor dev = FindBACnetMonitorOnMonitoredDeviceList(be.ipEndPoint);

                                // Entries whose endpoint is already monitored are skipped, so a
                                // table that lists known peers creates no duplicates.
                                if (dev == null) {   // if we already have a copy of this, don't create a new one 

                                    // On a configured channel, new peers get the channel's
                                    // predefined local network number. Otherwise they are created
                                    // with network number 0.
                                    if (mon.bacnetRoute.commChannel.wasItConfigured) {
                                        BACnetMonitor xx = new BACnetMonitor(MonitorOrigin.bdtProbe, new BACnetRouteDynamic(SiteAnalyzers.ourBACnetManager, mon.bacnetRoute.commChannel.PredefinedLocalNetworkNumber, new BACnetMACaddressIPEP(be.ipEndPoint)));
                                        EstablishMonitor(xx);
                                        SiteAnalyzers.SubmitNewDeviceQueue(xx);
                                    } else {
                                        BACnetMonitor xx = new BACnetMonitor(MonitorOrigin.bdtProbe, new BACnetRouteDynamic(SiteAnalyzers.ourBACnetManager, 0, new BACnetMACaddressIPEP(be.ipEndPoint)));
                                        EstablishMonitor(xx);
                                        SiteAnalyzers.SubmitNewDeviceQueue(xx);
                                    }

                                }
                            }
                        }
                        mon.data.triedBDT = true;

                    }

                    // This pause between the BDT and FDT requests spaces out traffic to the same
                    // node by the configured poll interval.
                    Thread.Sleep(Properties.Settings.Default.pollInterval);




                    // Like the BDT probe, this is attempted once per monitor whatever the result,
                    // because triedFDT is set afterwards in every case.
                    if (!mon.data.triedFDT) {
                        rt = mon.BACnetNodeBeingMonitored.ReadForeignDeviceTable(true, 3);
                        if (rt is RespTypeBVLLreadForeignDeviceTableAck fdt) {
                            mon.BACnetNodeBeingMonitored.UpdateForeignDeviceTable(fdt.bvll.foreignDeviceTable);
                            foreach (FDTentry be in fdt.bvll.foreignDeviceTable) {

                                BACnetMonitor dev = FindBACnetMonitorOnMonitoredDeviceList(be.ipAddr);

                                if (dev == null) {   // if we already have a copy of this, don't create a new one 

                                    if (mon.bacnetRoute.commChannel.wasItConfigured) {
                                        BACnetMonitor xx = new BACnetMonitor(MonitorOrigin.fdtProbe, new BACnetRouteDynamic(SiteAnalyzers.ourBACnetManager, mon.bacnetRoute.commChannel.PredefinedLocalNetworkNumber, new BACnetMACaddressIPEP(be.ipAddr)));
                                        EstablishMonitor(xx);
                                        SiteAnalyzers.SubmitNewDeviceQueue(xx);
                                    } else {
                                        BACnetMonitor xx = new BACnetMonitor(MonitorOrigin.fdtProbe, new BACnetRouteDynamic(SiteAnalyzers.ourBACnetManager, 0, new BACnetMACaddressIPEP(be.ipAddr)));
                                        EstablishMonitor(xx);
                                        SiteAnalyzers.SubmitNewDeviceQueue(xx);
                                    }
                                }
                            }
                        }
                        mon.data.triedFDT = true;

                    }
                    Thread.Sleep(Properties.Settings.Default.pollInterval);


                } else {
                    mon.data.triedFDT = true;
                    mon.data.triedBDT = true;
                }
            }

            // The ping runs on every call, even when table probing was skipped.
            SiteAnalyzers.TryPing(mon);

            // Every exit from this method returns true, including these panic paths, so the return
            // value gives callers no success signal.
            if (mon?.data is null) {
                Reports.MessagePanic("m1113 - 1");
                return true;
            }

            if (mon?.BACnetNodeBeingMonitored is null) {
                Reports.MessagePanic("m1299 - 2");
                return true;
            }

            // Object_Identifier is read first because, on a node that is not yet a device, a good
            // reply upgrades it to a BACnetDevice. The reads below then take the normal device
            // path. If there is no ComplexAck, none of the descriptive properties are requested.
            rt = mon.ReadProperty(PROPERTY_ID.OBJECT_IDENTIFIER, -1, true, true);
            if (rt is RespTypeComplexAck) {
                mon.ReadProperty(PROPERTY_ID.OBJECT_NAME, -1, true, true);
                mon.ReadProperty(PROPERTY_ID.DESCRIPTION, -1, true, true);
                mon.ReadProperty(PROPERTY_ID.MODEL_NAME, -1, true, true);
                mon.ReadProperty(PROPERTY_ID.LOCATION, -1, true, true);
                mon.ReadProperty(PROPERTY_ID.VENDOR_NAME, -1, true, true);
                mon.ReadProperty(PROPERTY_ID.FIRMWARE_REVISION, -1, true, true);
                mon.ReadProperty(PROPERTY_ID.PROTOCOL_REVISION, -1, true, true);
                mon.ReadProperty(PROPERTY_ID.APPLICATION_SOFTWARE_VERSION, -1, true, true);
                mon.ReadProperty(PROPERTY_ID.MAX_MASTER, -1, true, true);
                mon.ReadProperty(PROPERTY_ID.MAX_INFO_FRAMES, -1, true, true);



                Reports.MessageTodo("mxxxx - re-enable", new DateTime(2021, 08, 10));
                // Vendor_Identifier is requested only when the device object does not already hold
                // it.
                if (mon?.bacnetDeviceObject?.FindProperty(PROPERTY_ID.VENDOR_IDENTIFIER) is null) {
                    mon.ReadProperty(PROPERTY_ID.VENDOR_IDENTIFIER, -1, true, true);
                }
            }

            try {


                // consider the network topology a second time 

                if (mon.bacnetRoute.isOnLocalBACnetNetwork) {
                    // This asks for the network number again for local nodes. A Network-Number-Is
                    // reply is passed to the manager as a NetworkNumberAgent keyed by the node's
                    // MAC.
                    SiteAnalyzers.Log("Sending what-is-network-number to " + mon.bacnetRoute);
                    ExchangeType obj = mon.BACnetNodeBeingMonitored.SendWhatIsNetworkNumber_WaitResp();
                    if (obj is ExchTypeNetworkNumberIs nni) {
                        Reporters.Reports.LogDiagnosticMessageToFile("1. Network Number Is [{0}] received from [{1}]", nni.networkNumber, obj.bacnetRoute);

                        NetworkNumberAgent xx = new NetworkNumberAgent(mon.BACnetNodeBeingMonitored.bacnetRoute.bacnetAddress.mac, nni.networkNumber, nni.configured, true);
                        SiteAnalyzers.ourBACnetManager.SubmitNewNetworkNumberAgent(xx);
                    }
                


            }

            } catch (Exception eek) {
            // A failure while reading the network number is reported, and the router and
            // routing-table steps below still run.
            Reports.MessagePanic("m2568 - attempt to read nn", eek);
            }

            try {

                // ok - if it's a router ...we have to know from which networks it can receive CT messages...

                Reports.MessageTodo("m2579 - Add a test for this device failure mode to BTC.", ReleaseTarget.RELEASE);


                if (mon.bacnetRoute.isOnLocalBACnetNetwork) {
                    ExchangeType response = mon.BACnetNodeBeingMonitored.DetermineAccessibleNetworks(true, 3);
                    // Both I-Am-Router and I-Could-Be-Router replies are treated as proof of
                    // routing ability, and the monitor may be upgraded to a router.
                    if (response is ExchTypeNetworkMessageICouldBeRouter || response is ExchTypeNetworkMessageIAmRouter) {      // are sometimes ICouldBeRouter
                        SiteAnalyzers.ourBACnetManager.SubmitRoutesToNetwork(response as ExchTypeNetworkMessageIAmRouter);

                        // if its safe, upgrade our monitor to a router if it isn't one already
                        mon.UpgradeToRouterMonitorIfNecessary(response);

                        mon.BACnetNodeBeingMonitored.UpdateRoutableNetworkTables(response as ExchTypeNetworkMessageIAmRouter);
                    }
                }

            } catch (Exception eek) {
                // Timeouts are expected from nodes that do not route and are dropped silently. Any
                // other exception is reported, and the method continues.
                if (!(eek is TimeoutException)) {
                    Reports.MessagePanic($"m2737:[{eek}]");
                }
            }

            try {

                if (mon.BACnetNodeBeingMonitored is BACnetDevice) {
                    Reports.MessageTodo("m2580 - Remember to add this issue to our table of known issues.", ReleaseTarget.RELEASE);
                    BACnetProperty mn = ((BACnetDevice)mon.BACnetNodeBeingMonitored).bacnetDeviceObject.FindProperty(PROPERTY_ID.MODEL_NAME);
                    if (mn != null) {                     
                        string tt = mn.ToString();
                        // rota55E rota460 ... disqualified due to inconsistencies in the self-reporting table and Who-Is-Router-To-Network replies
                        if (tt.Equals("RTA460"))
                            return true;
                    }
                }
                Reports.MessageTodo("m2581 - expose these devices... ", ReleaseTarget.ALPHA);
                rt = mon.BACnetNodeBeingMonitored.ReadRoutingTable(true, false, 3, 5000, null);
                if (rt is RespTypeNetworkMessageInitRoutingTableAck) {  // routing table entries 

                    BaseLib.BreakPointTriggerSetFreePass();
                    // A routing-table ack upgrades the node to a router before its entries are
                    // stored, so routingFeatures is updated on the upgraded node.
                    mon.UpgradeToRouterMonitorIfNecessary(rt);

                    mon.BACnetNodeBeingMonitored.routingFeatures.UpdateRoutingTableEntries(((RespTypeNetworkMessageInitRoutingTableAck)rt).routingTable);

                }
            } catch (Exception eek) {
                if (!(eek is TimeoutException)) {                  
                    Reports.MessagePanic($"m2547:[{eek}]");
                }
            }

            return true;
        }

        /// <summary>
        // determine how to describe the origin of monitor's creation ...as a text string of suitable length
        /// </summary>
        /// <returns></returns>
        public string ShowDiscovery() {
            // Origins not listed here produce a placeholder string instead of throwing.
            switch (origin) {
                case MonitorOrigin.import: {
                        return "Import";
                    }
                case MonitorOrigin.bdtProbe: {
                        return "BDT probe";
                    }
                case MonitorOrigin.fdtProbe: {
                        return "FDT probe";
                    }
                case MonitorOrigin.opportunisticIAm: {
                        return "Opportunistic (I-Am)";
                    }
                case MonitorOrigin.opportunisticIAmRouter: {
                        return "Opportunistic (I-Am-Router)";
                    }
                case MonitorOrigin.opportunisticOther: {
                        return "Opportunistic (Other)";
                    }
                case MonitorOrigin.RouterDiscovery: {
                        return "Router Discovery";
                    }
                case MonitorOrigin.WhatIsNetworkNumber: {
                        return "Network_Number_Is";
                    }
                case MonitorOrigin.WhoIsDiscovery: {
                        return "WhoIs Discovery";
                    }
                default: {
                        Reports.MessageTodo("m2366");
                        return "m2370";
                    }
            }
        }

        /// <summary>
        /// called through BACnetMonitor.EstablishMonitor
        /// </summary>
        /// <param name="othermon"></param>
        public void Merge(BACnetMonitor othermon) {

            // A BACnetRouterDevice is never changed by a merge. Without this early return, a later
            // plain-device sighting would fall into the branch that replaces the node and drop its
            // routing data.
            if (BACnetNodeBeingMonitored is BACnetRouterDevice) {  // once its determined to be a device and a router, smmetimes reports that its just a generic node 
                return;
            }
            // This compares exact runtime types, so a subclass and its base count as different and
            // go on to the branches below.
            if (BACnetNodeBeingMonitored.GetType() == othermon.BACnetNodeBeingMonitored.GetType()) {
                return;   // same types ...nothing to do
            }
          
            // Device plus router information, in either order, becomes a BACnetRouterDevice built
            // from our existing node, so what this monitor already learned is kept.
            if ((BACnetNodeBeingMonitored is BACnetDevice) && (othermon.BACnetNodeBeingMonitored.isRouter)) {
                BACnetNodeBeingMonitored = new BACnetRouterDevice(BACnetNodeBeingMonitored);
            } else if (BACnetNodeBeingMonitored is BACnetRouter && (othermon.BACnetNodeBeingMonitored is BACnetDevice)) {
                BACnetNodeBeingMonitored = new BACnetRouterDevice(BACnetNodeBeingMonitored);
            } else if (othermon.BACnetNodeBeingMonitored is BACnetDevice) {
                // Here the other monitor's node object replaces ours outright, and nothing from
                // our previous node is carried over.
                BACnetNodeBeingMonitored = othermon.BACnetNodeBeingMonitored;                                      //^^ upgrading from BACnetRouterDevice (above) to BACnetDevice (here) results in loosing info eg, routeToNetworks 
            } else if (othermon.BACnetNodeBeingMonitored is BACnetRouter) {
                BACnetNodeBeingMonitored = new BACnetRouter(BACnetNodeBeingMonitored);
            } else {
                Reports.MessagePanic($"m2433 - [{this}] & [{othermon}]");
            }
        }

        /// <summary>
        /// This is null whenever there is no node or the node's route is not yet known. Most
        /// lookups and comparisons fall back to the device identifier in that case.
        /// </summary>
        public BACnetRoute bacnetRoute {
            get {
                return BACnetNodeBeingMonitored?.bacnetRouteUncertain;
            }
        }

        public BO_DeviceObject bacnetDeviceObject {
            get {
                if (BACnetNodeBeingMonitored is BACnetDevice)
                    return ((BACnetDevice)BACnetNodeBeingMonitored).bacnetDeviceObject;

                return null;
            }
        }



        /// <summary>
        ///  normally, we send ReadProperty request for devices we have already recognized and instantiated full object on
        ///  but in the case where we find a device e.g. on MS/TP where we haven't yet determined what device it is (it may even be a router)
        ///  we send using a monitor defined otherwise.   In those cases we need to send this ReadObject to a generically instantiated device
        ///  and upon receipt of valid response, re-reading the acquired Object-Identifier property instantiate it .. recast ourselves properly as a 
        ///  router (and perhaps device that is also a router)
        /// </summary>
        /// <param name="pid"></param>
        /// <param name="index"></param>
        /// <param name="timeoutsTolerated"></param>
        /// <param name="errorsTolerated"></param>
        /// <param name="timeout"></param>
        /// <param name="retries"></param>
        /// <returns></returns>
        public RespType ReadProperty(PROPERTY_ID pid, int index = -1, bool timeoutsTolerated = false, bool errorsTolerated = false,
            uint timeout = 5000, uint retries = 3, Stopwatch latencyStopwatch = null) {

            RespType rt;
            // Reads go straight to the device only when the node is a BACnetDevice that already
            // holds a device object. Any other node is sent the read through a temporary
            // BACnetDevice, and a successful Object_Identifier reply upgrades this monitor in
            // place.
            if (BACnetNodeBeingMonitored is BACnetDevice && ((BACnetDevice)BACnetNodeBeingMonitored).bacnetDeviceObject != null) {   // typical case 
                rt = ((BACnetDevice)BACnetNodeBeingMonitored).ReadPropertyResp(pid, index, timeoutsTolerated, errorsTolerated, timeout, retries, latencyStopwatch);
            } else {
                if (BACnetNodeBeingMonitored == null) {
                    SiteAnalyzers.LogError("m2435 - how can this be?");
                    // A missing node is reported to the caller as a timeout, so callers that
                    // tolerate timeouts carry on as if the peer had not answered.
                    rt = new RespTypeTimeout();
                } else {   // some other type of BACnetNode - need to rebuilt as a BACnetDevice 
                    // The temporary device uses BACNET_MAX_INSTANCE, which BACnet treats as a
                    // wildcard device instance, so the peer answers for itself without us knowing
                    // its instance yet. This wrapper is discarded after the read unless the reply
                    // triggers an upgrade.
                    BACnetDevice cb = new BACnetDevice(BACnetNodeBeingMonitored, BACnetEnums.BACNET_MAX_INSTANCE);

                    rt = cb.ReadPropertyResp(pid, index, timeoutsTolerated, errorsTolerated, timeout, retries, latencyStopwatch);
                    if (rt is RespTypeComplexAck) {  // got response                     

                        SiteAnalyzers.LogUnusual($"m2436 - Upgrading [{BACnetNodeBeingMonitored.GetType()}] to [{BACnetNodeBeingMonitored}] at [{rt.bacnetInPacket.timeStamp}]");
                        // Only a reply that carries Object_Identifier can drive the upgrade. Any
                        // other property read through this path ends in the "Bad move" log, and
                        // the node keeps its current type.
                        BACnetPropertyObjectIdentifier doid = rt.GetBACnetProperty() as BACnetPropertyObjectIdentifier;
                        if (doid != null) {
                            UpgradeToDeviceMonitorIfNecessary(doid);

                            BACnetDevice bd = BACnetNodeBeingMonitored as BACnetDevice;
                            if (bd == null) {
                                SiteAnalyzers.LogError("m2439-3 - Bad move");
                            } else {
                                if (bd.bacnetDeviceObject == null) {
                                    // is it ok just to loose the results of this read (the updatedpropertyvalue) ... since we have precisely just demonstrated that we didnt learn about that?  well no, but kind of I suppose.
                                } else
                                    bd.bacnetDeviceObject.EstablishPropertyWithUpdate(((BACnetProperty)doid));
                            }
                        } else {
                            SiteAnalyzers.LogError("m2440-4 - Bad move");
                        }

                    } else if (rt is RespTypeTimeout) {
                    } else {
                        SiteAnalyzers.LogError("m2441 - unexpected response [{0}]", rt);
                    }
                }
            }
            return rt;
        }





        private bool SanityCheck2(BACnetNode BACnetNodeBeingMonitored) {
            if ((BACnetNodeBeingMonitored is BACnetRouter || BACnetNodeBeingMonitored is BACnetRouterDevice)) {
                // This pairs with the BreakPointTriggerSetFreePass calls made just before router
                // and device upgrades. Its result is not acted on, so assignment is never blocked
                // here.
                if (!BaseLib.BreakPointTriggerUseFreePass()) {
                }
            }

            if (!(BACnetNodeBeingMonitored is BACnetDevice)) {
                return true;
            }

            BACnetDevice dev = BACnetNodeBeingMonitored as BACnetDevice;
            if (dev.bacnetDeviceObject == null) {   // about to build a BACnetDevice, but not passing a BACnetDeviceObject with it ...and not passing it in monitoredNode.
                Reports.MessagePanic("m2582 - " + dev);
                return false;
            }

            return true;
        }






        public void UpgradeToDeviceMonitorIfNecessary(ExchangeType exch) { if (exch?.GetBACnetProperty() is BACnetPropertyObjectIdentifier doid) UpgradeToDeviceMonitorIfNecessary(doid); }

        /// <summary>
        /// This does nothing for a node that is already a BACnetDevice. Otherwise the
        /// Object_Identifier value must be a BACnetDatatypeObjectIdentifier, or nothing changes and
        /// a panic is reported.
        /// </summary>
        public void UpgradeToDeviceMonitorIfNecessary(BACnetPropertyObjectIdentifier doid) {    // BACnetPropertyWithSingleValue via BACnetProperty

            if (BACnetNodeBeingMonitored is BACnetDevice) {
                return;
            }

            BACnetDatatypeObjectIdentifier deviceInstance = doid.value as BACnetDatatypeObjectIdentifier;
            if (deviceInstance != null) {     // the device identified itself by way of BACnetObject-Identifier (type==8, instance==deviceInstance)

                BaseLib.BreakPointTriggerSetFreePass();
                BACnetNodeBeingMonitored = BACnetDevice.UpgradeToDeviceIfNecessary(BACnetNodeBeingMonitored, deviceInstance);   // the bdo is instanced with the bacnetDev's bacnetInstance

                if (((BACnetDevice)BACnetNodeBeingMonitored).bacnetDeviceObject == null) {
                    Reports.MessagePanic("m2434 - h2");
                }
            } else {
                Reports.MessagePanic("m2454 - h3: " + doid);
            }
        }



        public void UpgradeToRouterMonitorIfNecessary(ExchangeType exchange) {

            // A null result means no change is needed, including when the node is already a
            // router, so the current node is kept.
            BACnetNode bm = BACnetNode.UpgradeToRouterIfNecessary(BACnetNodeBeingMonitored, exchange);
            if (bm == null) {   // this also happens when we know its already a router 
                return;
            }

            BACnetNodeBeingMonitored = bm;
        }



        internal void AddError(string error) {
            
            // Errors are de-duplicated by exact string, so repeats of the same error text are
            // recorded once.
            if (!data.errors.Contains(error))
                data.errors.Add(error);
        }


        /// <summary>
        /// Conveniece method   (compares two monitors, so we know if they refer to same device)
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(Object obj) {
            // When both monitors have routes, only the routes decide equality, even if their
            // device identifiers differ. The identifier is used only when a route is missing, and
            // monitors with neither are never equal.
            BACnetMonitor dev = obj as BACnetMonitor;
            if (dev == null)
                return false;

            if (bacnetRoute != null && dev.bacnetRoute != null) {
                return BACnetNodeBeingMonitored.bacnetRouteUncertain.Equals(dev.bacnetRoute);
            } 
            if (bacnetDeviceObject?.propObjectID != null && dev.bacnetDeviceObject?.propObjectID != null) {
                return bacnetDeviceObject.propObjectID.Equals(dev.bacnetDeviceObject.propObjectID);
            }
            return false;
        }

        /// <summary>
        /// Conveniece method (it's a name)
        /// </summary>
        /// <returns></returns>
        public override string ToString() {
            if (bacnetRoute == null) {
                if (BACnetNodeBeingMonitored is BACnetDevice)
                    return ((BACnetDevice)BACnetNodeBeingMonitored).bacnetDeviceObject.propertyObjectList?.ToString() ?? "m2442";
                return "Unknown";
            }

            return bacnetRoute.ToString();
        }


        public BACnetProperty GetProperty(PROPERTY_ID propertyID) {
            if (BACnetNodeBeingMonitored == null)
                return null;
            if (!(BACnetNodeBeingMonitored is BACnetDevice))
                return null;
            if (((BACnetDevice)BACnetNodeBeingMonitored).bacnetDeviceObject == null)
                return null;
            return ((BACnetDevice)BACnetNodeBeingMonitored).bacnetDeviceObject.FindProperty(propertyID);
        }


        public override int GetHashCode() {
            return base.GetHashCode();
        }


        /// <summary>
        /// This orders monitors by route when both have one, and otherwise by device identifier
        /// when both are devices. Failing both, a monitor without a route sorts after one with a
        /// route.
        /// </summary>
        public int CompareTo(BACnetMonitor other) {

            if (bacnetRoute != null && other.bacnetRoute != null) {
                return bacnetRoute.CompareTo(other.bacnetRoute);
            } else if (BACnetNodeBeingMonitored is BACnetDevice && other.BACnetNodeBeingMonitored is BACnetDevice) {
                return ((BACnetDevice)BACnetNodeBeingMonitored).bacnetDeviceObject.propObjectID.CompareTo(((BACnetDevice)other.BACnetNodeBeingMonitored).bacnetDeviceObject.propObjectID);
            } else if (bacnetRoute == null)
                return 1;

            return -1;
        }


        /// <summary>
        /// conveniece method for .GetIfAlreadyExists()
        /// </summary>
        /// <param name="monitoredDeviceList"></param>
        /// <param name="addr"></param>
        /// <returns></returns>
        internal static BACnetMonitor Find(List<BACnetMonitor> monitoredDeviceList, IPEndPoint addr) {
            // This overload takes no lock, so the list must not change while it runs. The first
            // endpoint match wins.
            foreach (BACnetMonitor dev in monitoredDeviceList) {
                BACnetMACaddress mac = dev.bacnetRoute?.bacnetAddress.mac;
                if (mac is BACnetMACaddressIPEP macEPtype) {
                    if (macEPtype.ipEndPoint.Equals(addr)) {
                        return dev;      // if we already have a copy of this, don't create a new one 
                    }
                }

            }

            return null;
        }



        // for example return the device we are already monitoring for use with opportunistic monitors (re-examine old papers)
        internal static BACnetMonitor Find(List<BACnetMonitor> monitoredDeviceList, BACnetMonitor other) {
            lock (monitoredDeviceList) {
                foreach (BACnetMonitor dev in monitoredDeviceList) {
                    if (dev.bacnetRoute != null && other.bacnetRoute != null) {
                        if (dev.bacnetRoute.Equals(other.bacnetRoute))
                            return dev;
                    }
                    // This is checked even after a route mismatch. Two devices on different routes
                    // with the same identifier still match here.
                    if (dev.BACnetNodeBeingMonitored is BACnetDevice && other.BACnetNodeBeingMonitored is BACnetDevice) {
                        BACnetPropertyObjectIdentifier doi1 = ((BACnetDevice)dev.BACnetNodeBeingMonitored).bacnetDeviceObject.propObjectID;
                        BACnetPropertyObjectIdentifier doi2 = ((BACnetDevice)other.BACnetNodeBeingMonitored).bacnetDeviceObject.propObjectID;
                        if (doi1.Equals(doi2)) {
                            return dev;
                        }
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// this method used to determine if we have seen this router before 
        /// </summary>
        /// <param name="monitoredDeviceList"></param>
        /// <param name="networkNumber"></param>
        /// <returns></returns>
        internal static BACnetMonitor FindRouter(List<BACnetMonitor> monitoredDeviceList, ushort networkNumber) {
            // This also takes no lock. The first router whose accessible networks include
            // networkNumber is returned.
            foreach (BACnetMonitor mon in monitoredDeviceList) {
                if (mon.BACnetNodeBeingMonitored.isRouter) {
                    List<ushort> accessibleNetworks = mon.AccessibleNetworks();
                    if (accessibleNetworks.Contains(networkNumber))
                        return mon;
                }
            }
            return null;
        }


        public static void UpdateMQTT_Latency(BACnetMonitor dev, double latency) {
        }




        /// <summary>
        /// update broadcast stat for priciple device involved
        /// </summary>
        /// <param name="mon"></param>
        /// <param name="bcastType"></param>
        /// <param name="furtherDetail"></param>
        public static void UpdateBroadcastStats(BACnetMonitor mon, GBT bcastType, string furtherDetail) {

            mon.broadcastStats.UpdateBroadcastStats(bcastType, furtherDetail);
        }




        /// <summary>
        /// Post-process the packet - for example - if it's a broadcast (global, or in any network) record it 
        /// </summary>
        public static void RecordIfGlobalBroadcast(ExchangeType exch, BACnetMonitor mon) {
            // I-Am-Router, Who-Is-Router-To-Network, Router-Busy and Router-Available return
            // early. They update only this monitor's stats and never reach the site-wide totals
            // below.
            GBT bcastType;
            string furtherDetail=null;

            if (exch is ReqTypeWhoHas oMsg) {
                bcastType = GBT.Who_Has;
                furtherDetail = exch.ToString();
            } else if (exch is ExchTypeNetworkMessageIAmRouter iamr) {
                bcastType = GBT.I_Am_Router_to_Network;
                furtherDetail = exch.ToString();
                UpdateBroadcastStats(mon, bcastType, furtherDetail);
                UpdateBroadcastStats(mon, GBT.All, furtherDetail);
                return;
            } else if (exch is ReqTypeWhoIs whoIs) {
                furtherDetail = exch.ToString();
                bcastType = GBT.Who_Is;
            } else if (exch is ReqTypeIAm iAm) {
                // I-Am is counted with a null detail string.
                bcastType = GBT.I_Am;
            } else if (exch is ReqTypeIHave iHave) {
                furtherDetail = exch.ToString();
                bcastType = GBT.I_Have;
            } else if (exch is RespTypeNetworkMessageRejectMessageToNetwork) {
                furtherDetail = exch.ToString();            // good for example sending WHO_IS_ROUTER_TO_NETWORK (when the target network is already directly accessible)
                bcastType = GBT.Reject_Message_to_Network;
            } else if (exch is ExchTypeNetworkNumberIs) {
                furtherDetail = exch.ToString();
                bcastType = GBT.Network_Number_Is;
            } else if (exch is ReqTypeNetworkMessageWhatIsNetworkNumber) {
                furtherDetail = exch.ToString();
                bcastType = GBT.What_Is_Network_Number;
            } else if (exch is ReqTypeCOVunconfirmed cov) {
                furtherDetail = exch.ToString();
                APDUunconfirmedServiceRequestCOVnotification apdu = exch.bacnetInPacket.messageAPDU as APDUunconfirmedServiceRequestCOVnotification;
                // For COV notifications the generic detail set just above is overwritten. The
                // replacement shows the source address padded to 32 characters and the object ID
                // padded to 12.
                furtherDetail = $"      {exch.bacnetRoute.bacnetAddress, -32} {apdu.objectID, -12}";
                bcastType = GBT.Unconfirmed_COV;
            } else if (exch is ReqTypeNetworkMessageWhoIsRouterToNetwork wrttm) {
                furtherDetail = exch.ToString();
                bcastType = GBT.Who_Is_Router_to_Network;
                UpdateBroadcastStats(mon, bcastType, furtherDetail);
                UpdateBroadcastStats(mon, GBT.All, furtherDetail);
                return;
            } else if (exch is ReqTypeUnconfirmedRequest) {
                furtherDetail = exch.ToString();
                bcastType = GBT.Unknown;
            } else if (exch is RespTypeComplexAck || exch is RespTypeSimpleAck || exch is RespTypeNetworkMessageInitRoutingTableAck) {   // never broadcast       
                return;
            } else if (exch is ReqTypeNetworkMessageRouterBusyToNetwork) {
                Reports.MessageTodo("m2585 - why 2 different types of routerbusytonetwork?", ReleaseTarget.ALPHA);
                bcastType = GBT.Router_Busy_to_Network;
                furtherDetail = exch.ToString();
                UpdateBroadcastStats(mon, bcastType, furtherDetail);
                UpdateBroadcastStats(mon, GBT.All, furtherDetail);
                return;
            } else if (exch is RespTypeNetworkMessageRouterBusyToNetwork) {
                Reports.MessageTodo("m2586 - why 2 different types of routerbusytonetwork? (make one, see below, exchtyperouterAvailable...", ReleaseTarget.ALPHA);
                bcastType = GBT.Router_Busy_to_Network;
                furtherDetail = exch.ToString();
                UpdateBroadcastStats(mon, bcastType, furtherDetail);
                UpdateBroadcastStats(mon, GBT.All, furtherDetail);
                return;
            } else if (exch is ExchTypeNetworkMessageRouterAvailableToNetwork) {
                bcastType = GBT.Router_Available_to_Network;
                furtherDetail = exch.ToString();
                UpdateBroadcastStats(mon, bcastType, furtherDetail);
                UpdateBroadcastStats(mon, GBT.All, furtherDetail);
                return;
            } else {
                furtherDetail = exch.ToString();
                bcastType = GBT.Unknown;
            }
            UpdateBroadcastStats(mon, bcastType, furtherDetail);
            UpdateBroadcastStats(mon, GBT.All, furtherDetail);

            SiteAnalyzers.siteBroadcastStats.UpdateBroadcastStats(bcastType, furtherDetail);        // records GlobalBroadcastTypes but no reference to source
            SiteAnalyzers.siteBroadcastStats.UpdateBroadcastStats(GBT.All, furtherDetail);
        }


        /// <summary>
        /// This method is called only _AFTER_ at least one message request-response sequence with
        /// a given device.  Part of the device's critStats, in other words they aren't session stats.
        /// </summary>
        /// <param name="latency"></param>
        public void UpdateMeasurements(Stopwatch latency) {
            // The caller must stop the stopwatch before handing it over. A running one throws
            // ProtocolException.
            if (latency.IsRunning) {
                throw new ProtocolException();
            }
            // The lock on this monitor keeps critStats and the measurement list consistent when
            // replies are handled on several threads.
            lock (this) {
                // This converts ticks to milliseconds. For example, with Frequency 10,000,000 and
                // 2,500,000 elapsed ticks, 2,500,000 / 10,000 gives 250 ms.
                double elapsedtime = latency.ElapsedTicks / ((double)Stopwatch.Frequency / 1000);
                // An over-long measurement is reported but still recorded below.
                if (elapsedtime > SiteAnalyzers.measurementTimeoutValue) {
                    Reports.MessagePanic("m2592 - overtime!");
                }
                critStats.UpdateMeasurements(elapsedtime);
                Reports.MessageTodo("mxxxx", ReleaseTarget.RELEASE);
                data.responseMeasurementList.Add(elapsedtime);
                // The history is capped at 10,000 samples by dropping the oldest first. Each
                // RemoveAt(0) shifts the whole list.
                while (data.responseMeasurementList.Count > 10000)
                    data.responseMeasurementList.RemoveAt(0);
                UpdateMQTT_Latency(this, elapsedtime);
            }
        }




        /// <summary>
        /// called by discard unmatchedrepslist when a remote tsm has expired or the look for latency value has gone unanswered 
        /// </summary>
        public void UpdateFailureMeasurements() {
            lock (this) {
                critStats.UpdateFailureMeasurements();
                critStats.seqTimeouts += 1;
                // offlineCount increases only when the timeout count reaches exactly 3. Further
                // timeouts in the same run do not add to it again.
                if (critStats.seqTimeouts == 3) {
                    SiteAnalyzers.LogUnusual($"Device {this} has just gone offline");
                    critStats.offlineCount++;
                }
                UpdateMQTT_Latency(this, 0);
            }
        }

        public bool EqualsRouteOrID(BACnetMonitor other) {
            if (other == null)
                return false;
            if (bacnetRoute != null && other.bacnetRoute != null)
                return this.bacnetRoute.Equals(other.bacnetRoute);
            if (BACnetNodeBeingMonitored is BACnetDevice && other.BACnetNodeBeingMonitored is BACnetDevice)
                return  ((BACnetDevice)BACnetNodeBeingMonitored).bacnetDeviceObject.propObjectID.Equals(((BACnetDevice)other.BACnetNodeBeingMonitored).bacnetDeviceObject.propObjectID);
            return false;
        }

        /// <summary>
        /// Identifiers that are missing on either side give false instead of throwing.
        /// </summary>
        internal bool EqualsID(BACnetMonitor other) {
            if (BACnetNodeBeingMonitored is BACnetDevice && other.BACnetNodeBeingMonitored is BACnetDevice) {
                if (((BACnetDevice)BACnetNodeBeingMonitored)?.bacnetDeviceObject?.propObjectID == null)
                    return false;
                if (((BACnetDevice)other.BACnetNodeBeingMonitored)?.bacnetDeviceObject?.propObjectID == null)
                    return false;
                return ((BACnetDevice)BACnetNodeBeingMonitored).bacnetDeviceObject.propObjectID.Equals(((BACnetDevice)other.BACnetNodeBeingMonitored).bacnetDeviceObject.propObjectID);
            }

            return false;
        }

        internal List<ushort> AccessibleNetworks() {
            // This needs a non-null bacnetRoute. A missing manager is reported and gives null, not
            // an empty list.
            BACnetManager mgr = bacnetRoute.commChannel.bacnetManager;
            if (mgr == null) {
                Reports.MessagePanic("m2444 - could not find BACnetManager for " + this);
                return null;
            }

            return mgr.AccessibleNetworkList(bacnetRoute.bacnetAddress.mac);
        }


        public void ClearBroadcastStats() {
            broadcastStats.ClearStats();
        }
    }
}
