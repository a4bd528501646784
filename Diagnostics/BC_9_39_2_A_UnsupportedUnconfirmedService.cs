/*
 * Runs two checks that a device stays silent when it gets unconfirmed service requests it does not
 * serve. The first reads the device's supported services. For each unconfirmed service not
 * reported, it clears the queue, sends an I-Am or I-Have (other services are logged as to-do and
 * skipped) and waits for anything from the device. A timeout passes, a Who-Is is tolerated, and
 * any other request fails the whole test at once. The second sends a Who-Is forced into an
 * undefined service and accepts either a timeout or a Who-Is.
 */
using BACnetLibrary;
using Reporters;
using System;

namespace Diagnostics
{
    public class BC_9_39_2_A_UnsupportedUnconfirmedService : Diagnostic
    {
        public BC_9_39_2_A_UnsupportedUnconfirmedService(GUILibrary.myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.39.2-A", "Are all Unsupported Unconfirmed Service requests ignored?", null);
            approximateDurationSeconds = 12;
        }

        protected override void Execute()
        {
            // Neither flag changes in this method, so success depends only on the loop finishing
            // without an early return.
            bool somethingWrong = false;
            bool allTestsSkipped = false;

            // First, determine what the device actually supports
            device.ConfirmProtocolServicesSupportedRead(false);

            // Now, we iterate all unconfirmed BACnet Services, Check against what the device doesn't support and send it them if appropriate
            foreach (APDUUnconfirmedService.UNCONFIRMED_SERVICE bts in Enum.GetValues(typeof(APDUUnconfirmedService.UNCONFIRMED_SERVICE)))
            {
                if (!device.ConfirmProtocolServiceSupported(bts))
                {
                    ClearIncomingPacketQueue();
                    switch (bts)
                    {
                        case APDUUnconfirmedService.UNCONFIRMED_SERVICE.iAm:
                        {
                            Diagnostic.Log("Testing that unsupported service " + BACnetEnums.EnumToDescription(bts) + " gets ignored");
                            // The I-Am is built by hand and sent to the tested device, carrying
                            // that device's own object instance number.
                            BACnetOutPacket packet = new BACnetOutPacket(device);
                            packet.SetDestinationAddress(device);
                            // Make an I-Am Request which contains this object's device number
                            packet.messageAPDU = new APDUUnconfirmedServiceRequestIAm(packet, (int)device.bacnetDeviceObject.propObjectID.objectInstance);
                            packet.EncodeAndSendPacket();
                        }
                            break;
                        case APDUUnconfirmedService.UNCONFIRMED_SERVICE.iHave:
                        {
                            Diagnostic.Log("Testing that unsupported service " + BACnetEnums.EnumToDescription(bts) + " gets ignored");
                            // The I-Have names the tested device's own device object.
                            device.SendIHave(device.bacnetDeviceObject.propObjectID.objectID);
                        }
                            break;

                        default:
                            // Services without a test skip the wait below, so they add no time to
                            // the run.
                            Reports.MessageTodo("m0078 - Write a test for " + bts.ToString(), ReleaseTarget.TestClientZ);
                            continue;
                    }

                    // Now wait to see if we get anything
                    ReqType rt = WaitForRequest(5000, true, false, false, device);

                    // If it's a WHOIS, We ignore it because this device might also be sending I-Am's and WHo-Is
                    if (rt is ReqTypeWhoIs)
                        continue;
                    // Otherwise if it's not a Timeout, Fail the test
                    if (!(rt is ReqTypeTimeout))
                    {
                        // Any other request from the device counts as a reply. It ends the whole
                        // diagnostic at once, so the remaining services are not tested.
                        MarkDiagnosticFailed("tpde00146 - Expected a Timeout for an Unsupported Unconfirmed Service, but received: " + rt.ToString());
                        return;
                    }
                }
            }
            // Reached only when every tested service timed out or drew a Who-Is.
            if (!somethingWrong && !allTestsSkipped)
                MarkDiagnosticSuccess();
        }
    }

    public class BC_9_39_2_B_UndefinedUnconfirmedService : Diagnostic
    {
        public BC_9_39_2_B_UndefinedUnconfirmedService(GUILibrary.myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.39.2-B", "Are all Undefined Unconfirmed Service requests ignored?", null);
            approximateDurationSeconds = 5;
        }

        /// <summary>
        /// The queue exists before the packet is sent, so a reply that comes straight back is
        /// already captured. The using block disposes of the queue once the wait returns.
        /// </summary>
        private ExchangeType SendUndefinedUnconfirmedService()
        {
            // We'll send and wait for any WhoIs or timeout.
            using (PacketQueue pq = new PacketQueue(bacnetManager, this.ToString(), null, device))
            {
                BACnetOutPacket packet = new BACnetOutPacket(device);
                packet.SetDestinationAddress(device);
                packet.SetApplicationMessageFunction(APDUUnconfirmedService.UNCONFIRMED_SERVICE.whoIs);
                packet.ForceError(BACnetOutPacket.FORCED_ERRORS.UNDEFINED_SERVICE);
                packet.EncodeAndSendPacket();
                return pq.WaitForExchange(5000);
            }
        }
        protected override void Execute()
        {
            Diagnostic.Log("Sending an undefined Unconfirmed Service");
            ExchangeType response = SendUndefinedUnconfirmedService();
            // A Who-Is reply is accepted like a timeout: the empty branch falls through to
            // success.
            if(response is ReqTypeWhoIs)
            {
            }
            else if (!(response is ExchangeTypeTimeout))
            {
                MarkDiagnosticFailed("tpde00585 - Expected a Timeout for an Undefined Unconfirmed Service, but received: " + response.ToString());
                return;
            }
            MarkDiagnosticSuccess();
        }
    }
}
