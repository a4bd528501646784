/*
 * Checks that a router does not forward an I-Am-Router-To-Network naming the global broadcast
 * network number 65535. It sends one to the router under test and passes only if the far-side BTT
 * reports not seeing it. TestBadNetworkNumber takes the number as a parameter and is protected, so
 * other illegal values can go through the same steps.
 */
using BACnetLibrary;
using DiagnosticPrivate;
using DiagnosticSupport;
using GUILibrary;
using Reporters;
using System;
using System.Collections.Generic;

namespace Diagnostics
{
    public class BC_10_2_2_1_B_A_good_Router_should_never_forward_Network_Number_65535_ǂ_Requires_BTT_Transponder : BC_10_2_2_1_A_Forward_IǂAmǂRouterǂToǂNetwork_ǂ_Requires_BTT_Transponder
    {
        public BC_10_2_2_1_B_A_good_Router_should_never_forward_Network_Number_65535_ǂ_Requires_BTT_Transponder(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            requiresDeviceObject = false;
            isTransponderTest = true;
        }
        protected override void Execute()
        {
            UInt16 bnn = BACnetAddress.GlobalBroadcastNetwork;
            TestBadNetworkNumber(bnn);
        }

        /// <summary>
        /// Reverses the parent test's outcome: a sighting by the BTT is a failure, and no sighting
        /// is a success. Nothing is sent when no far-side BTT is found.
        /// </summary>
        protected void TestBadNetworkNumber(UInt16 badNetworkNumber)
        {
            BTTforDiagnostics btt = FindUsefulBTT();
            if (btt == null)
                return;

            List<UInt16> networkList = new List<UInt16>();
            networkList.Add(badNetworkNumber);
            Diagnostic.Log("Sending a dummy I-Am-Router to Network to our router", true);
            device.bacnetManager.SendIAmRouter(device.bacnetRoute, networkList);
            // One second is allowed for the message to pass through the router before the BTT is
            // asked.
            Diagnostic.Sleep(1000);

            Diagnostic.Log("Now check with the BTT that the I-Am-Router has been seen on the far side of the Router under test", true);      // if we got an answer then send I-Am-Router back to our router under test
            bool success = btt.ConfirmBTTsaw(BACnetLibrary.MessageTypeNet.NETWORK_MESSAGE_TYPE.I_AM_ROUTER_TO_NETWORK, badNetworkNumber);
            if (success)
            {
                MarkDiagnosticFailed(string.Format("tpde00942 - BTT received far-side I-Am-Router-To-Network to network [{0}]. A good router should not forward this. It is an illegal Network Number.", badNetworkNumber));
                return;
            }
            MarkDiagnosticSuccess();
        }
    }
}
