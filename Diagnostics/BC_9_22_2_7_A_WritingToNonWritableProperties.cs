/*
 * Checks that a write to a read-only property is refused with Error class Property and code
 * Write_Access_Denied. It writes the Unsigned value 99 to Protocol_Version of the Device object
 * chosen by FindSuitableObjectIDtoTest. A reply that is not an Error PDU throws ExceptionDiagFail;
 * otherwise the error's class and code are checked.
 */
namespace Diagnostics
{
    using BACnetLibrary;
    using BACnetLibrary.Exceptions;
    using BACnetLibrary.RuleSets;
    using GUILibrary;
    using Reporters;

    public class BC_9_22_2_7_A_WritingToNonWritableProperties : Diagnostic
    {
        /// <summary>
        /// An online help string
        /// </summary>
        public string helpString = "http://wiki.conformance-help.example/index.php?title=BC 9.22.2.7";

        /// <summary>
        /// Creator
        /// </summary>
        /// <param name="apm">The AppManager</param>
        /// <param name="bnm">The PacketRouter</param>
        /// <param name="deviceTreeNode">The associated device</param>
        public BC_9_22_2_7_A_WritingToNonWritableProperties(AppManager apm, CommChannelBACnet bnm, myTreeNode deviceTreeNode)
            : base(apm, bnm, deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.22.2.7", "Writing To Non-Writable Properties", helpString);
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
            // Without write permission, nothing is sent and no result is marked here.
            if (!CheckWriteEnabled())
            {
                return;
            }

            var objId = base.FindSuitableObjectIDtoTest(BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE);
            // 99 is only a well-formed Unsigned; the reply, not the value, decides the result.
            RespType respType = WriteBACnetPropertyResp(objId, PROPERTY_ID.PROP_PROTOCOL_VERSION, new BACnetDatatypeUnsignedInt(99));
            if (!(respType is RespTypeErrorPDU))
            {
                // Any reply that is not an Error PDU, including an accepted write, ends the test
                // by exception.
                throw new ExceptionDiagFail("tpde00194- We require an Error PDU response, but we received " + respType.ToString());
            }

            // An Error PDU with a different class or code fails through MarkDiagnosticFailed,
            // using the text returned in error.
            var success = respType.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.ERROR_CLASS_PROPERTY, MessageTypeApp.ERROR_CODE.ERROR_CODE_WRITE_ACCESS_DENIED, out string error);
            if (!success)
            {
                MarkDiagnosticFailed(error);
                return;
            }

            MarkDiagnosticSuccess();
        }
    }
}
