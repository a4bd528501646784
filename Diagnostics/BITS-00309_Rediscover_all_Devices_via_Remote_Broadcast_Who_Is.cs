/*
 * Re-finds each remote device above this tree node with a Who-Is remote broadcast to its network,
 * limited to its own device instance. Devices on the local network are logged and skipped. For the
 * rest, the network number comes from the parent network node, a route to that network is
 * established, and the reply must be an I-Am arriving from the device's own route within 5000 ms.
 * Any failure ends the diagnostic at once, and success is marked only once every device has
 * answered or none needed asking.
 */
using BACnetLibrary;
using System;
using System.Linq;
using GUILibrary;

namespace Diagnostics
{
    public class BITS_00309_Rediscover_all_Devices_via_Remote_Broadcast_WhoǂIs : RouterDiagnostic
    {
        public BITS_00309_Rediscover_all_Devices_via_Remote_Broadcast_WhoǂIs(GUILibrary.myTreeNode device)
            : base(device)
        {

        }

        protected override void Execute()
        {
 
            // With no route filter, replies from any route reach the diagnostic, so the route is
            // compared explicitly further down.
            this.pktQueueToDiagnosticApplication.filterRoute = null;            // Allow all devices to match.

            Diagnostic.Log("About to do a Remote Broadcast to the Network Number for all known devices (not routers), except the directly connected ones", true);

            Diagnostic.LogStepIn();
            foreach (GUILibrary.TreeNodeBACnetNode currentTreeNode in this.deviceTreeNode.AllHigherTreeNodeDevices())
            {
                GUILibrary.TreeNodeDevice treeNodeDevice = (GUILibrary.TreeNodeDevice)currentTreeNode;
                if (treeNodeDevice.device.bacnetRoute.isOnLocalBACnetNetwork)
                    Diagnostic.Log($"Ignoring [{treeNodeDevice}] since it is directly connected", true);
                else
                {
                    if (!(treeNodeDevice.Parent is GUILibrary.TreeNodeNetwork))
                    {
                        this.MarkDiagnosticFailed($"tpde00958 - Could not establish network number that [{treeNodeDevice}] is attached to");
                        return;
                    }

                    ushort networkNumber = ((GUILibrary.TreeNodeNetwork)treeNodeDevice.Parent).networkNumber.Value;
                    BACnetRouteDirect routeDirect = this.bacnetManager.EstablishRouteToNetwork(networkNumber);
                    BACnetRouteBroadcastRemote routeRemoteBroadcast = new BACnetRouteBroadcastRemote(routeDirect, networkNumber);
                    Diagnostic.Log($"Sending Who-Is to Network Number [{networkNumber}] for Device Instance [{treeNodeDevice.device.bacnetDeviceObject.propObjectID.objectInstance}] ", true);
                    // Passing the same instance as both low and high limits asks only that one
                    // device to answer, for example 1234 to 1234.
                    this.bacnetManager.SendWhoIs(routeRemoteBroadcast, treeNodeDevice.device.bacnetDeviceObject.propObjectID.objectInstance, treeNodeDevice.device.bacnetDeviceObject.propObjectID.objectInstance);

                    ReqType response = this.WaitForRequest(5000, true);

                    if (response is ReqTypeTimeout)
                    {
                        this.MarkDiagnosticFailed($"tpde00918 - Timeout waiting for response from Device {treeNodeDevice}");
                        return;
                    }

                    if (!(response is ReqTypeIAm))
                    {
                        this.MarkDiagnosticFailed($"tpde00919 - Unexpected response: {response}");
                        return;
                    }

                    // Because the queue is unfiltered, this check is what rejects an I-Am that
                    // arrives from a different route than the device being rediscovered.
                    if (!treeNodeDevice.device.bacnetRoute.Equals(response.bacnetRoute))
                    {
                        this.MarkDiagnosticFailed($"tpde00920 - Wrong device responded: {response.bacnetRoute}");
                        return;
                    }

                    Diagnostic.Log($"Good response from {treeNodeDevice}", true);
                }

            }
            this.MarkDiagnosticSuccess();
        }

    }
}
