namespace Diagnostics
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Windows.Forms;
    using Reporters;
    using BaseLibrary;
    using BACnetLibrary;
    using GUILibrary;
    using Bacnet_Basic_Printer_Control;
    using DiagnosticPrivate;
    using DiagnosticSupport;
    using DeviceKnowledgebase;
    using GUILibrary.Tree_Node;
    using xmlEPICSconfigurationLib;

    public class BC_10_2_2_2_2_B_Respond_to_WhoǂIsǂRouterǂToǂNetwork_with_IǂAmǂRouterǂToǂNetwork_with_known_Network_Number_ǂ_Requires_BTT_Transponder : BC_10_2_2_2_2_A_Respond_to_WhoǂIsǂRouterǂToǂNetwork_with_IǂAmǂRouterǂToǂNetwork_with_known_Network_Number
    {
        public BC_10_2_2_2_2_B_Respond_to_WhoǂIsǂRouterǂToǂNetwork_with_IǂAmǂRouterǂToǂNetwork_with_known_Network_Number_ǂ_Requires_BTT_Transponder(
                TreeNodeBACnetNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            this.requiresDeviceObject = false;
            this.requiresDirectlyConnected = true;
            this.approximateDurationSeconds = 2;
            this.isTransponderTest = true;
        }

        // =============== DIAGNOSTIC  EXECUTION   ===============
        protected override void Execute()
        {
            // The true argument is the only change from the base test's run. What it switches is
            // decided inside ExecuteHelper.
            this.ExecuteHelper(true);
        }
    }

    public class BC_10_2_2_2_3_A_Nearside_Network_Number_is_Specified_and_the_Router_Does_Not_Respond : BC_10_2_2_1_A_Forward_IǂAmǂRouterǂToǂNetwork_ǂ_Requires_BTT_Transponder
    {
        public BC_10_2_2_2_3_A_Nearside_Network_Number_is_Specified_and_the_Router_Does_Not_Respond(
                TreeNodeBACnetNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            this.requiresDeviceObject = false;
            this.requiresDirectlyConnected = true;
            this.approximateDurationSeconds = 4;
            // This Execute uses no BTT, so the flag is cleared even though the base class is a
            // transponder test.
            this.isTransponderTest = false;
        }

        // =============== DIAGNOSTIC  EXECUTION   ===============
        protected override void Execute()
        {
            // Ask router under test for route to a network (not known). expect NO response.
            Diagnostic.Log("Now ask the router for the router to this network, there should be NO response.");
            // The number of the network the tester sits on is used on purpose. The router should
            // answer for networks behind its other ports, not for the one the request arrived
            // from, so silence is the expected result.
            ushort Network_Number_Of_Network_Connected = bacnetNode.EstablishLocalNetworkNumber(); 

            Reports.MessageTodo("m2678 - actually... there may be hundreds of NNs on this side of the router. Test them all");
            this.bacnetManager.SendWhoIsRouterLocalBroadcast(Network_Number_Of_Network_Connected);
            ReqType rt;
            // Each wait can last up to 5000 ms, so with both phases the test can take about 10 s.
            int timeout = 5000;
            // These three flags and the message type are passed unchanged to both waits below.
            // Only a timeout counts as a pass; any other result fails the test.
            bool isAnythingBut = true;	    // normally false
            bool thisIsHop = false;			// normally false
            bool Reverse_Path = false;      // normally false
            rt = WaitForRequest((uint)timeout, isAnythingBut, thisIsHop, Reverse_Path, (BACnetNode)null, null, null, MessageTypeNet.NETWORK_MESSAGE_TYPE.I_AM_ROUTER_TO_NETWORK);
            if (rt is ReqTypeTimeout)       // timeout OK. Successful test
            {
                Diagnostic.Log("Sending a directed message Who-Is-Router-to-Network.");
                // Try a directed message to the particular running Network number not known),  expect NO response
                BACnetOutPacket pkt = new BACnetOutPacket(this.bacnetNode, MessageTypeNet.NETWORK_MESSAGE_TYPE.WHO_IS_ROUTER_TO_NETWORK);
                pkt.networkMessage.AddNetworkNumber(Network_Number_Of_Network_Connected);
                pkt.EncodeAndSendPacket(false);

                // wait for a response
                rt = WaitForRequest((uint)timeout, isAnythingBut, thisIsHop, Reverse_Path, (BACnetNode)null, null, null, MessageTypeNet.NETWORK_MESSAGE_TYPE.I_AM_ROUTER_TO_NETWORK);
                if (rt is ReqTypeTimeout)       // timeout OK. Successful test
                {
                    MarkDiagnosticSuccess();
                }
                else                              // got a response.  Fail test.
                {
                    MarkDiagnosticFailed("tpde00892 - Received a response. This means the test fails.");
                }
            }
            else                              // got a response.  Fail test.
            {
                MarkDiagnosticFailed("tpde01032 - Received a response. This means the test fails.");
            }
        }
    }

    public class BC_10_2_2_2_4_An_unknown_and_unreachable_Network_Number_is_Specified_and_the_Router_Does_Not_Respond_ǂ_Requires_BTT_Transponder : BC_10_2_2_1_A_Forward_IǂAmǂRouterǂToǂNetwork_ǂ_Requires_BTT_Transponder
    {
        public BC_10_2_2_2_4_An_unknown_and_unreachable_Network_Number_is_Specified_and_the_Router_Does_Not_Respond_ǂ_Requires_BTT_Transponder(
                TreeNodeBACnetNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            this.requiresDeviceObject = false;
            this.requiresDirectlyConnected = true;
            this.approximateDurationSeconds = 4;
            this.isTransponderTest = true;
        }

        protected override void Execute()
        {
            /// We are assuming here that we are connected directly to the router, so we check the network number on our
            /// side of the router
            BTTforDiagnostics sut_btt = FindUsefulBTT();

            if (sut_btt == null)
            {
                MarkDiagnosticSkippingTest("tpde01033 - Could not find a BTT Transponder anywhere. Set one up to complete this test.");
                return;
            }

            // Try a directed message to an unknown running Network number, expect NO response
            Diagnostic.Log("Find unused Network Number");
            // The same number is used in the broadcast and in the BTT check, so the message the
            // BTT reports can be matched to this request.
            ushort sut_unusedNetwork = FindUnusedNetworkNumber();
            Diagnostic.Log(string.Format("Now ask the router for the route to UNKNOWN Network Number {0}, there should be NO response.", sut_unusedNetwork));

            bacnetManager.SendWhoIsRouterLocalBroadcast(sut_unusedNetwork);

            // wait for a response
            RespType rt = WaitForResponse(5000, true, false, false);
            // Silence alone is not enough to pass. The BTT must also have seen the
            // Who-Is-Router-To-Network for the same unused number, which shows the router passed
            // the request on instead of dropping it.
            if (rt is RespTypeTimeout)       // timeout OK. Successful test
            {
                // Check the BTT saw the Who-Is-Router-To-Network.
                // The BTT is up the line, NN doesn't matter since the BTT is accepting any Network Number.
                // If the BTT doesn't get the message, we are testing the wrong BTT.
                bool issawok = sut_btt.ConfirmBTTsaw(MessageTypeNet.NETWORK_MESSAGE_TYPE.WHO_IS_ROUTER_TO_NETWORK, sut_unusedNetwork);
                if (issawok)
                {
                    MarkDiagnosticSuccess();
                }
                else
                    MarkDiagnosticFailed("tpde00949 - BTT did not see the Who-Is-Router-To-Network message");
            }
            else	// got a response.  This means that the UUT (router) thought that we asked for a network number it knew about.
            {
                MarkDiagnosticFailed("tpde00891 - Received a response. This means the test fails.");
                return;
            }
        }
    }

    public class BC_10_2_2_2_5_An_Unknown_Network_is_Discovered_ǂ_Requires_BTT_Transponder : BC_10_2_2_1_A_Forward_IǂAmǂRouterǂToǂNetwork_ǂ_Requires_BTT_Transponder
    {
        public BC_10_2_2_2_5_An_Unknown_Network_is_Discovered_ǂ_Requires_BTT_Transponder(
                myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            // Only these two settings differ. The others come from the base constructor.
            this.isTransponderTest = true;
            // The 25 s covers the 20 s collection window below plus the setup steps.
            this.approximateDurationSeconds = 25;
        }

        protected override void Execute()
        {
            /// We are assuming here that we are connected directly to the router, so we check the network number on 
            /// our side of the router

            BTTforDiagnostics sut_btt = FindUsefulBTT();

            if (sut_btt == null)
            {
                return;
            }

            /// We are assuming here that we are connected directly to the router, so we check the network number on 
            /// our side of the router
            ushort sut_unusedNetwork = FindUnusedNetworkNumber();

            // The list always holds one entry, so sut_netList[0] is always sut_unusedNetwork.
            List<ushort> sut_netList = new List<ushort>();    // so we can set it to send more than 1
            sut_netList.Add(sut_unusedNetwork);

            // Now make the BTT pretend to be a router to that Network number
            string cmt = sut_netList[0].ToString();
            Diagnostic.Log("Instructing the BTT to pretend to be a router to given Network number " + cmt);
            // Once the BTT claims a route to the unused number, the router under test has a way to
            // learn it and should answer the broadcast below.
            bool issawok = sut_btt.BTTtoActAsRouterToNetwork(sut_unusedNetwork);

            if (!issawok)
            {
                MarkDiagnosticSkippingTest("tpde00907 - BTT could not execute instruction for some reason");
                return;
            }

            // Now issue a Who-Is-Router-To-Network with NNN as network. (NOTE this should be LOCAL DOWN LINE)
            cmt = sut_netList[0].ToString();
            Diagnostic.Log("Now issue a Who-Is-Router-To-Network for Network Number " + cmt);
            bacnetManager.SendWhoIsRouterLocalBroadcast(sut_unusedNetwork);

            cmt = sut_unusedNetwork.ToString();

            // get the responses
            ExchangeType rt;
            const int acquireTimer = 20000;
            Diagnostic.Log("Waiting 20 seconds to accumulate I-Am-Router-To-Network " + cmt);
            var acquireLingerTimer = new LingerTimer(acquireTimer);      // ms

            int countReceived = 0;
            // The loop keeps going for the whole window after the first answer arrives, so
            // duplicate answers are counted too. One pass can add up to a further 5000 ms wait, so
            // the total time can run past 20 s.
            while (acquireLingerTimer.stillLingering)
            {
                bool isAnythingBut = true;	    // normally false
                bool thisIsHop = false;			// normally false
                bool Reverse_Path = false;      // normally false

                rt = WaitForExchange(5000, isAnythingBut, thisIsHop, Reverse_Path, (BACnetNode)null, null);

                if (rt is ExchTypeNetworkMessageIAmRouter)
                {
                    // Answers are accepted only from the route of the node under test. An answer
                    // from any other route is reported and not counted.
                    if (!rt.bacnetRoute.Equals(bacnetNode.bacnetRoute))
                    {
                        // Only the first entry of networkNumberList is checked, and the list is
                        // read without a length check.
                        MarkDiagnosticFailed(string.Format("tpde00908 - Received I-Am-Router-To-Network [{1}] response, but we received it from the incorrect router [{0}]",
                                rt.bacnetRoute, ((ExchTypeNetworkMessageIAmRouter)rt).networkNumberList[0]));
                    }
                    else if (((ExchTypeNetworkMessageIAmRouter)rt).networkNumberList[0] == sut_unusedNetwork)
                    {
                        // Extra answers are logged here and still counted, so the check after the
                        // loop fails them.
                        if (countReceived > 0)
                        {
                            Diagnostic.Log(string.Format("tpde00909 - We have already received [{0}] responses to the Who-Is-Router-To-Network, additional responses  from [{1}] are not correct",
                                    countReceived, rt.bacnetRoute));
                        }
                        else
                        {
                            Diagnostic.Log(string.Format("Received I-Am-Router-To-Network [{0}] from [{1}] OK",
                                    sut_unusedNetwork, rt.bacnetRoute));
                        }

                        countReceived++;
                    }
                    else
                    {
                        MarkDiagnosticFailed(string.Format("tpde00910 - Although we received a I-Am-Router-To-Network from [{2}], the first entry is [{0}] not the expected [{1}]",
                                ((ExchTypeNetworkMessageIAmRouter)rt).networkNumberList[0], sut_unusedNetwork, rt.bacnetRoute));
                    }
                }			// Could be other stuff flying through
            }
            // Make sure that we found the network
            if (countReceived < 1)
            {
                MarkDiagnosticFailed(string.Format("tpde00912 - Expected I-Am-Router to Network [{0}] did not arrive.", sut_unusedNetwork));
            }
            else if (countReceived == 1)
            {
                MarkDiagnosticSuccess();
            }
            else
            {
                MarkDiagnosticFailed("tpde00913 - Too many responses");
            }
        }
    }

    public class BC_10_2_2_2_6_Forwarding_a_WhoǂIsǂRouterǂToǂNetwork_from_a_Remote_Network_ǂ_Requires_BTT_Transponder : BC_10_2_2_1_A_Forward_IǂAmǂRouterǂToǂNetwork_ǂ_Requires_BTT_Transponder
    {
        public BC_10_2_2_2_6_Forwarding_a_WhoǂIsǂRouterǂToǂNetwork_from_a_Remote_Network_ǂ_Requires_BTT_Transponder(
                myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            this.isWriteDiagnostic = false;
            this.isDeveloperOnly = false;
            this.isTransponderTest = true;
            this.requiresDeviceObject = false;
            this.approximateDurationSeconds = 4;
        }

        protected override void Execute()
        {
            // The BTT we will send from
            const ushort sut_sourceNetwork = 7005;
            const ushort sut_destinationNetwork = 7003;
            const byte macAddress = 6;

            BACnetMACaddress sut_MACaddress = new BACnetMACAddressMSTP(macAddress);
            ADR sut_source = new ADR(sut_sourceNetwork, sut_MACaddress);

            Diagnostic.Log("Check that we have at least one BTT Transponder on the far side of this router...");
            BTTforDiagnostics btt_sut = FindUsefulBTT();
            if (btt_sut == null)
            {
                MarkDiagnosticSkippingTest("tpde00917 - Could not find a BTT Transponder anywhere. Set one up to complete this test.");
                return;
            }

            BACnetRoute sut_bacnetRoute = new BACnetRouteBroadcastLocal(bacnetNode);
            BACnetOutPacket sut_pkt = new BACnetOutPacket(bacnetNode, MessageTypeNet.NETWORK_MESSAGE_TYPE.WHO_IS_ROUTER_TO_NETWORK);
            sut_pkt.networkMessage.AddNetworkNumber(sut_destinationNetwork);	// NN
            sut_pkt.SetSourceAddress(sut_source);
            sut_pkt.EncodeAndSendPacket(false);

            // The 1 s pause lets local replies reach the queue before it is drained.
            Diagnostic.Sleep(1000);                                          // allow some local broadcast responses to happen in stack
            // The loop ends only when pktQueueToDiagnosticApplication is empty, so it depends on
            // WaitForRequest taking entries off that queue. A Who-Is-Router seen on the local side
            // fails the test at once.
            while (pktQueueToDiagnosticApplication.Count != 0)                  // 1510 Not Empty()
            {
                ReqType rr = WaitForRequest(5000, true, false, false);
                if (rr is ReqTypeNetworkMessageWhoIsRouterToNetwork)
                {
                    MarkDiagnosticFailed("tpde01112 - Unexpected Who-Is-Router on the local port of the router");
                    return;
                }
            }

            // look for WHO-IS-ROUTER-TO-NETWORK with expected NET
            Diagnostic.Log("Now check with the BTT that the Who-Is-Router has been seen on the far side of the Router under test");
            // A pass needs the BTT on the far side to have seen the forwarded request for 7003.
            bool issawok = btt_sut.ConfirmBTTsaw(
                    MessageTypeNet.NETWORK_MESSAGE_TYPE.WHO_IS_ROUTER_TO_NETWORK,
                    sut_destinationNetwork);

            if (issawok)
            {
                Diagnostic.Log("BTT received far-side Who-Is-Router-To-Network received OK");
                MarkDiagnosticSuccess();
            }
            else
            {
                MarkDiagnosticFailed("tpde01113 - BTT did not see far-side Who-Is-Router-To-Network");
            }
        }
    }

    public class BC_10_2_2_3_Forwarding_a_IǂCouldǂBeǂRouterǂToǂNetwork_from_a_Remote_Network_ǂ_Requires_BTT_Transponder : BC_10_2_2_1_A_Forward_IǂAmǂRouterǂToǂNetwork_ǂ_Requires_BTT_Transponder
    {
        public BC_10_2_2_3_Forwarding_a_IǂCouldǂBeǂRouterǂToǂNetwork_from_a_Remote_Network_ǂ_Requires_BTT_Transponder(
                TreeNodeBACnetNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            this.isTransponderTest = true;
            this.approximateDurationSeconds = 4;
        }

        // =============== DIAGNOSTIC  EXECUTION   ===============
        protected override void Execute()
        {
            // The BTT we will send from
            const ushort sut_sourceNetwork = 7005;
            const byte macAddress = 6;

            BACnetMACAddressMSTP MACaddress = new BACnetMACAddressMSTP(macAddress);
            ADR source = new ADR(sut_sourceNetwork, MACaddress);

            Diagnostic.Log("Check that we have at least one BTT Transponder on the far side of this router...");
            BTTforDiagnostics sut_btt = FindUsefulBTT();
            if (sut_btt == null)
            {
                MarkDiagnosticSkippingTest("tpde01031 - Could not find a BTT Transponder anywhere. Set one up to complete this test.");
                return;
            }

            // The packet is built from the BTT's device. 7005 is both the advertised network and
            // the source network, and the source address is also passed to ConfirmBTTsaw, so the
            // BTT must see that same source.
            BACnetOutPacket sut_pkt = new BACnetOutPacket(sut_btt.device, MessageTypeNet.NETWORK_MESSAGE_TYPE.I_COULD_BE_ROUTER_TO_NETWORK, performanceIndex: 9);
            sut_pkt.networkMessage.AddNetworkNumber(sut_sourceNetwork);	// NN
            sut_pkt.SetSourceAddress(source);
            sut_pkt.EncodeAndSendPacket(false);

            Diagnostic.Sleep(1000);                                          // allow some local broadcast responses to happen in stack
            while (pktQueueToDiagnosticApplication.Count != 0)                  // 1610 Not Empty()
            {
                // The result is thrown away; this only drains what arrived during the pause.
                WaitForRequest(5000, true, false, false);
            }

            // look for I-Could-Be-Router with expected NET
            Diagnostic.Log("Now check with the BTT that the Who-Is-Router has been seen on the far side of the Router under test");
            bool issawok = sut_btt.ConfirmBTTsaw(MessageTypeNet.NETWORK_MESSAGE_TYPE.I_COULD_BE_ROUTER_TO_NETWORK, sut_sourceNetwork, source);

            if (issawok)
            {
                Diagnostic.Log("BTT received far-side I-Could-Be-Router-To-Network received OK");
                MarkDiagnosticSuccess();
            }
            else
            {
                MarkDiagnosticFailed("tpde00951 - BTT did not see far-side I-Could-Be-Router-To-Network");
            }
        }
    }

    public class BC_10_2_2_4_1_Router_Busy_to_Network_ǂ_Requires_BTT_Transponder : BC_10_2_2_1_A_Forward_IǂAmǂRouterǂToǂNetwork_ǂ_Requires_BTT_Transponder
    {
        public BC_10_2_2_4_1_Router_Busy_to_Network_ǂ_Requires_BTT_Transponder(
                myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            this.isWriteDiagnostic = false;
            this.isDeveloperOnly = false;
            this.isTransponderTest = true;
            this.requiresDeviceObject = false;
            this.approximateDurationSeconds = 4;
        }
        // =============== DIAGNOSTIC  EXECUTION   ===============
        protected override void Execute()
        {
            BTTforDiagnostics btt_sut = FindUsefulBTT();
            if (btt_sut == null)
            {
                return;
            }

            Reports.MessageTodo("m1610 -Router busy should ALWAYS be a local b'cast. Instrument and test", new DateTime(2015, 3, 3));
            Reports.MessageTodo("m1611 -Test the reverse direction too", new DateTime(2015, 2, 11));

            BACnetRoute sut_bacnetRoute = new BACnetRouteBroadcastLocal(bacnetNode);
            // The destination network 6 here must match the 6 passed to ConfirmBTTsaw below.
            // Change both together.
            BACnetOutPacket pkt = new BACnetOutPacket(bacnetNode, sut_bacnetRoute,
                    MessageTypeNet.NETWORK_MESSAGE_TYPE.ROUTER_BUSY_TO_NETWORK,
                    destinationNetworkNumber: 6);  // !! literal 6

            pkt.EncodeAndSendPacket(false);

            //  ROUTER_BUSY is ALWAYS local Broadcast.  can not send to far side.
            Diagnostic.Sleep(1000);         // allow time for local broadcast response
            while (pktQueueToDiagnosticApplication.Count != 0)  // 1510 Not Empty()
            {
                ReqType rr = WaitForRequest(5000, true, false, false);
                // Rather than ANY thing that came up that we don't understand, we really want to catch if it is a Who-Is-Router
                // since being busy to xxx really means I don't want to hear wwho-is-router-to-xxx
                if (rr is ReqTypeNetworkMessageWhoIsRouterToNetwork)	// technically this should never happen since local network messages don't get passed in stack???
                {
                    MarkDiagnosticFailed("tpde00191 - Unexpected Who-Is-Router on the local port of the router");
                    return;
                }
            }

            // look for  ROUTER_BUSY_TO_NETWORK on other side with expected NET
            Diagnostic.Log("Now check with the BTT that the Who-Is-Router has been seen on the far side of the Router under test");
            // This must stay equal to the destinationNetworkNumber used when sending above.
            bool issawok = btt_sut.ConfirmBTTsaw(MessageTypeNet.NETWORK_MESSAGE_TYPE.ROUTER_BUSY_TO_NETWORK, 6 /* !! literal */ );

            if (issawok)
            {
                Diagnostic.Log("BTT received far-side Who-Is-Router-To-Network received OK");
                MarkDiagnosticSuccess();
            }
            else
            {
                MarkDiagnosticFailed("tpde00193 - BTT did not see far-side Who-Is-Router-To-Network");
            }
        }
    }

    public class BC_10_2_2_4_2_Forwarding_Router_Busy_to_Network_Information_to_all_DNETS_ǂ_Requires_BTT_Transponder : BC_10_2_2_1_A_Forward_IǂAmǂRouterǂToǂNetwork_ǂ_Requires_BTT_Transponder
    {
        public BC_10_2_2_4_2_Forwarding_Router_Busy_to_Network_Information_to_all_DNETS_ǂ_Requires_BTT_Transponder(
                myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            this.isWriteDiagnostic = false;
            this.isDeveloperOnly = false;
            this.isTransponderTest = true;
            this.requiresDeviceObject = false;
            this.approximateDurationSeconds = 4;
        }

        protected override void Execute()
        {
            BTTforDiagnostics btt_sut = FindUsefulBTT();
            if (btt_sut == null)
            {
                return;
            }

            Reports.MessageTodo("m1612 -Router busy should ALWAYS be a local b'cast. Instrument and test", new DateTime(2015, 3, 3));
            Reports.MessageTodo("m1613 -Test the reverse direction too", new DateTime(2015, 2, 11));

            List<ushort> sut_netList = new List<ushort>();
            // Two unused numbers are added, and both are checked together through the list passed
            // to ConfirmBTTsaw.
            sut_netList.Add(FindUnusedNetworkNumber());
            sut_netList.Add(FindUnusedNetworkNumber());

            Diagnostic.Log("Now that we have found two unused network numbers, make the BTC pretend to be a router to those networks.");
            // The tester announces itself as router to both networks before the busy message, so
            // the router has those networks on the tester's side.
            bacnetManager.SendIAmRouter(sut_netList);

            BACnetRoute sut_bacnetRoute = new BACnetRouteBroadcastLocal(bacnetNode);
            // No destination network is given here. The test expects the router to pass the busy
            // state on for both networks announced above.
            BACnetOutPacket sut_pkt = new BACnetOutPacket(bacnetNode, sut_bacnetRoute,
                    MessageTypeNet.NETWORK_MESSAGE_TYPE.ROUTER_BUSY_TO_NETWORK);
            sut_pkt.EncodeAndSendPacket(false);

            //  ROUTER_BUSY is ALWAYS local Broadcast.  can not send to far side.
            Diagnostic.Sleep(1000);         // allow time for local broadcast response
            while (pktQueueToDiagnosticApplication.Count != 0)  // 1510 Not Empty()
            {
                ReqType rr = WaitForRequest(5000, true, false, false);
                // Rather than ANY thing that came up that we don't understand, we really want to catch if it is a Who-Is-Router
                // since being busy to xxx really means I don't want to hear wwho-is-router-to-xxx
                if (rr is ReqTypeNetworkMessageWhoIsRouterToNetwork)	//Technically this should never happen since local network messages don't get passed in stack???
                {
                    MarkDiagnosticFailed("tpde00204 - Unexpected Who-Is-Router on the local port of the router");
                    return;
                }
            }

            // look for  ROUTER_BUSY_TO_NETWORK on other side with expected NET
            Diagnostic.Log("Now check with the BTT that the Who-Is-Router has been seen on the far side of the Router under test");
            // The network number is 0 because the expected networks come from list. The BTT must
            // see busy for the networks in sut_netList.
            bool issawok = btt_sut.ConfirmBTTsaw(MessageTypeNet.NETWORK_MESSAGE_TYPE.ROUTER_BUSY_TO_NETWORK, 0, list: sut_netList);

            if (issawok)
            {
                Diagnostic.Log("BTT received far-side Who-Is-Router-To-Network received OK");
                MarkDiagnosticSuccess();
            }
            else
            {
                MarkDiagnosticFailed("tpde00195 - BTT did not see far-side Who-Is-Router-To-Network to one of the networks");
            }
        }
    }
}
