/*
 * Has the BTT act as router to an unused network nn and announce itself. It then sends a confirmed
 * Read Property for the BTT's device object identifier to the BTT's device. It passes if, after a
 * 2-second pause, the BTT reports having seen a Read Property.
 */
using System;
using GUILibrary;
using BACnetLibrary;
using DiagnosticPrivate;
using DiagnosticSupport;
using Reporters;


namespace Diagnostics
{
    public class BC_10_2_3_3_Route_Message_from_a_Local_Device_to_a_Router_ǂ_Requires_BTT_Transponder
        : RouterDiagnostic
    {
        public BC_10_2_3_3_Route_Message_from_a_Local_Device_to_a_Router_ǂ_Requires_BTT_Transponder(myTreeNode deviceTreeNode)
            :
        base(deviceTreeNode)
        {
            isWriteDiagnostic = false;
            isDeveloperOnly = false;
            isTransponderTest = true;
            requiresDeviceObject = false;

            approximateDurationSeconds = 14;
        }

        protected override void Execute()
        {
            BTTforDiagnostics btt = FindUsefulBTT();
            if (btt == null)
                return;

            Reports.MessageTodo("m1620 - we should allow BTT to 'stabilize' on a single unused network number to avoid proliferation", new DateTime(2015, 2, 11));
            ushort nn = FindUnusedNetworkNumber();
            Diagnostic.Log("Asking BTT to act as router to Network " + nn);
            btt.BTTtoActAsRouterToNetwork(nn);
            btt.BTTtoSendNetworkMessage(MessageTypeNet.NETWORK_MESSAGE_TYPE.I_AM_ROUTER_TO_NETWORK, nn);

            BACnetRouteDirect brd = new BACnetRouteDirect(bacnetNode.bacnetRoute,
                new ADR(nn, 23));
            Diagnostic.Log("Sending a Read Property via the router under test to the router " + ((BACnetNode)btt.device).bacnetRoute);
            Diagnostic.Log("Sending a Read Property message to " + brd);
            // The packet is addressed to btt.device, so its path is set by that device's own
            // route.
            BACnetOutPacket pkt = new BACnetOutPacket(btt.device, APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY, ((BACnetObject)btt.device.bacnetDeviceObject).propObjectID.objectID, PROPERTY_ID.PROP_OBJECT_IDENTIFIER);
            pkt.EncodeAndSendPacket();
            Diagnostic.Sleep(2000);
            // Success rests only on the BTT's report; unlike the local-to-local test, no reply is
            // read.
            if (!btt.ConfirmBTTsaw(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY))
            {
                MarkDiagnosticFailed("tpde01077 - BTT did not see the Read Property message, test fails");
                return;
            }


            MarkDiagnosticSuccess(null);
        }
    }
}
