/*
 * Checks that a Who-Is whose low and high limits both equal the device's own instance draws an
 * I-Am from that device alone. After the global broadcast, I-Am packets are collected for ten
 * seconds through a LingerTimer. One flag is set when the expected object identifier arrives.
 * Another flag is set, with an immediate failure mark, when any other I-Am comes in. Success needs
 * the expected reply and no stray ones; silence or extra responders end in the final failure mark.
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
using DiagnosticSupport;

namespace Diagnostics
{
    public class BITS_00451_WhoIsRangeTargeted : Diagnostic
    {
        public BITS_00451_WhoIsRangeTargeted(CommChannelBACnet bnm, myTreeNode device) : base(bnm, device)
        {
            this.requiredLicenseLevel = UserLevel.License3;
            this.approximateDurationSeconds = 6;
            this.ConfigureDiagnosticLabels("BITS", "BIT00014", "Who-Is, Device ID range - targeted", "http://wiki.example/index.php?title=BIT00014");
        }

        protected override void Execute()
        {
            BACnetInPacket packet;
            BACnetOutPacket who_is = new BACnetOutPacket(new BACnetRouteBroadcastGlobal(device));
            who_is.EncodeAPDUheader(Services.UNCONFIRMED_SERVICE.WHO_IS);
            // Equal limits select one instance. For instance 1234 the request carries the range
            // 1234-1234, which is the range the log line shows.
            who_is.EncodeContextTag(0, (int)((BACnetDevice)deviceTreeNode.device.bacnetDeviceObject).propObjectID.objectID.objectInstance);
            who_is.EncodeContextTag(1, (int)((BACnetDevice)deviceTreeNode.device.bacnetDeviceObject).propObjectID.objectID.objectInstance);
            who_is.FinalizeEncoding();

            Log(String.Format("Sending WhoIs, range {0}-{0}", ((BACnetDevice)deviceTreeNode.device.bacnetDeviceObject).propObjectID.objectID.objectInstance));

            who_is.SendPacket(null);      // Send the Broadcast
            bool responseFromie = false;
            bool responseFromSomeoneElse = false;

            // The 10000 ms window bounds the whole collection phase. Each wait below gets only the
            // time that remains, so the loop cannot run past that total.
            LingerTimer li = new LingerTimer(10000);

            while (li.stillLingering)
            {
                // A null result means no I-Am arrived in the remaining time, and the loop goes
                // back to check the timer.
                packet = WaitForPacket(li.remainingLingerTime, null, dataFromDevice: false, dataFromIUT: true, deviceMustStillBeOnline: true, messageType: Services.UNCONFIRMED_SERVICE.I_AM, speciificDeviceToIgnore: device);
                if (packet != null)
                {

                    APDUUnconfirmedServiceRequestIAm Iam = packet.bacnetMessage as APDUUnconfirmedServiceRequestIAm;
                    // Did we get an I-Am as expected from the IUT?

                    if (Iam != null && ((MessageTypeApp)Iam).objectID.Equals(((BACnetDevice)deviceTreeNode.device.bacnetDeviceObject).propObjectID))
                    {
                        responseFromie = true;
                    }
                    else
                    {
                        responseFromSomeoneElse = true;
                        // This failure is recorded at once and names the other responder's
                        // instance. Because responseFromSomeoneElse is now set, the final check
                        // adds the generic failure as well.
                        MarkDiagnosticFailed(string.Format("tpde00699 - Device {0} responded - We expected ONLY {1} to respond.", ((MessageTypeApp)Iam).objectID.objectInstance, ((BACnetDevice)deviceTreeNode.device.bacnetDeviceObject).propObjectID.objectID.objectInstance));
                    }
                }
            }

            // Both conditions are required: the device must have answered at least once, and no
            // other packet may have been counted.
            if(responseFromie && !responseFromSomeoneElse)
            {
                MarkDiagnosticSuccess();
            }
            else
            {
                MarkDiagnosticFailed("tpde00700 - Failed due to too many responses, or due to a timeout");
            }
        }


    }
}
