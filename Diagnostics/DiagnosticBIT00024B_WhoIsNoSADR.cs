using BACnetLibrary;
using BaseLibrary;
using GUILibrary;

namespace Diagnostics
{
    /// <summary>
    /// A Who-Is with no range and no SNET/SADR in its NPCI, sent to the device: it comes from the local network, so the I-Am must come straight back
    /// </summary>
    public class DiagnosticBIT00024B_WhoIsNoSADR : Diagnostic
    {
        string helpString = "http://wiki.diagtool.example/index.php?title=BIT00024B";

        public DiagnosticBIT00024B_WhoIsNoSADR(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00024B", "Who-Is with no source address (SADR)", helpString);
        }

        protected override void Execute()
        {
            uint instance = device.bacnetDeviceObject.propObjectID.objectInstance;
            // Clears old I-Am packets so that only a reply to this Who-Is is counted.
            ClearIncomingPacketQueue();
            BACnetOutPacket whoIs = new BACnetOutPacket(device);
            whoIs.SetApplicationMessageFunction(APDUUnconfirmedService.UNCONFIRMED_SERVICE.WHO_IS);
            // With no SetInstanceRange the Who-Is carries no limits, so it asks every device that
            // receives it.
            whoIs.EncodeAndSendPacket();

            // Any I-Am from the device within 5000 ms passes; a timeout gives null.
            BACnetInPacket iAm = WaitForPacket(5000, null, false, true, true, APDUUnconfirmedService.UNCONFIRMED_SERVICE.I_AM, device);
            if (iAm == null)
            {
                MarkDiagnosticFailed("tpde01791 - No I-Am from the device in reply to a Who-Is with no SADR");
                return;
            }

            MarkDiagnosticSuccess();
        }
    }
}
