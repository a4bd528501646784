/*
 * Re-finds each remote router above this tree node by sending a Who-Is-Router-To-Network as a
 * remote broadcast to the network its tree node hangs under. Routers on the local network are
 * logged and skipped. For the rest, the reply must be an I-Am-Router from that same router's route
 * whose first listed network number equals the one asked for. The first mismatch or missing parent
 * network fails the diagnostic and returns, and success is marked only after every router is
 * checked, including when there are none.
 */
using BaseLibrary;
using BACnetLibrary;
using Reporters;
using DiagnosticSupport;
using System;
using GUILibrary;

namespace Diagnostics
{
    public class BITS_00308_Rediscover_all_Routers_via_Remote_Broadcast_WhoǂIsǂRouter : RouterDiagnostic
    {
        public BITS_00308_Rediscover_all_Routers_via_Remote_Broadcast_WhoǂIsǂRouter(
            GUILibrary.myTreeNode device
            )
            : base(device)
        {
            this.requiresDeviceObject = false;
        }

        protected override void Execute()
        {
            Diagnostic.Log("About to do a Remote Broadcast to the Network Number for all known Routers, except the directly connected ones", true);
            
            Diagnostic.LogStepIn();
            foreach (GUILibrary.TreeNodeBACnetNode treeNode in this.deviceTreeNode.AllHigherTreeNodeBACnetNodes())
            {
                // Only router and router-device nodes take part; other nodes are passed over.
                if (!(treeNode is GUILibrary.TreeNodeRouter || treeNode is GUILibrary.TreeNodeRouterDevice))
                    continue;

                GUILibrary.TreeNodeRouter r = treeNode as GUILibrary.TreeNodeRouter;
                if (r.device.bacnetRoute.isOnLocalBACnetNetwork)
                    Diagnostic.Log($"Ignoring [{r}] since it is directly connected", true);
                else
                {
                    if (!(r.Parent is GUILibrary.TreeNodeNetwork))
                    {
                        this.MarkDiagnosticFailed($"tpde00957 - Could not establish network number that [{r}] is attached to");
                        return;
                    }

                    ushort networkNumber = ((GUILibrary.TreeNodeNetwork)r.Parent).networkNumber.Value;
                    BACnetRouteBroadcastRemote routeRemoteBroadcast = new BACnetRouteBroadcastRemote(r.device.bacnetRoute, networkNumber);
                    Diagnostic.Log($"Sending Who-Is-Router-To-Network {networkNumber}", true);
                    this.bacnetManager.SendWhoIsRouter(routeRemoteBroadcast, networkNumber);


                    // A timeout or any other exchange within the 5000 ms wait fails at the next
                    // check.
                    ExchangeType t = this.WaitForExchange(5000, true);

                    if (!(t is ExchTypeNetworkMessageIAmRouter))
                    {
                        this.MarkDiagnosticFailed($"tpde00914 - Unexpected response: {t}");
                        return;
                    }

                    if (!r.device.bacnetRoute.Equals(t.bacnetRoute))
                    {
                        this.MarkDiagnosticFailed($"tpde00915 - Wrong router responded: {t.bacnetRoute}");
                        return;
                    }

                    // Only the first entry of the returned list is compared; for example, asking
                    // for network 5 passes when the list starts with 5.
                    if (((ExchTypeNetworkMessageIAmRouter)t).networkNumberList[0] != networkNumber)
                    {
                        this.MarkDiagnosticFailed($"tpde00916 - Unexpected Network Number in response: {((ExchTypeNetworkMessageIAmRouter)t).networkNumberList[0]}");
                        return;
                    }
                }

            }
            this.MarkDiagnosticSuccess();
        }

 


    }
}
