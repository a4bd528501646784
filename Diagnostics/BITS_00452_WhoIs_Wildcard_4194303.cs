/*
 * Broadcasts a Who-Is whose low and high limits are both 0x3fffff and watches for I-Am replies for
 * five seconds. An I-Am from the MAC address of the device under test aborts by throwing
 * ExceptionDiagFail. An I-Am from any other node marks the result ignored and the watch goes on.
 * MarkDiagnosticSuccess is called once the window closes without a throw.
 */
using System;
using System.Linq;
using BACnetLibrary;
using DiagnosticPrivate;
using BaseLibrary;
using Diagnostics;
using Reporters;
using GUILibrary;
using DiagnosticSupport;

namespace Diagnostics
{
    public class BITS_00452_WhoǂIs_Wildcard__lbr_4194303_rbr_ : DiagnosticNew
    {
        public BITS_00452_WhoǂIs_Wildcard__lbr_4194303_rbr_(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            approximateDurationSeconds = 6;
        }

        protected override void Execute()
        {
            Log("Issuing a Who-Is with a wildcard Device Instance. Devices should NOT repond to this!");

            BACnetInPacket packet;
            BACnetOutPacket who_is = new BACnetOutPacket(new BACnetRouteBroadcastGlobal(device));
            who_is.EncodeAPDUheader(Services.UNCONFIRMED_SERVICE.WHO_IS);
            // 0x3f_ffff is 4194303, the largest 22-bit instance number. Putting it in both limits
            // names that single instance.
            who_is.EncodeContextTag(0, 0x3f_ffff);
            who_is.EncodeContextTag(1, 0x3f_ffff);
            who_is.FinalizeEncoding();
            who_is.SendPacket(null);      // Send the Broadcast

            LingerTimer li = new LingerTimer(5000);
            

            while (li.stillLingering)
            {
                // Polls in 100 ms slices inside the 5000 ms linger window. A null return only
                // means nothing arrived in that slice.
                packet = WaitForPacket(100, null, dataFromDevice: false, dataFromIUT: true, deviceMustStillBeOnline: true, messageType: Services.UNCONFIRMED_SERVICE.I_AM);

                // Did we get an I-Am from the IUT?
                if (packet != null)
                {
                    // The sender is identified by its local MAC address, not by the object
                    // identifier inside the I-Am.
                    if (packet.route.localMACaddress.Equals(device.bacnetRoute.localMACaddress))
                    {
                        Reports.MessageTodo("m1978 - actually this is allowed, change this test to try out of legal range");
                        throw new ExceptionDiagFail(string.Format("tpde00318 - We do NOT expect an I-Am response [{0}] to Who-Is with a wildcard range ({1})", packet, 0x3f_ffff));
                    }
                    else
                    {
                        MarkDiagnosticIgnore("tpde00391 - IUT did not issue incorrect response, but some other node did: " + packet.route);
                    }
                }
            }

            MarkDiagnosticSuccess();
        }
    }
}
