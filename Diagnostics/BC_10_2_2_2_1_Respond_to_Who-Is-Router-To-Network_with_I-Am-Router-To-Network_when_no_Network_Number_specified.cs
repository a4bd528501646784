/*
 * Sends a Who-Is-Router-To-Network with no network number as a local broadcast. It expects an
 * I-Am-Router-To-Network within 5000 ms whose NPCI carries neither a destination nor a source
 * address. No BTT is used here, although the class derives from the transponder test.
 */
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;
using static BACnetLibrary.MessageTypeNet;

namespace Diagnostics
{
    public class BC_10_2_2_2_1_Respond_to_WhoǂIsǂRouterǂToǂNetwork_with_IǂAmǂRouterǂToǂNetwork_when_no_Network_Number_specified : BC_10_2_2_1_A_Forward_IǂAmǂRouterǂToǂNetwork_ǂ_Requires_BTT_Transponder
    {
        /// <summary>
        /// Unlike the parent, this test also requires a directly connected device and declares an
        /// approximate duration of two seconds.
        /// </summary>
        public BC_10_2_2_2_1_Respond_to_WhoǂIsǂRouterǂToǂNetwork_with_IǂAmǂRouterǂToǂNetwork_when_no_Network_Number_specified(TreeNodeBACnetNode deviceTreeNode) : base(deviceTreeNode)
        {
            requiresDeviceObject = false;
            requiresDirectlyConnected = true;
            approximateDurationSeconds = 2;
            isTransponderTest = true;
        }

        protected override void Execute()
        {
            // send a Who-Is-Router-To-Network with no Network Number
            bacnetManager.SendWhoIsRouterLocalBroadcast();

            // wait for an I-Am-Router-To-Network
            ExchangeType response = WaitForExchange(5000, false, false, false);
            // A null response also fails this type test; string concatenation then appends nothing
            // to the message.
            if (!(response is ExchTypeNetworkMessageIAmRouter))
            {
                MarkDiagnosticFailed("tpde00927 - Received unexpected response." + response);
                return;
            }
            ExchTypeNetworkMessageIAmRouter iAmRouter = (ExchTypeNetworkMessageIAmRouter)response;

            // ensure the I-Am-Router-To-Network does not have a destinaton address or a source address
            if (iAmRouter.bacnetInPacket.npci.dadr != null)
            {
                MarkDiagnosticFailed("tpde00924 - ANY DADR is inappropriate for I-Am-Router-To-Network, DADR = " + iAmRouter.bacnetInPacket.npci.dadr);
                return;
            }
            if (iAmRouter.bacnetInPacket.npci.sourceAdr != null)
            {
                MarkDiagnosticFailed("tpde00925 - ANY SADR is inappropriate for I-Am-Router-To-Network, SADR = " + iAmRouter.bacnetInPacket.npci.sourceAdr);
                return;
            }

            MarkDiagnosticSuccess();
        }
    }
}
