/*
 * Checks that a router answers a Who-Is-Router-To-Network that names a specific network. It first
 * asks about a locally established network number and takes the first number in the reply as the
 * far-side network. It then asks about that number and requires a reply listing exactly that one
 * number. With responder set, a last step has the far-side BTT send its own
 * Who-Is-Router-To-Network and confirm it saw the router's answer. Execute passes the default
 * false, so only the near-side exchanges run in this class.
 */
using BACnetLibrary;
using DiagnosticPrivate;
using DiagnosticSupport;
using GUILibrary;
using System;
using static BACnetLibrary.MessageTypeNet;

namespace Diagnostics
{
    public class BC_10_2_2_2_2_A_Respond_to_WhoǂIsǂRouterǂToǂNetwork_with_IǂAmǂRouterǂToǂNetwork_with_known_Network_Number : BC_10_2_2_1_A_Forward_IǂAmǂRouterǂToǂNetwork_ǂ_Requires_BTT_Transponder
    {
        public BC_10_2_2_2_2_A_Respond_to_WhoǂIsǂRouterǂToǂNetwork_with_IǂAmǂRouterǂToǂNetwork_with_known_Network_Number(TreeNodeBACnetNode deviceTreeNode) : base(deviceTreeNode)
        {
            requiresDeviceObject = false;
            requiresDirectlyConnected = true;
            approximateDurationSeconds = 2;
        }

        protected override void Execute()
        {
           ExecuteHelper();
        }

        protected void ExecuteHelper(bool responder = false)
        {
            // Make sure we don't corrupt the testing by waiting for now-invalid Routing Table entries to time-out
            Diagnostic.Log("Check for dependency on other tests, at the same time, find a legitimate Network Number", true);
            if (DependencyCheckFails("tpde01028", typeof(BC_10_2_2_2_1_Respond_to_WhoǂIsǂRouterǂToǂNetwork_with_IǂAmǂRouterǂToǂNetwork_when_no_Network_Number_specified)))
                return;

            // get any one network number
            UInt16 gNn = device.bacnetRoute.commChannel.EstablishLocalNetworkNumber2();
            // A result of 0 means no usable local network number, and the test fails.
            if (gNn == 0)
            {
                MarkDiagnosticFailed("tpde00943 - Could not find suitable Network Number for near-side testing.");
                return;
            }
            Diagnostic.Log("Choosing known Network Number for Near-Side tests: " + gNn.ToString(),true);
            // Starts at 0, the same value that is rejected below if the router's reply lists 0
            // first.
            UInt16 gBNn = 0;

            // send a Who-Is-Router-To-Network with specific Network Number, see if we got a response with the same NN
            bacnetManager.SendWhoIsRouterLocalBroadcast(gNn);
            ExchangeType response = WaitForExchange(5000, false, false, false);
            if (!(response is ExchTypeNetworkMessageIAmRouter))
            {
                MarkDiagnosticFailed("tpde01277 - Expecting an I-Am-Router-to-Network, received [{0}] instead", response);
                return;
            }
            ExchTypeNetworkMessageIAmRouter iAmRouter = (ExchTypeNetworkMessageIAmRouter)response;
            // An empty list would leave no far-side candidate. Only the first entry is used, so a
            // reply listing 5 and 7 makes 5 the far-side number.
            if (iAmRouter.networkNumberList.Count == 0)
            {
                MarkDiagnosticFailed("tpde01736 - Returned I-Am-Router-to-Network contained no Network Numbers - [{0}]", response);
                return;
            }
            gBNn = iAmRouter.networkNumberList[0];

            // we might have to abort this test if we can't find a second Network Number to work with
            if (gBNn == 0)
            {
                MarkDiagnosticFailed("tpde00944 - Could not find suitable Network Number for far-side testing.");
                return;
            }
            Diagnostic.Log("Choosing known Network Number for Far-Side tests: " + gBNn.ToString(), true);

            // we only need to find the transponder if this is the responder test
            BTTforDiagnostics btt = null;       
            // The BTT is located before the second query, so a missing transponder ends a
            // responder run before that query is sent.
            if (responder)
            {
                // get any BTT
                btt = FindUsefulBTT();
                if (btt == null)
                {
                    MarkDiagnosticSkippingTest("tpde01030 - Could not find a BTT Transponder anywhere. Set one up to complete this test.");
                    return;
                }
            }

            // Send the Who-Is-Router-To-Network
            Diagnostic.Log("Sending Who-Is-Router-To-Network " + gBNn.ToString(), true);
            bacnetManager.SendWhoIsRouterLocalBroadcast(gBNn);

            // wait for an I-Am-Router-To-Network
            response = WaitForExchange(5000, true, false, false, expectedNetworkMessageType: NETWORK_MESSAGE_TYPE.I_AM_ROUTER_TO_NETWORK);
            if (!(response is ExchTypeNetworkMessageIAmRouter))
            {
                MarkDiagnosticFailed("tpde01280 - Unexpected Response: " + response);
                return;
            }

            iAmRouter = response as ExchTypeNetworkMessageIAmRouter;
            if (iAmRouter == null)
            {
                MarkDiagnosticFailed("tpde01737 - Expecting an I-Am-Router-to-Network, received [{0}] instead", response);
                return;
            }

            // The reply must name exactly the queried number. For gBNn 5, a reply of [5] passes,
            // while [5, 7] fails on the count and [7] fails on the value.
            if (iAmRouter.networkNumberList.Count != 1)
            {
                MarkDiagnosticFailed("tpde01738 - Expecting an I-Am-Router-to-Network to have a count of 1, received [{0}] instead", iAmRouter);
                return;
            }
            if (iAmRouter.networkNumberList[0] != gBNn)
            {
                MarkDiagnosticFailed("tpde01739 - Expecting an I-Am-Router-to-Network to return [{0}], received [{1}] instead", gBNn, iAmRouter);
                return;
            }
            if (responder)
            {
                // send the Who-Is-Router-To-Network
                Diagnostic.Log("Instructing the Farside BTT to send back a Who-Is-Router-To-Network " + gBNn.ToString(), true);
                // The BTT is told to send a Who-Is-Router-To-Network for gBNn; a false return
                // means the command itself failed.
                bool success = btt.BTTtoSendNetworkMessage(NETWORK_MESSAGE_TYPE.WHO_IS_ROUTER_TO_NETWORK, gBNn);
                if (!success)
                {
                    MarkDiagnosticFailed("tpde00946 - Command to BTT failed");
                    return;
                }

                // Two seconds are allowed for the router to answer before the BTT is asked whether
                // it saw an I-Am-Router-To-Network for gBNn.
                Delay(2000);
                success = btt.ConfirmBTTsaw(NETWORK_MESSAGE_TYPE.I_AM_ROUTER_TO_NETWORK, gBNn);
                if (!success)
                {
                    MarkDiagnosticFailed($"tpde01262 - Transponder did not see I-Am-Router-To-Network {gBNn}, test fails");
                    return;
                }
            }

            MarkDiagnosticSuccess();
        }
    }
}
