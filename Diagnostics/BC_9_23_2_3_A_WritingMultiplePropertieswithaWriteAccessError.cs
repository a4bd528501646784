/*
 * Sends one Write Property Multiple request to an analog output that writes NULL to Status_Flags
 * twice, and expects an Error PDU of class property with code write-access-denied. Service support
 * is checked first with ConfirmProtocolServiceSupported, so a device without Write Property
 * Multiple is marked ignored before anything is sent.
 */
using BACnetLibrary;
using GeneralLibrary;
using DiagnosticSupport;
using GUILibrary;

namespace Diagnostics
{
    public class BC_9_23_2_3_A_WritingMultiplePropertieswithaWriteAccessError : Diagnostic
    {
        public string helpString = "http://www.testwiki.example/wiki/index.php?title=BC 9.23.2.3";

        public BC_9_23_2_3_A_WritingMultiplePropertieswithaWriteAccessError(AppManager apm, CommChannelBACnet bnm, myTreeNode deviceTreeNode) :
            base(apm, bnm, deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.23.2.3", "Write Property Multiple - with a Write Access Error", helpString);
            // Approximate run time in seconds reported for this test.
            approximateDurationSeconds = 5;
        }

        protected override bool isWriteDiagnostic { get { return true; } }

        protected override void Execute()
        {

            if (!CheckWriteEnabled())
                return;

            if (!ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SERVICE_SUPPORTED_WRITE_PROP_MULTIPLE))
            { MarkDiagnosticIgnore("tpde00088 - Write Property Multiple not supported, ignoring test"); return; }

            BACnetDatatypeObjectIdentifier tstBACnetObject = FindSuitableObjectIDtoTest(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_OUTPUT);


            BACnetOutPacket pkt = new BACnetOutPacket(device, APDUConfirmedService.CONFIRMED_SERVICE.SERVICE_CONFIRMED_WRITE_PROP_MULTIPLE);
            pkt.SetDestinationAddress(device);
            pkt.SetObjectID(tstBACnetObject);
            // Both pairs name the same property and value, and they are sent together in this
            // order.
            pkt.SetPropertyID(PROPERTY_ID.PROP_STATUS_FLAGS);
            pkt.SetValueToWrite(new BACnetDatatypeNull());

            pkt.SetPropertyID(PROPERTY_ID.PROP_STATUS_FLAGS);
            pkt.SetValueToWrite(new BACnetDatatypeNull());

            pkt.EncodeAndSendPacket(false);

            RespType rsp = WaitForResponse(5000);

            // The reply is judged against the expected class and code by the base helper, and
            // success is marked after it returns.
            CheckErrorPDUandMarkDiagnosticOnFail(rsp, MessageTypeApp.ERROR_CLASS.ERROR_CLASS_PROPERTY, MessageTypeApp.ERROR_CODE.ERROR_CODE_WRITE_ACCESS_DENIED, true);
            MarkDiagnosticSuccess();
        }
    }
}
