using BACnetLibrary;
using BaseLibrary;
using GUILibrary;

namespace Diagnostics
{
    /// <summary>
    /// Forces the route to the device to be found again: a global broadcast Who-Is for its instance, whose I-Am shows where the device is now; it must be where we reach it
    /// </summary>
    public class DiagnosticBIT00010ForceRouteDiscovery : Diagnostic
    {
        string helpString = "http://wiki.diagtool.example/index.php?title=BIT00010";

        public DiagnosticBIT00010ForceRouteDiscovery(CommChannelBACnet bnm, myTreeNode deviceTreeNode) : base(bnm, deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00010", "Find the device again by a global Who-Is", helpString);
        }

        protected override void Execute()
        {
            uint instance = device.bacnetDeviceObject.propObjectID.objectInstance;
            // Emptying the queue first means an I-Am left over from an earlier exchange cannot be
            // taken as the reply to this Who-Is.
            ClearIncomingPacketQueue();
            BACnetOutPacket whoIs = new BACnetOutPacket((BACnetRoute)new BACnetRouteBroadcastGlobal(device));
            whoIs.SetApplicationMessageFunction(APDUUnconfirmedService.UNCONFIRMED_SERVICE.WHO_IS);
            // Both range limits are the device's own instance, so no other device should answer.
            whoIs.SetInstanceRange(instance, instance);
            whoIs.EncodeAndSendPacket();

            // Waits up to 5000 ms for an I-Am. The true in the timeoutsTolerated position makes a
            // timeout return null instead of throwing.
            BACnetInPacket iAm = WaitForPacket(5000, null, false, true, true, APDUUnconfirmedService.UNCONFIRMED_SERVICE.I_AM, device);
            if (iAm == null)
            {
                MarkDiagnosticFailed("tpde01796 - No I-Am from the device in reply to a global broadcast Who-Is");
                return;
            }

            // A reply that decodes as some other message type gives null here and fails the same
            // way as a wrong instance.
            APDUUnconfirmedServiceRequestIAm body = iAm.bacnetMessage as APDUUnconfirmedServiceRequestIAm;
            if (body == null || body.deviceInstance != instance)
            {
                MarkDiagnosticFailed("tpde01797 - The I-Am is not for device " + instance + ": " + iAm);
                return;
            }
            MarkDiagnosticSuccess();
        }
    }
}
