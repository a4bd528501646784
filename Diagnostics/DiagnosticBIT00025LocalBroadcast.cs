using BACnetLibrary;
using BaseLibrary;
using GUILibrary;

namespace Diagnostics
{
    /// <summary>
    /// A Who-Is for the device's instance broadcast on the local network (Original-Broadcast-NPDU, no DNET): the device must answer with an I-Am
    /// </summary>
    public class DiagnosticBIT00025LocalBroadcast : Diagnostic
    {
        string helpString = "http://wiki.diagtool.example/index.php?title=BIT00025";

        public DiagnosticBIT00025LocalBroadcast(CommChannelBACnet bnm, myTreeNode deviceTreeNode) : base(bnm, deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00025", "Who-Is as a local broadcast", helpString);
        }

        protected override void Execute()
        {
            uint instance = device.bacnetDeviceObject.propObjectID.objectInstance;
            ClearIncomingPacketQueue();
            // The check comes before anything is sent, so nothing goes out when a local broadcast
            // could not reach the device.
            if (!device.bacnetRoute.isOnLocalBACnetNetwork)
            {
                MarkDiagnosticIgnore("tpde01792 - The device is not on the local network; a local broadcast does not reach it");
                return;
            }
            // a broadcast with no DNET in the NPCI stays on the local network
            BACnetOutPacket whoIs = new BACnetOutPacket((BACnetRoute)new BACnetRouteBroadcastGlobal(device));
            // Clearing the destination drops DNET/DADR from the NPCI. A hop count is only encoded
            // alongside a destination, so it is cleared as well.
            whoIs.npci.destinationAdr = null;
            whoIs.npci.hopCount = null;
            whoIs.SetApplicationMessageFunction(APDUUnconfirmedService.UNCONFIRMED_SERVICE.WHO_IS);
            // Limited to the device's instance, so only it should answer the broadcast.
            whoIs.SetInstanceRange(instance, instance);
            whoIs.EncodeAndSendPacket();

            // Any I-Am from the device within 5000 ms passes; a timeout gives null.
            BACnetInPacket iAm = WaitForPacket(5000, null, false, true, true, APDUUnconfirmedService.UNCONFIRMED_SERVICE.I_AM, device);
            if (iAm == null)
            {
                MarkDiagnosticFailed("tpde01793 - No I-Am from the device in reply to a local broadcast Who-Is");
                return;
            }

            MarkDiagnosticSuccess();
        }
    }
}
