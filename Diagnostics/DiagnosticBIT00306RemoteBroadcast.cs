using BACnetLibrary;
using BaseLibrary;
using GUILibrary;

namespace Diagnostics
{
    /// <summary>
    /// A Who-Is for the device's instance sent as a global broadcast (DNET 0xFFFF): the device must send its I-Am back to us, the sender
    /// </summary>
    public class DiagnosticBIT00306RemoteBroadcast : Diagnostic
    {
        string helpString = "http://wiki.diagtool.example/index.php?title=BIT00306";

        public DiagnosticBIT00306RemoteBroadcast(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00306", "Reply to a global broadcast Who-Is", helpString);
        }

        protected override void Execute()
        {
            uint instance = device.bacnetDeviceObject.propObjectID.objectInstance;
            // Clears old I-Am packets so that only a reply to this Who-Is is counted.
            ClearIncomingPacketQueue();
            // A global broadcast route sends the Who-Is to every network, not only the device's
            // own.
            BACnetOutPacket whoIs = new BACnetOutPacket((BACnetRoute)new BACnetRouteBroadcastGlobal(device));
            whoIs.SetApplicationMessageFunction(APDUUnconfirmedService.UNCONFIRMED_SERVICE.WHO_IS);
            // Limited to the device's instance, so only it should answer.
            whoIs.SetInstanceRange(instance, instance);
            whoIs.EncodeAndSendPacket();

            // The I-Am has to reach us within 5000 ms; a timeout gives null.
            BACnetInPacket iAm = WaitForPacket(5000, null, false, true, true, APDUUnconfirmedService.UNCONFIRMED_SERVICE.I_AM, device);
            if (iAm == null)
            {
                MarkDiagnosticFailed("tpde01794 - No I-Am from the device in reply to a global broadcast Who-Is");
                return;
            }

            MarkDiagnosticSuccess();
        }
    }
}
