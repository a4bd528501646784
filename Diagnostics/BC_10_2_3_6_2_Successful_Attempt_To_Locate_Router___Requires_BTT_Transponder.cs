/*
 * Checks that the router under test finds an unannounced network and then forwards the traffic.
 * The BTT is told to route a fresh network but sends no announcement, and a Read Property is sent
 * to device 27 there. The test then expects three things in order: the BTT sees
 * Who-Is-Router-To-Network for that network, a request arrives on the local side, and the BTT sees
 * the original Read Property. Each failed stage marks the diagnostic failed and returns at once,
 * so a later stage runs only after the earlier ones have passed.
 */
namespace Diagnostics
{
    using BACnetLibrary;
    using DiagnosticPrivate;
    using DiagnosticSupport;
    using GUILibrary;

    public class BC_10_2_3_6_2_Successful_Attempt_To_Locate_Router_ǂ_Requires_BTT_Transponder : BC_10_2_2_1_A_Forward_IǂAmǂRouterǂToǂNetwork_ǂ_Requires_BTT_Transponder
    {
        public BC_10_2_3_6_2_Successful_Attempt_To_Locate_Router_ǂ_Requires_BTT_Transponder(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            isWriteDiagnostic = false;
            isDeveloperOnly = false;
            isTransponderTest = true;
            requiresDeviceObject = false;

            approximateDurationSeconds = 14;
        }

        protected override void Execute()
        {
            // With no BTT the method returns unmarked.
            BTTforDiagnostics bttDiagnostics = FindUsefulBTT();
            if (bttDiagnostics == null)
            {
                return;
            }

            ushort unusedNetworkNumber = FindUnusedNetworkNumber();

            Log("Instructing the BTT to act as a router to Network " + unusedNetworkNumber + " but without broadcasting I-Am-Router so that the local router is not yet aware of this network");
            // Unlike the forwarding tests, no I_AM_ROUTER_TO_NETWORK is sent, so the router under
            // test has to search for this network itself.
            bttDiagnostics.BTTtoActAsRouterToNetwork(unusedNetworkNumber);

            int unusedDevice = 27;
            ADR dadr = new ADR(unusedNetworkNumber, unusedDevice);
            Log("Attempt to read from device, on a new, existing network. (" + unusedNetworkNumber + ") Router should a) attempt to find network, b) eventually forward message");

            // The queue is created before the request is sent, so packets arriving from then on
            // can be collected by WaitForRequest. It is disposed when the using block ends, before
            // the final check.
            using (PacketQueue unusedNetPackets = new PacketQueue(this.bacnetManager, "Router Discovery Queue"))
            {
                BACnetRouteDirect direct = new BACnetRouteDirect(bacnetNode.bacnetRoute, dadr);
                BACnetOutPacket outPacket = new BACnetOutPacket(direct, APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY, new BACnetDatatypeObjectIdentifier(BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE, 1), PROPERTY_ID.PROP_OBJECT_IDENTIFIER, -1);
                outPacket.EncodeAndSendPacket();

                // wait a bit then make sure the BTT saw the apps Who-Is (not the router's initial one)
                Sleep(2000);
                bool bttSawWhoIsNet = bttDiagnostics.ConfirmBTTsaw(MessageTypeNet.NETWORK_MESSAGE_TYPE.WHO_IS_ROUTER_TO_NETWORK, unusedNetworkNumber);
                if (!bttSawWhoIsNet)
                {
                    MarkDiagnosticFailed("tpde01082 - BTT did not see Who-Is-Router-To-Network [" + unusedNetworkNumber + "], test fails");
                    return;
                }

                Log("That attempt, should generate an I-Am-Router, which we should see");
                // Only a null result fails this stage.
                ReqType request = unusedNetPackets.WaitForRequest(10000, true);
                if (request == null)
                {
                    MarkDiagnosticFailed("tpde01083 - Did not see I-Am-Router message for " + unusedNetworkNumber);
                    return;
                }
            }

            Log("All good so far, now make sure that the router under test forwards our original message");
            // This check runs last. By now the router has had the two-second sleep plus the
            // WaitForRequest time to forward the original request.
            bool bttSawRegularMessage = bttDiagnostics.ConfirmBTTsaw(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY);
            if (!bttSawRegularMessage)
            {
                MarkDiagnosticFailed("tpde01084 - BTT did not see the original Read Property that generated the discovery attempt, test fails");
                return;
            }

            MarkDiagnosticSuccess();
        }
    }
}
