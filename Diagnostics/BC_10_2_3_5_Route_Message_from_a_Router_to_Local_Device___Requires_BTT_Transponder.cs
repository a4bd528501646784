/*
 * Checks that the router under test delivers a Read Property to a device on a network it serves.
 * The request targets the BTT device on the route its constructor derives, and carries a source
 * address on a fabricated network. The diagnostic passes only if the BTT reports seeing a Read
 * Property two seconds later. Unlike the router-to-router case, the BTT is not told to route or
 * announce any extra network.
 */
namespace Diagnostics
{
    using System;
    using BACnetLibrary;
    using DiagnosticPrivate;
    using DiagnosticSupport;
    using GUILibrary;
    using Reporters;

    public class BC_10_2_3_5_Route_Message_from_a_Router_to_Local_Device_ǂ_Requires_BTT_Transponder : RouterDiagnostic
    {
        public BC_10_2_3_5_Route_Message_from_a_Router_to_Local_Device_ǂ_Requires_BTT_Transponder(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            isWriteDiagnostic = false;
            isDeveloperOnly = false;
            isTransponderTest = true;
            requiresDeviceObject = false;

            approximateDurationSeconds = 14;
        }

        protected override void Execute()
        {
            // A null BTT ends the method without any pass or fail mark.
            BTTforDiagnostics bttDiagnostics = FindUsefulBTT();
            if (bttDiagnostics == null)
            {
                return;
            }

            Reports.MessageTodo("m1622 - we should allow BTT to 'stabilize' on a single unused network number to avoid proliferation", new DateTime(2015, 5, 11));

            ushort unusedNetworkNumber = FindUnusedNetworkNumber();
            ushort srcNet = FindUnusedNetworkNumber();

            // The packet keeps the route built from the BTT device, so only the NPCI source is
            // fabricated.
            BACnetOutPacket outPacket = new BACnetOutPacket(bttDiagnostics.device, APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY, bttDiagnostics.device.bacnetDeviceObject.propObjectID.objectID, PROPERTY_ID.PROP_OBJECT_IDENTIFIER);
            outPacket.npci.sourceAdr = new ADR(srcNet, 33);   // in this case - its more important to have the orginal source adr be a known (r.e. next hop from router under test) network.

            Log("Sending a Read Property from " + outPacket.npci.sourceAdr + " message to " + bttDiagnostics.device.bacnetRoute);
            outPacket.EncodeAndSendPacket();

            // Two seconds are allowed for delivery before the BTT is polled.
            Sleep(2000);

            bool bttSawRegularMessage = bttDiagnostics.ConfirmBTTsaw(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY);
            if (!bttSawRegularMessage)
            {
                MarkDiagnosticFailed("tpde01079 - BTT did not see the Read Property message, test fails");
            }
            else
            {
                MarkDiagnosticSuccess();
            }
        }
    }
}
