/*
 * Sends a Who-Is addressed as a broadcast to the network number found on the local comm channel.
 * It passes only if the BTT transponder beyond the router reports not seeing that Who-Is. Without
 * a BTT the diagnostic is marked as skipped rather than failed. The PacketQueue is held open for
 * the whole exchange and is disposed before success is marked.
 */
using BACnetLibrary;
using DiagnosticPrivate;
using DiagnosticSupport;
using GUILibrary;
using Reporters;
using System;

namespace Diagnostics
{
    /// <summary>
    /// BC_10_2_4_8_B_Remote_Broadcast_should_be_ignored_ǂ_Requires_BTT_Transponder
    /// Validates that the IUT ignores a locally broadcast "A remote Who-Is broadcast with DNET = localNet".
    /// </summary>
    public class BC_10_2_4_8_B_Remote_Broadcast_should_be_ignored_ǂ_Requires_BTT_Transponder : RouterDiagnostic
    {

        public BC_10_2_4_8_B_Remote_Broadcast_should_be_ignored_ǂ_Requires_BTT_Transponder(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            this.isTransponderTest = true;
            requiresDirectlyConnected = true;
            this.approximateDurationSeconds = 15;
        }

        protected override void Execute()
        {
            using (PacketQueue pq = new PacketQueue(this.device.bacnetManager, this.ToString()))
            {
                Diagnostic.Log("Check that we have at least one BTT Transponder on the far side of this router...", true);
                BTTforDiagnostics btt = FindUsefulBTT();
                if (btt == null)
                {
                    MarkDiagnosticSkippingTest("tpde00921 - Could not find a BTT Transponder anywhere. Set one up to complete this test.");
                    return;
                }

                Reports.MessageTodo("m1626 - Need to revisit a way to send this test to a remote router", new DateTime(2015, 2, 3));


                // The destination pairs the local network number with a broadcast MAC, making a
                // remote broadcast whose DNET is the network the packet is sent on.
                ushort localNN = this.bacnetNode.bacnetRoute.commChannel.EstablishLocalNetworkNumber2();
                Diagnostic.Log("Sending Remote Who-Is to " + localNN, true);
                BACnetOutPacket opacket = new BACnetOutPacket(this.device, APDUUnconfirmedService.UNCONFIRMED_SERVICE.UNCONFIRMED_SERVICE_Who_Is);
                opacket.npci.dadr = new ADR(localNN, new BACnetMACAddressBroadcast());
                opacket.EncodeAndSendPacket();

                Diagnostic.Log("Confirm we DID NOT see the Who-Is at the BTT", true);
                // A true result from ConfirmBTTsaw is the only failure path; a false result for
                // any reason leads to success.
                bool wasSeen = btt.ConfirmBTTsaw(APDUUnconfirmedService.UNCONFIRMED_SERVICE.UNCONFIRMED_SERVICE_Who_Is);
                if (wasSeen)
                {
                    MarkDiagnosticFailed("tpde00952 - The BTT saw a Who-Is, but it should not have!");
                    return;
                }

            }

            MarkDiagnosticSuccess();

        }
    }

}
