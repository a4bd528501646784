/*
 * Checks whether a node on the local BACnet network answers a What-Is-Network-Number request in
 * the way its protocol revision calls for. Nodes off the local network are marked ignored. For a
 * device or router device the protocol revision is read first; then the request is sent and
 * network-layer replies are awaited. The last exchange seen decides the result: a
 * Reject-Message-To-Network passes only when the revision is known and below 11, a timeout passes
 * for a revision below 11 or a non-router, a Network-Number-Is passes unless the revision is known
 * and below 11, and anything else fails.
 */
using System;
using BaseLibrary;
using Reporters;
using BACnetLibrary;
using GUILibrary;
using DiagnosticSupport;
using static BACnetLibrary.BACnetEnums;

namespace Diagnostics
{
    public class BC_10_2_X2_endRef_Routers_Execute_WhatǂIsǂNetworkǂNumber : DiagnosticSupport.DiagnosticNew
    {
        public BC_10_2_X2_endRef_Routers_Execute_WhatǂIsǂNetworkǂNumber(GUILibrary.myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            this.isWriteDiagnostic = false;
            this.isDeveloperOnly = false;
            this.requiresIUTbeRouter = false;       // Does not need to be a router.
            this.requiresDeviceObject = false;

            // Six seconds matches the 6000 ms linger window used in Execute.
            this.approximateDurationSeconds = 6;        
        }

        protected override void Execute()
        {
            Reports.MessageTodo($"m1766 - May want to look at this again once Taylor decided how to match a router entity with the router.", ReleaseTarget.DEBUG);
            // Stays null when the node is neither a device nor a router device, and null counts as
            // "not below 11" in every branch below.
            uint? deviceProtocolVersion = null;

            if (!bacnetNode.bacnetRoute.isOnLocalBACnetNetwork)
                this.MarkDiagnosticIgnore($"{this.bacnetNode} is not on the local network. Ignoring test.");
            else
            {
                if (bacnetNode is BACnetDevice || bacnetNode is BACnetRouterDevice)
                     deviceProtocolVersion = this.ConfirmProtocolRevisionRead(false);

                Diagnostic.Log($"Sending What-Is-Network_Number to {bacnetNode}", true);
                bacnetNode.SendWhatIsNetworkNumber();
                LingerTimer lt = new LingerTimer(6000);

                ExchangeType exchType = null;
                // Keeps waiting, up to 5000 ms per call and only for traffic from this node, until
                // a network-layer message arrives or the 6000 ms linger window runs out; earlier
                // exchanges are overwritten, so only the last one is kept in exchType.
                while (lt.stillLingering)
                {
                    exchType = this.WaitForExchange(5000, true, filterNode: bacnetNode);
                    if (exchType is ExchTypeNetworkMessage) break;          // If we get a response either way, we'll examine it and act accordingly.
                }

                if (exchType is RespTypeNetworkMessageRejectMessageToNetwork)
                {
                    // For example, revision 10 passes here while revision 14 or an unread revision
                    // fails, since the message was only added in revision 11.
                    if (deviceProtocolVersion.HasValue && deviceProtocolVersion.Value < 11)
                    {
                        Diagnostic.Log($"{exchType} response, Protocol Version is {deviceProtocolVersion.Value} (less than 11, 135-2008g), so this is OK.", true);
                        this.MarkDiagnosticSuccess();
                    }
                    else
                        this.MarkDiagnosticFailed($"tpde01593 - Received a [{exchType}] response. Seems like What-Is-Network-Number is not implemented. (Added in Rev 11, 135-2008g). Test fails.");
                }
                else if (exchType is ReqTypeTimeout)
                {
                    if (!this.bacnetNode.bacnetRoute.isOnLocalBACnetNetwork)
                    {
                        Diagnostic.Log($"No response, but Device {this.bacnetNode} is not on the local network, so this is OK.", true);
                        this.MarkDiagnosticSuccess();
                    }
                    else if (deviceProtocolVersion.HasValue && deviceProtocolVersion.Value < 11)
                    {
                        Diagnostic.Log($"No response, Protocol Version is {deviceProtocolVersion.Value} (less than 11), so this is OK.", true);
                        this.MarkDiagnosticSuccess();
                    }
                    else if (!this.bacnetNode.isRouter)
                    {
                        Diagnostic.Log($"No response, but Device {this.bacnetNode} is not a Router, so this is OK.", true);
                        this.MarkDiagnosticSuccess();
                    }
                    else
                        this.MarkDiagnosticFailed("tpde01353 - Timeout waiting for Network-Number-Is.");
                    return;
                }
                else if (exchType is ExchTypeNetworkNumberIs)
                {
                    // The lifted comparison on a null revision is false, so an unknown revision
                    // takes the success branch.
                    if (deviceProtocolVersion < 11)
                    {
                        Diagnostic.Log($"Network-Number-Is received, but Protocol Version is {deviceProtocolVersion} (less than 11), so this is NOT OK.", true);
                        this.MarkDiagnosticFailed();
                    }
                    else
                    {
                        Diagnostic.Log($"Network-Number-Is {(exchType as ExchTypeNetworkNumberIs).networkNumber} received.", true);
                        this.MarkDiagnosticSuccess();
                    }
                }
                else
                    this.MarkDiagnosticFailed($"tpde01354 - Unexpected response: {exchType}");

            }
        }
 

    }

}
