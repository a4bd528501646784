/*
 * Broadcasts a Who-Is whose low limit is one above the device's instance and whose high limit is
 * one below, sends it through EncodeAndSendPacket(true), and expects no I-Am. A single five-second
 * wait decides the result. A TimeoutException or a null result marks success. A received I-Am
 * flushes the incoming queue and marks failure without a message.
 */
using System;
using BACnetLibrary;
using DiagnosticPrivate;
using BaseLibrary;
using Diagnostics;
using System.Windows.Forms;
using Reporters;
using GUILibrary;
using DiagnosticSupport;

namespace Diagnostics
{
    public class BITS_02001_BVLL_message_with_length_zero : DiagnosticNew
    {
        public BITS_02001_BVLL_message_with_length_zero(myTreeNode device) : base(device)
        {
            this.approximateDurationSeconds = 6;
        }

        protected override void Execute()
        {
            BACnetOutPacket p = new BACnetOutPacket(new BACnetRouteBroadcastGlobal(device));
            p.SetApplicationMessageFunction(Services.UNCONFIRMED_SERVICE.WHO_IS);
            p.npci.Encode();           // This shouldn't be here, but otherwise we do not overwrite our "bad" packet
            p.EncodeAPDUheader();
            // For instance 100 the limits are 101 and 99, an inverted range that holds no
            // instance.
            p.EncodeContextTag(0, (int)((BACnetDevice)deviceTreeNode.device.bacnetDeviceObject).propObjectID.objectID.objectInstance + 1);
            p.EncodeContextTag(1, (int)((BACnetDevice)deviceTreeNode.device.bacnetDeviceObject).propObjectID.objectID.objectInstance - 1);

            p.EncodeAndSendPacket(true);      // Send the Broadcast
            Log("We have just sent a BAD Who-Is, and we do not expect an I-Am. Wait and see.");

            BACnetInPacket resp = null;
            try
            {
                // Only one wait is made. An I-Am from any device, not just the one under test,
                // counts as a response.
                resp = WaitForPacket(5000, null, dataFromDevice: false, dataFromIUT: false, deviceMustStillBeOnline: true, messageType: Services.UNCONFIRMED_SERVICE.I_AM);
            }
            catch (TimeoutException)
            {
                Log("No I-Am received - all good.");
                MarkDiagnosticSuccess();
                return;

            }

            if (resp != null)
            {
                // Flushing discards any further I-Ams, so they are not left queued after the
                // failure is marked.
                ClearIncomingPacketQueue();
                MarkDiagnosticFailed();
            }
            else
            {
                Log("No I-Am received - all good.");
                MarkDiagnosticSuccess();
                return;
            }
        }
    }
}
