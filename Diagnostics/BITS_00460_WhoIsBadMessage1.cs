/*
 * Sends a global Who-Is with only context tag 0, holding the device's instance as a low limit with
 * no high limit, and expects no I-Am within five seconds. Any I-Am received marks failure, and a
 * TimeoutException from the wait marks success. Another exception fails the test unless its
 * message starts with "m1095"; in that case the wait is repeated until shutdown. Exceptions
 * outside the wait are reported as a panic and marked as a program error.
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
    public class BITS_00460_WhoIsBadMessage1 : Diagnostic
    {
        string helpString = "http://wiki.example/index.php?title=BIT00015";
        public BITS_00460_WhoIsBadMessage1(CommChannelBACnet bnm, myTreeNode device) : base(bnm, device) {
            this.ConfigureDiagnosticLabels("BITS", "BIT00015", "Who-Is, Bad Message 1", helpString);
            this.approximateDurationSeconds = 6;
        }

        /// <summary>
        /// Returns diagnosticName, so the diagnostic appears under its configured name wherever it
        /// is turned into text.
        /// </summary>
        public override string ToString()
        {
            return this.diagnosticName;
        }


        protected override void Execute()
        {
            try
            {
                // If the device is reported offline, nothing is sent and no result is marked here.
                if (CheckStillOnline() == false) return;

                // Flushing before sending keeps packets that arrived earlier from being read as a
                // reply to this Who-Is.
                ClearIncomingPacketQueue();
                BACnetOutPacket who_is = new BACnetOutPacket(new BACnetRouteBroadcastGlobal(device));
                who_is.npci.Encode();        // This shouldn't be here, but otherwise we do not overwrite our "bad" packet
                who_is.EncodeAPDUheader(Services.UNCONFIRMED_SERVICE.WHO_IS);
                who_is.EncodeContextTag(0, (int)((BACnetDevice)deviceTreeNode.device.bacnetDeviceObject).propObjectID.objectID.objectInstance);
                // Only tag 0 is encoded. The BACnet Who-Is expects both limits or neither, so a
                // lone low limit makes the request malformed.
                who_is.FinalizeEncoding();
                who_is.SendPacket(null);      // Send the Broadcast

                while (!BACnetLibrary.staticsForBACnetLibrary.shutDownInitiated)
                {
                    try
                    {
                        // Any I-Am that comes back, whatever device it is from, is treated as a
                        // wrong response.
                        BACnetInPacket packet = WaitForPacket(5000, null, dataFromDevice: false, dataFromIUT: false, deviceMustStillBeOnline: true, messageType: Services.UNCONFIRMED_SERVICE.I_AM, speciificDeviceToIgnore: device);
                        MarkDiagnosticFailed("There should be NO response from any device");
                        return;
                    }
                    catch (TimeoutException)
                    {
                        MarkDiagnosticSuccess();
                        return;
                    }
                    catch (Exception ex)
                    {
                        string s = ex.Message;
                        // A message starting with "m1095" sends the loop round for another 5000 ms
                        // wait. Any other message fails the test and returns.
                        if (!s.StartsWith("m1095"))
                        {
                            MarkDiagnosticFailed("tpde00667 - Bad packet received");
                            return;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Reports.MessagePanic(ex.ToString());
                MarkDiagnosticProgramError("tpde00668 - Please report");
            }
        }
    }
}
