using BACnetLibrary;
using BaseLibrary;
using GUILibrary;

namespace Diagnostics
{
    /// <summary>
    /// A Who-Is sent to the device itself (unicast), with its own instance as the range: the device must answer with an I-Am
    /// </summary>
    public class DiagnosticBIT00024A_WhoIsDirected : Diagnostic
    {
        string helpString = "http://wiki.diagtool.example/index.php?title=BIT00024A";

        public DiagnosticBIT00024A_WhoIsDirected(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00024A", "Who-Is directed to the device, for its own instance", helpString);
        }

        protected override void Execute()
        {
            uint instance = device.bacnetDeviceObject.propObjectID.objectInstance;
            // Clears old I-Am packets so that only a reply to this Who-Is is counted.
            ClearIncomingPacketQueue();
            // Built on the device itself, so the Who-Is is sent unicast to its address rather than
            // broadcast.
            BACnetOutPacket whoIs = new BACnetOutPacket(device);
            whoIs.SetApplicationMessageFunction(APDUUnconfirmedService.UNCONFIRMED_SERVICE.WHO_IS);
            whoIs.SetInstanceRange(instance, instance);
            whoIs.EncodeAndSendPacket();

            // Only whether an I-Am arrives within 5000 ms is judged; its contents are not checked.
            // A timeout gives null.
            BACnetInPacket iAm = WaitForPacket(5000, null, false, true, true, APDUUnconfirmedService.UNCONFIRMED_SERVICE.I_AM, device);
            if (iAm == null)
            {
                MarkDiagnosticFailed("tpde01790 - No I-Am from the device in reply to a directed Who-Is");
                return;
            }

            MarkDiagnosticSuccess();
        }
    }
}
