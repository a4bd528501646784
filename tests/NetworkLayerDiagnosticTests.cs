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
using Xunit.Abstractions;
using static BACnetLibrary.BACnetEnums;

namespace BACnet_Site_Auditor.Tests
{
    /// <summary>
    /// The diagnostics host for the network layer diagnostics: our channel on 127.0.0.1:47870, the stand-in 470001 on 47871
    /// </summary>
    public sealed class NetworkLayerFixture : DiagnosticHost
    {
        public const uint StandIn = 470001;

        public NetworkLayerFixture() : base("NetworkLayerDiagnosticTests", 47870, StandIn, 47871, 470099)
        {
        }
    }

    [Collection("Loopback site")]
    public class NetworkLayerDiagnosticTests : IClassFixture<NetworkLayerFixture>
    {
        readonly NetworkLayerFixture fx;
        readonly ITestOutputHelper output;

        public NetworkLayerDiagnosticTests(NetworkLayerFixture fx, ITestOutputHelper output)
        {
            this.fx = fx;
            this.output = output;
        }

        /// <summary>
        /// Decode needs a source endpoint, and every round trip uses this one.
        /// </summary>
        static readonly myIPEndPoint from = new myIPEndPoint("127.0.0.1:47808");

        static BACnetInPacket RoundTrip(BACnetOutPacket pkt)
        {
            // Encode and then decode, so a passing assert shows the encoder and decoder agree on
            // the message.
            return BACnetInPacket.Decode(pkt.ToBytes(), from);
        }

        List<Diagnostic> RunAndReport(params Type[] types)
        {
            List<Diagnostic> diags = fx.Run(types);
            foreach (Diagnostic d in diags)
            {
                // One line per diagnostic (type, marked, level, shown text), so a failed assert
                // can be read off the test output.
                output.WriteLine("{0} | {1} | {2} | {3}", d.GetType().Name, d.diagnosticMarked, d.diagNotificationLevel?.GetType().Name, string.Join(" / ", fx.Shown(d)));
            }
            return diags;
        }

        [Fact]
        public void NetworkLayerMessageDiagnosticsEndInTheirNotARouterOrNoTransponderHandling()
        {
            // the 10.2.2.1-A family lists itself only in developer mode
            bool developerMode = Reporters.Reports.developerMode;
            Reporters.Reports.developerMode = true;
            List<Diagnostic> diags;
            try
            {
                diags = RunAndReport(
                typeof(BC_10_2_2_7_2_Unknown_Network_Layer_Message_Type),
                typeof(BC_10_2_2_2_3_A_Nearside_Network_Number_is_Specified_and_the_Router_Does_Not_Respond),
                typeof(BC_10_2_2_2_1_Respond_to_WhoǂIsǂRouterǂToǂNetwork_with_IǂAmǂRouterǂToǂNetwork_when_no_Network_Number_specified),
                typeof(BC_10_2_2_2_2_A_Respond_to_WhoǂIsǂRouterǂToǂNetwork_with_IǂAmǂRouterǂToǂNetwork_with_known_Network_Number),
                typeof(BC_10_2_2_4_3_Receiving_Messages_for_a_busy_Router_ǂ_Requires_BTT_Transponder),
                typeof(BC_10_2_3_6_1_Failed_Attempt_To_Locate_Downstream_Routers_ǂ_Requires_BTT_Transponder),
                typeof(BC_10_2_5_Hop_Count_Protection_ǂ_Requires_BTT_Transponder),
                typeof(BC_10_2_X2_endRef_Routers_Execute_WhatǂIsǂNetworkǂNumber),
                typeof(BTL_IG_2_15_A_MAC_Address_LTE_7));
            }
            finally
            {
                Reporters.Reports.developerMode = developerMode;
            }
            // Take(7) relies on the router-only types being the first seven passed.
            Assert.All(diags.Take(7), d => Assert.IsType<diagNotificationIgnore>(d.diagNotificationLevel));
            Assert.All(diags.Take(7), d => Assert.Contains(fx.Shown(d), t => t.Contains("requires that the IUT be a BACnet Router")));
            // What-Is-Network-Number has no router precondition: the stand-in's silence fails it
            Assert.IsType<diagNotificationFail>(diags[7].diagNotificationLevel);
            Assert.Contains(fx.Shown(diags[7]), t => t.Contains("nothing within 5000 ms"));
            // source MACs of 1 to 7 octets: the stand-in answers each with the same DADR
            Assert.IsType<diagNotificationSuccess>(diags[8].diagNotificationLevel);
        }

