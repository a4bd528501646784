/*
 * Sends a global Who-Is whose low limit is one above the device's instance and whose high limit is
 * one below. This inverted range contains no instance, so no I-Am is expected. A single wait
 * decides the result: an I-Am marks failure, a TimeoutException marks success, and the method
 * returns after that one pass.
 */
using System;
using BACnetLibrary;
using DiagnosticPrivate;
using BaseLibrary;
using Diagnostics;
using Reporters;
using GUILibrary;
using DiagnosticSupport;

namespace Diagnostics
{
    public class BITS_00463_WhoǂIs_Bad_Message_3 : DiagnosticNew
    {
        public BITS_00463_WhoǂIs_Bad_Message_3(myTreeNode device) : base(device)
        {
            this.approximateDurationSeconds = 6;
        }

        protected override void Execute()
        {
            if (CheckStillOnline() == false) return;
            BACnetOutPacket who_is = new BACnetOutPacket(new BACnetRouteBroadcastGlobal(device));
            who_is.SetApplicationMessageFunction(Services.UNCONFIRMED_SERVICE.WHO_IS);
            who_is.npci.Encode();           // This shouldn't be here, but otherwise we do not overwrite our "bad" packet
            who_is.EncodeAPDUheader();
            // For instance 100 the request carries low 101 and high 99. For instance 0 the high
            // limit passed to EncodeContextTag is -1.
            who_is.EncodeContextTag(0, (int)((BACnetDevice)deviceTreeNode.device.bacnetDeviceObject).propObjectID.objectID.objectInstance +1);
            who_is.EncodeContextTag(1, (int)((BACnetDevice)deviceTreeNode.device.bacnetDeviceObject).propObjectID.objectID.objectInstance -1);
          
            who_is.EncodeAndSendPacket();      // Send the Broadcast
            Log(string.Format("Sending a bad Who-Is [{0}]. We do NOT expect a response to it.", who_is));

            // The unconditional return at the end of the body allows at most one wait. The loop
            // only skips the wait if shutdown has already begun.
            while (!BACnetLibrary.staticsForBACnetLibrary.shutDownInitiated)
            {

                try
                {
                    // If WaitForPacket returns null, neither success nor failure is marked before
                    // the return.
                    BACnetPacket packet = WaitForPacket(5000, null, dataFromDevice: false, dataFromIUT: false, deviceMustStillBeOnline: true, messageType: Services.UNCONFIRMED_SERVICE.I_AM);
                    if (packet != null)
                    {
                        MarkDiagnosticFailed(string.Format("Unexpected response [{0}] received. Test fails.", packet));
                    }
                }
                catch (TimeoutException)
                {
                    MarkDiagnosticSuccess();
                }
                return;
            }

        }
    }
}
