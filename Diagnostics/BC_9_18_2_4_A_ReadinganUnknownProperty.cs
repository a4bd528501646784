using System;
using BACnetLibrary;
using BACnetErrorClasses = BACnetLibrary.MessageTypeApp.ERROR_CLASS;
using BACnetErrorCodes = BACnetLibrary.MessageTypeApp.ERROR_CODE;
using BaseLibrary;
using DiagnosticSupport;
using GUILibrary;
using Reporters;

namespace Diagnostics
{
    public class BC_9_18_2_4_A_ReadinganUnknownProperty : Diagnostic
    {
        string helpString = "http://www.devicewiki.example/wiki/index.php?title=BC 9.18.2.4";

        public BC_9_18_2_4_A_ReadinganUnknownProperty(CommChannelBACnet bnm, myTreeNode deviceTreeNode)
            : base(bnm, deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1",
                            "9.18.2.4",
                            "Reading an Unknown Property",
                            helpString);
        }

        /// <summary>
        /// The request goes to the device's own object, so any reply other than the expected error
        /// points at the property.
        /// </summary>
        protected override void Execute()
        {
            // DS-RP-A
            // test to perform:
            //      1. Send request to device for a property the Device object does not have (Present_Value)
            //      2. Check that error (PROPERTY, UNKNOWN_PROPERTY) comes back
            BACnetOutPacket bnp = new BACnetOutPacket(device);
            bnp.SetDestinationAddress(device);
            bnp.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.READ_PROPERTY);
            bnp.SetObjectID(device.bacnetDeviceObject.propObjectID);
            // Present_Value is the property the test expects the Device object not to have.
            bnp.SetPropertyID(PROPERTY_ID.PROP_PRESENT_VALUE);

            byte invokeID = bnp.EncodeAndSendConfirmedServicePacket();
            RespType r = WaitForResponse(5000, true, false, false, invokeID);
            if (r is RespTypeErrorPDU)
            {
                string s;
                // Only (PROPERTY, UNKNOWN_PROPERTY) passes; another error fails with
                // CheckErrorPDU's reason.
                if (r.CheckErrorPDU(BACnetErrorClasses.ERROR_CLASS_PROPERTY,
                    BACnetErrorCodes.ERROR_CODE_UNKNOWN_PROPERTY, out s))
                {
                    MarkDiagnosticSuccess();
                }
                else
                    MarkDiagnosticFailed("tpde01806 " + s);
            }
            else MarkDiagnosticFailed("tpde01807 - We were expecting an Error PDU but received: " + r);
        }
    }
}
