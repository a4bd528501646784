/*
 * Checks that the router under test forwards a confirmed Read Property on toward a second router.
 * The BTT is first told to act as router to a fresh network and to announce it with
 * I-Am-Router-To-Network. A request aimed at device 23 on that network, with a fabricated source
 * network, is then sent through the router under test. After two seconds the BTT is polled, and
 * the diagnostic passes only if it reports seeing a Read Property.
 */
namespace Diagnostics
{
    using System;
    using BACnetLibrary;
    using DiagnosticPrivate;
    using DiagnosticSupport;
    using GUILibrary;
    using Reporters;

    public class BC_10_2_3_4_Route_Message_from_One_Router_to_Another_Router_ǂ_Requires_BTT_Transponder : RouterDiagnostic
    {
        public BC_10_2_3_4_Route_Message_from_One_Router_to_Another_Router_ǂ_Requires_BTT_Transponder(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            isWriteDiagnostic = false;
            isDeveloperOnly = false;
            isTransponderTest = true;
            requiresDeviceObject = false;

            approximateDurationSeconds = 14;
        }

        protected override void Execute()
        {
            // With no BTT the method returns without marking the diagnostic failed or successful.
            BTTforDiagnostics bttDiagnostics = FindUsefulBTT();
            if (bttDiagnostics == null)
            {
                return;
            }

            Reports.MessageTodo("m1621 - we should allow BTT to 'stabilize' on a single unused network number to avoid proliferation", new DateTime(2015, 2, 11));

            // These are two separate calls: the first number is the destination the BTT will
            // serve, and the second appears only as the fabricated source network.
            ushort unusedNetworkNumber = FindUnusedNetworkNumber();
            ushort srcNet = FindUnusedNetworkNumber();

            Log("Asking BTT to act as router to Network " + unusedNetworkNumber);
            // The network must be taken on and announced before the request is sent, so the router
            // under test can learn the route from the announcement.
            bttDiagnostics.BTTtoActAsRouterToNetwork(unusedNetworkNumber);
            bttDiagnostics.BTTtoSendNetworkMessage(MessageTypeNet.NETWORK_MESSAGE_TYPE.I_AM_ROUTER_TO_NETWORK, unusedNetworkNumber);

            BACnetRouteDirect direct = new BACnetRouteDirect(bacnetNode.bacnetRoute, new ADR(unusedNetworkNumber, 23));
            Log("Sending a Read Property via the router under test to the router " + bttDiagnostics.device.bacnetRoute);

            // The request reads the BTT device's own object identifier. Its route is then replaced
            // with direct, so it travels through the router under test and not straight to the
            // BTT.
            BACnetOutPacket outPacket = new BACnetOutPacket(bttDiagnostics.device, APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY, bttDiagnostics.device.bacnetDeviceObject.propObjectID.objectID, PROPERTY_ID.PROP_OBJECT_IDENTIFIER);
            outPacket.bacnetRoute = direct;
            outPacket.npci.sourceAdr = new ADR(srcNet, 33); // in this case - its more important to have the orginal source adr be a known (r.e. next hop from router under test) network.

            Log("Sending a Read Property from " + outPacket.npci.sourceAdr + " message to " + direct);
            outPacket.EncodeAndSendPacket();

            // Routing gets two seconds before the BTT is asked what it saw.
            Sleep(2000);

            bool bttSawRegularMessage = bttDiagnostics.ConfirmBTTsaw(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY);
            if (!bttSawRegularMessage)
            {
                MarkDiagnosticFailed("tpde01078 - BTT did not see the Read Property message, test fails");
            }
            else
            {
                MarkDiagnosticSuccess();
            }
        }
    }
}
