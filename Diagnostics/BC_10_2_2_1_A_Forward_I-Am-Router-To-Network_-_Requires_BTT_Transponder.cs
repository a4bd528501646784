using BACnetLibrary;
using DiagnosticPrivate;
using DiagnosticSupport;
using GUILibrary;
using Reporters;
using System;
using System.Collections.Generic;
using static BACnetLibrary.MessageTypeNet;

namespace Diagnostics
{
    /// <summary>
    /// Sends the router an I-Am-Router-To-Network that lists an unused network number, then asks
    /// the BTT whether it appeared on the far side. Several later transponder tests derive from
    /// this class.
    /// </summary>
    public class BC_10_2_2_1_A_Forward_IǂAmǂRouterǂToǂNetwork_ǂ_Requires_BTT_Transponder : RouterDiagnostic
    {

        public BC_10_2_2_1_A_Forward_IǂAmǂRouterǂToǂNetwork_ǂ_Requires_BTT_Transponder(myTreeNode deviceTreeNode) : base((TreeNodeBACnetNode)deviceTreeNode)
        {
            requiresDeviceObject = false;
            isTransponderTest = true;
        }
        public override bool ExcludeThisDiagnostic()
        {
            return !Reports.developerMode;
        }
        protected override void Execute()
        {
            BTTforDiagnostics btt = FindUsefulBTT();                 // ask our router to send an I-Am-Router to the Far Side Transponder
            // Returns without marking a result here.
            if (btt == null)
                return;

            // An unused number is used so the far-side sighting can be tied to this message alone.
            UInt16 networkNumber = FindUnusedNetworkNumber();        // get any spurious Network Number, we just need to communicate over the back-channel and are asking for a reply
            List<UInt16> networkList = new List<UInt16>();
            networkList.Add(networkNumber);
            Diagnostic.Log("Sending a dummy I-Am-Router to Network to our router", true);
            bacnetNode.bacnetManager.SendIAmRouter(bacnetNode.bacnetRoute, networkList);
            // Gives the router 1000 to forward the message before the BTT is queried.
            Diagnostic.Sleep(1000);

            Diagnostic.Log("Now check with the BTT that the I-Am-Router has been seen on the far side of the Router under test",true);      // if we got an answer then send I-Am-Router back to our router under test
            // Matching on networkNumber keeps unrelated I-Am-Router traffic from counting.
            bool success = btt.ConfirmBTTsaw(MessageTypeNet.NETWORK_MESSAGE_TYPE.I_AM_ROUTER_TO_NETWORK, networkNumber);
            if (success)
            {
                Diagnostic.Log("BTT received far-side I-Am-Router-To-Network received OK",true);
                MarkDiagnosticSuccess();
            }
            else
            {                                                // if not, then we have tested our method for sending an I-Am-Router-To-Network, so just fail
                MarkDiagnosticFailed("tpde00941 - BTT did not see far-side I-Am-Router-To-Network");
            }
        }
    }
}
