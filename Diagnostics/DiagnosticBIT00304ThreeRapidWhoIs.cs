using BACnetLibrary;
using BaseLibrary;
using GUILibrary;

namespace Diagnostics
{
    /// <summary>
    /// Three Who-Is for the device's instance sent back to back: the device must answer each with an I-Am
    /// </summary>
    public class DiagnosticBIT00304ThreeRapidWhoIs : Diagnostic
    {
        string helpString = "http://wiki.diagtool.example/index.php?title=BIT00304";

        public DiagnosticBIT00304ThreeRapidWhoIs(CommChannelBACnet bnm, myTreeNode deviceTreeNode) : base(bnm, deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00304", "Three rapid Who-Is", helpString);
        }

        protected override void Execute()
        {
            uint instance = device.bacnetDeviceObject.propObjectID.objectInstance;
            ClearIncomingPacketQueue();
            // All three are sent before any wait, so they reach the device back to back.
            for (int i = 0; i < 3; i++)
            {
                BACnetOutPacket whoIs = new BACnetOutPacket(device);
                whoIs.SetApplicationMessageFunction(APDUUnconfirmedService.UNCONFIRMED_SERVICE.WHO_IS);
                whoIs.SetInstanceRange(instance, instance);
                whoIs.EncodeAndSendPacket();
            }
            // Each wait allows up to 5000 ms. Here i is the number of I-Ams already received, so a
            // timeout on the third wait reports "only 2".
            for (int i = 0; i < 3; i++)
            {
                // Any I-Am from the device counts; nothing ties a reply to a particular Who-Is.
                BACnetInPacket iAm = WaitForPacket(5000, null, false, true, true, APDUUnconfirmedService.UNCONFIRMED_SERVICE.I_AM, device);
                if (iAm == null)
                {
                    MarkDiagnosticFailed("tpde01795 - Three Who-Is sent, but only " + i + " I-Am came back");
                    return;
                }
            }

            MarkDiagnosticSuccess();
        }
    }
}
