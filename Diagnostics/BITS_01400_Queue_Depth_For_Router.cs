/*
 * Runs the inherited queue-depth diagnostic through the router under test. Non-routers are
 * ignored; otherwise the first known remote device reached via the router's local MAC address is
 * passed to ExecuteHelper, or the test is skipped.
 */
using BACnetLibrary;

namespace Diagnostics
{
    public class BITS_01400_Queue_Depth_For_Router : BITS_01400_Queue_Depth
    {
        public BITS_01400_Queue_Depth_For_Router(GUILibrary.myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {            
            // The test works on a router node, so no device object is required, but the node must
            // be a router.
            requiresDeviceObject = false;
            requiresIUTbeRouter = true;
        }

        protected override void Execute()
        {
            if (!bacnetNode.isRouter)
            {
                MarkDiagnosticIgnore("The IUT is not a Router, so ignoring this test.");
                return;
            }
            
            BACnetRouter router = bacnetNode as BACnetRouter;

            // Search BC.Net for a handle on the far device for this router
            BACnetDevice devBehindRouter = null;
            foreach (BACnetDevice dev in bacnetManager.listOfBACnetDevices)
            {
                // A remote device whose route uses this router's local MAC is behind it; the first
                // match is used.
                if (!dev.bacnetRoute.isOnLocalBACnetNetwork && Equals(dev.bacnetRoute.localMACaddress, bacnetNode.bacnetRoute.localMACaddress))
                {
                    devBehindRouter = dev;
                    break;
                }
            }
            // With no device behind the router the test is skipped, not failed.
            if (devBehindRouter == null)
            {
                MarkDiagnosticSkippingTest($"tpde01591 - Could not find a device on the far side of the Router for this test. Skipping.");
                return;
            }

            ExecuteHelper(devBehindRouter);
        }
    }
}