        [Fact]
        public void RoutingTableDiagnosticsEndInTheirNotARouterHandling()
        {
            List<Diagnostic> diags = RunAndReport(typeof(BC_10_2_2_6_1_Query_Routing_Table), typeof(BITS_00018_Check_Port_ID));
            Assert.All(diags, d => Assert.IsType<diagNotificationIgnore>(d.diagNotificationLevel));
            // 10.2.2.6.1 counts as a write diagnostic (Initialize-Routing-Table), and nobody is logged in
            Assert.Contains(fx.Shown(diags[0]), t => t.Contains("logged in"));
            Assert.Contains(fx.Shown(diags[1]), t => t.Contains("requires that the IUT be a BACnet Router"));
        }

        /// <summary>
        /// The names in the node's List of Tests after ActiveDiagSetup.AddDiagList, with the filter files in the node's parameters
        /// </summary>
        List<string> DiagList(string include, string exclude)
        {
            // These are the shared fixture node's parameters. They go back to null even if
            // AddDiagList throws, so other tests see no filter.
            BACnetNodeParameters parameters = fx.standInNode.bacnetNode.bacnetNodeParameters;
            parameters.includeFilterFilename = include;
            parameters.excludeFilterFilename = exclude;
            try
            {
                // AddDiagList builds tree nodes, so it runs on the UI thread.
                return fx.OnUI(() => ActiveDiagSetup.AddDiagList(fx.standInNode).Nodes.OfType<TreeNodeDiagnostic>().Select(t => t.diagnostic.ToString()).ToList());
            }
            finally
            {
                parameters.includeFilterFilename = parameters.excludeFilterFilename = null;
            }
        }

        static string FilterFile(params string[] names)
        {
            string file = Path.Combine(Path.GetTempPath(), "filter " + Guid.NewGuid() + ".xml");
            using (FileStream fs = File.Create(file))
            {
                // The filter file is just the list of names, written with XmlSerializer.
                new System.Xml.Serialization.XmlSerializer(typeof(FilterToSerialize)).Serialize(fs, new FilterToSerialize { filterList = names.ToList() });
            }
            return file;
        }

        [Fact]
        public void AddDiagListBuildsTheWholeListAndAppliesTheNodesFilters()
        {
            List<string> all = DiagList(null, null);
            Assert.Contains(all, n => n.Contains("BIT00005"));
            Assert.Contains(all, n => n.Contains("10.2.X2"));
            Assert.True(all.Count > 200, all.Count + " diagnostics");
            // Names are unique, so a filter naming one diagnostic matches exactly one entry.
            Assert.Equal(all.Count, all.Distinct().Count());

            List<string> excluded = DiagList(null, FilterFile(all[0]));
            // Excluding the first name leaves all the others in their original order.
            Assert.Equal(all.Skip(1), excluded);

            List<string> included = DiagList(FilterFile(all[1], all[2]), null);
            // An include filter keeps only the named ones, in list order.
            Assert.Equal(new[] { all[1], all[2] }, included);
        }

        [Fact]
        public void BVLLDiagnosticsGetTheNakOfANonBBMDAndAnIAmToAForwardedWhoIs()
        {
            // the stand-in is not a BBMD: it answers a Read-BDT with a BVLC-Result NAK, and a Who-Is in a Forwarded-NPDU with an I-Am
            List<Diagnostic> diags = RunAndReport(typeof(BC_14_1_2_Read_Broadcast_Distribution_Table_Non_BBMD),
                typeof(BITS_01300_Confirm_Broadcast_Distribution_Table_has_Own_IP), typeof(BITS_00054_Issuing_WhoǂIs_Using_Forwarded_Message));
            Assert.True(diags[0].diagnosticMarkedSuccessful);
            Assert.IsType<diagNotificationIgnore>(diags[1].diagNotificationLevel);
            // The NAK is accepted but leaves this diagnostic ignored rather than passed.
            Assert.Contains(fx.Shown(diags[1]), t => t.Contains("A NAK response is acceptable"));
            Assert.True(diags[2].diagnosticMarkedSuccessful);
        }

