/*
 * Sends a global Who-Is with context tag 0 encoded twice, both holding the device's instance, so
 * there is no tag 1 high limit. The test passes when no I-Am follows within five seconds. An I-Am
 * received flushes the incoming queue and marks failure, and a TimeoutException from the wait
 * marks success. Exceptions outside the wait go to the panic reporter without marking a result.
 */
using System;
using BACnetLibrary;
using DiagnosticPrivate;
using BaseLibrary;
using Diagnostics;
using System.Windows.Forms;
using Reporters;
using GUILibrary;

namespace Diagnostics
{
    public class BITS_00462_WhoIsBadMessage2 : Diagnostic
    {
        public BITS_00462_WhoIsBadMessage2(CommChannelBACnet bnm, myTreeNode device) : base(bnm, device)
        {
            this.ConfigureDiagnosticLabels("BITS", "BIT00026", "Who-Is, Bad Message 2", "http://wiki.example/index.php?title=BIT00026");
            this.approximateDurationSeconds = 6;
        }

        protected override void Execute()
        {
            try
            {
                // If the device is reported offline, the method returns before sending and leaves
                // the result unmarked.
                if (CheckStillOnline() == false) return;
                Reports.MessageTodo("m1320 - Every 3 months, discover a device, disconnect it and then run diagnostics, to make sure that there are no false positives for offline devices for the tests that don't expect a response",new DateTime(2020,12,18));

                BACnetOutPacket who_is = new BACnetOutPacket(new BACnetRouteBroadcastGlobal(device));
                who_is.SetApplicationMessageFunction(Services.UNCONFIRMED_SERVICE.WHO_IS);
                who_is.npci.Encode();           // This shouldn't be here, but otherwise we do not overwrite our "bad" packet
                who_is.EncodeContextTag(0, (int)((BACnetDevice)deviceTreeNode.device.bacnetDeviceObject).propObjectID.objectID.objectInstance);
                // The repeated tag 0, in place of tag 1, is the defect that the failure message
                // refers to.
                who_is.EncodeContextTag(0, (int)((BACnetDevice)deviceTreeNode.device.bacnetDeviceObject).propObjectID.objectID.objectInstance);
                who_is.EncodeAndSendPacket();      // Send the Broadcast

                while (!BACnetLibrary.staticsForBACnetLibrary.shutDownInitiated)
                {
                    try
                    {
                        // The first wait decides the result: either an I-Am returns here or a
                        // TimeoutException skips to success. The loop only repeats if neither
                        // happens.
                        BACnetInPacket packet = WaitForPacket(5000, null, dataFromDevice: false, dataFromIUT: false, deviceMustStillBeOnline: true, messageType: Services.UNCONFIRMED_SERVICE.I_AM, speciificDeviceToIgnore: device);
                        // Flushing after the first I-Am discards any further replies, so they do
                        // not stay queued once failure is marked.
                        ClearIncomingPacketQueue();
                        MarkDiagnosticFailed("tpde00669 - IUT should NOT respond to the bad Who-Is (The second context tag of the Who-Is is incorrect)");
                        return;
                    }
                    catch (TimeoutException)
                    {
                        MarkDiagnosticSuccess();
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Reports.MessagePanic(ex.ToString());
            }

        }
    }
}
