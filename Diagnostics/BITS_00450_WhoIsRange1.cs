/*
 * Broadcasts a global Who-Is whose range covers instance 0 through 0x3fffff, so any device should
 * answer. It then reads I-Am packets until one carries the object identifier of the device under
 * test, and that match marks success. A TimeoutException from the wait marks failure, and any
 * other exception goes to the panic reporter. The loop also stops if the library has begun
 * shutting down.
 */
using System;
using System.Linq;
using BACnetLibrary;
using DiagnosticPrivate;
using BaseLibrary;
using Diagnostics;
using System.Windows.Forms;
using Reporters;
using GUILibrary;

namespace Diagnostics
{
    public class BITS_00450_WhoIsRange1 : Diagnostic
    {
        public BITS_00450_WhoIsRange1(CommChannelBACnet bnm, myTreeNode device) : base(bnm, device)
        {
            this.requiredLicenseLevel = UserLevel.License3;
            this.approximateDurationSeconds = 6;

            this.ConfigureDiagnosticLabels("BITS", "BIT00013", "Who-Is, Device ID range - all", "http://wiki.example/index.php?title=BIT00013");
        }

        protected override void Execute()
        {
            try
            {
                BACnetInPacket packet;
                BACnetOutPacket who_is = new BACnetOutPacket(new BACnetRouteBroadcastGlobal(device));
                who_is.SetApplicationMessageFunction(Services.UNCONFIRMED_SERVICE.WHO_IS);
                who_is.EncodeAPDUheader();
                // Context tag 0 is the low limit and tag 1 the high limit. 0 to 0x3fffff (4194303,
                // the largest 22-bit instance) spans every instance number.
                who_is.EncodeContextTag(0, 0);
                who_is.EncodeContextTag(1, 0x3fffff);
                who_is.FinalizeEncoding();
                who_is.SendPacket(null);      // Send the Broadcast

                do
                {
                    // Each pass waits up to 5000 ms for the next I-Am. An I-Am from any other
                    // device just starts another full 5000 ms wait.
                    packet = WaitForPacket(5000, null, dataFromDevice: false, dataFromIUT: false, deviceMustStillBeOnline: true, messageType: Services.UNCONFIRMED_SERVICE.I_AM);

                    // Did we get an I-Am as expected from the IUT?
                    if ((packet.bacnetMessage as MessageTypeApp).objectID.Equals(((BACnetDevice)deviceTreeNode.device.bacnetDeviceObject).propObjectID))
                    {
                        // I-Ams from the global broadcast that arrive during this pause are
                        // discarded by the flush that follows, so they are not left queued.
                        Sleep(5000);
                        ClearIncomingPacketQueue();
                        MarkDiagnosticSuccess();
                        return;
                    }
                } while (!BACnetLibrary.staticsForBACnetLibrary.shutDownInitiated);
            }
            catch (TimeoutException)
            {
                MarkDiagnosticFailed("tpde01022 - Timeout");
            }
            catch (Exception ex)
            {
                Reports.MessagePanic(ex.ToString());
            }
        }
    }
}