        [Fact]
        public void NetworkMessagesAndBVLLRequestsTheDiagnosticsSendEncode()
        {
            Assert.Equal(new byte[] { 0x81, 0x02, 0x00, 0x04 }, new BVLCoutPacket(fx.standInNode.bacnetNode, BVLC_FUNCTION.BVLC_READ_BROADCAST_DISTRIBUTION_TABLE).ToBytes());
            Assert.Equal((ushort)7, ((NetworkMessageWhoIsRouterToNetwork)RoundTrip(new BACnetOutPacket(new NetworkMessageWhoIsRouterToNetwork(7), null, true)).bacnetMessage).network);
            // The network number is optional. Left out, it decodes back as null.
            Assert.Null(((NetworkMessageWhoIsRouterToNetwork)RoundTrip(new BACnetOutPacket(new NetworkMessageWhoIsRouterToNetwork(null), null, true)).bacnetMessage).network);
            Assert.Equal(new ushort[] { 3, 4 }, ((NetworkMessageRouterAvailableToNetwork)RoundTrip(new BACnetOutPacket(new NetworkMessageRouterAvailableToNetwork(new List<ushort> { 3, 4 }), null, true)).bacnetMessage).networks);
            NetworkMessageInitializeRoutingTable init = (NetworkMessageInitializeRoutingTable)RoundTrip(new BACnetOutPacket(
                new NetworkMessageInitializeRoutingTable(new List<RoutingTableEntry> { new RoutingTableEntry(12, 3) }), null, false)).bacnetMessage;
            Assert.Equal(12, init.routingTable.Single().networkNumber);
            Assert.Equal(3, init.routingTable.Single().BACnetRouterPortID);
            NetworkMessageICouldBeRouterToNetwork icb = (NetworkMessageICouldBeRouterToNetwork)RoundTrip(new BACnetOutPacket(new NetworkMessageICouldBeRouterToNetwork(9, 50), null, false)).bacnetMessage;
            Assert.Equal((ushort)9, icb.network);
            Assert.Equal(50, icb.performanceIndex);
            // a reserved message type (0x14..0x7F) comes back as it went
            NetworkMessageOther other = (NetworkMessageOther)RoundTrip(new BACnetOutPacket(new NetworkMessageOther((MessageTypeNet.NETWORK_MESSAGE_TYPE)0x7F, new byte[] { 1, 2 }), null, false)).bacnetMessage;
            // The payload is not compared here, only the message type.
            Assert.Equal((MessageTypeNet.NETWORK_MESSAGE_TYPE)0x7F, other.messageType);
            // as the router diagnostics build them: a source address puts SNET/SADR in the NPCI (control 0x88)
            BACnetOutPacket p = new BACnetOutPacket(fx.standInNode.device, MessageTypeNet.NETWORK_MESSAGE_TYPE.WHO_IS_ROUTER_TO_NETWORK);
            p.networkMessage.AddNetworkNumber(7003);
            p.SetSourceAddress(new ADR(7005, new BACnetMACAddressMSTP(6)));
            Assert.Equal(new byte[] { 0x81, 0x0A, 0x00, 0x0D, 0x01, 0x88, 0x1B, 0x5D, 0x01, 0x06, 0x00, 0x1B, 0x5B }, p.ToBytes());
            // a vendor ID goes on the wire only with a proprietary message type (0x80..0xFF), not with a reserved one
            p = new BACnetOutPacket(new BACnetRouteBroadcastGlobal(fx.channel));
            p.SetNetworkLayerMessageFunction(MessageTypeNet.NETWORK_MESSAGE_TYPE.reserved_range_start);
            p.SetVendorID(VendorID.BACnetStackAtSourceForge);
            Assert.Equal(new byte[] { 0x81, 0x0B, 0x00, 0x0B, 0x01, 0xA0, 0xFF, 0xFF, 0x00, 0xFF, 0x14 }, p.ToBytes());
        }
    }
}
