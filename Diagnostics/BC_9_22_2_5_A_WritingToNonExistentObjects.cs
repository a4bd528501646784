namespace Diagnostics
{
    using BACnetLibrary;
    using BACnetLibrary.RuleSets;
    using GUILibrary;
    using Reporters;

    public class BC_9_22_2_5_A_WritingToNonExistentObjects : Diagnostic
    {
        /// <summary>
        /// An online help string
        /// </summary>
        public string helpString = "http://wiki.conformance-help.example/index.php?title=BC 9.22.2.5";

        /// <summary>
        /// A class for testing to see if writing to a non-existent object is handled correctly
        /// </summary>
        /// <param name="apm">The Application Manager</param>
        /// <param name="bnm">The Packet Router</param>
        /// <param name="deviceTreeNode">The associated device</param>
        public BC_9_22_2_5_A_WritingToNonExistentObjects(AppManager apm, CommChannelBACnet bnm, myTreeNode deviceTreeNode)
            : base(apm, bnm, deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.22.2.5", "Writing To Non-Existent Objects", helpString);
        }

        /// <summary>
        /// This is a write diagnostic
        /// </summary>
        protected override bool isWriteDiagnostic
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Execute the diagnostic
        /// </summary>
        protected override void Execute()
        {
            if (!CheckWriteEnabled())
            {
                return;
            }

            // The object exists only on this side. The diagnostic depends on the device having no
            // Analog Output with this instance number.
            var ao = new BO_AnalogOutput(device, new BACnetLibrary.BACnetDatatypeObjectIdentifier(BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_OUTPUT, 7798787, true));
            // Out_Of_Service is written so that the only expected reason for rejection is the
            // missing object.
            var respType = ao.WriteProperty(PROPERTY_ID.PROP_OUT_OF_SERVICE, new BACnetDatatypeBoolean(true), default(int?), -1, true, false);
            var errorPDU = respType as RespTypeErrorPDU;
            // The response must be an Error PDU with class Object and code Unknown Object.
            CheckErrorPDUandMarkDiagnosticOnFail(respType, MessageTypeApp.ERROR_CLASS.ERROR_CLASS_OBJECT, MessageTypeApp.ERROR_CODE.ERROR_CODE_UNKNOWN_OBJECT);

            MarkDiagnosticSuccess();
        }
    }
}
