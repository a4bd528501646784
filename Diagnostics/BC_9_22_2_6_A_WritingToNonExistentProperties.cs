/*
 * Checks that writing a property an object type lacks is refused with Error class Property and
 * code Unknown_Property. It takes the first Device object found for the device and writes an
 * Unsigned value of 0 to its Window_Interval property. CheckErrorPDU then judges the reply and
 * supplies the failure text.
 */
namespace Diagnostics
{
    using System;
    using BACnetLibrary;
    using BACnetLibrary.Exceptions;
    using BACnetLibrary.RuleSets;
    using GUILibrary;
    using Reporters;

    public class BC_9_22_2_6_A_WritingToNonExistentProperties : Diagnostic
    {

        /// <summary>
        /// An online help string
        /// </summary>
        public string helpString = "http://wiki.conformance-help.example/index.php?title=BC 9.22.2.6";

        /// <summary>
        /// Creator
        /// </summary>
        /// <param name="apm">The App Manager</param>
        /// <param name="bnm">The Packet Router</param>
        /// <param name="deviceTreeNode">The associated device</param>
        public BC_9_22_2_6_A_WritingToNonExistentProperties(AppManager apm, CommChannelBACnet bnm, myTreeNode deviceTreeNode)
            : base(apm, bnm, deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.22.2.6", "Writing To Non-Existent Properties", helpString);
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
        /// Execute the test
        /// </summary>
        protected override void Execute()
        {
            // With writes disabled, the run stops here.
            if (!CheckWriteEnabled())
            {
                return;
            }

            Log("Writing to a non-existent property. Response should be Error Class Property, Error Code, Unknown Property");
            var obj = FindFirstDesiredBACnetObject(BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE);

            // With no Device object there is nothing to write to, so the test is skipped rather
            // than failed.
            if(obj == null)
            {
                MarkDiagnosticSkippingTest("tpde00192 - Cannot find a suitable object to test with");
                return;
            }

            BO_DeviceObject dev = new BO_DeviceObject(device, obj);
            Diagnostic.LogStepIn();
            Log(string.Format("Attempting to Write to the Window Interval property of the Device Object {0}. This property does not exist for this type of object", obj));

            // The value 0 only needs to be a well-formed Unsigned; the test judges the reply to
            // writing a property the object lacks.
            RespType respType = dev.WriteProperty(PROPERTY_ID.PROP_WINDOW_INTERVAL, new BACnetDatatypeUnsignedInt(0), default(int?), -1, true, false);

            // A false result carries a message in error, which is appended to the failure code.
            var success = respType.CheckErrorPDU(MessageTypeApp.ERROR_CLASS.ERROR_CLASS_PROPERTY, MessageTypeApp.ERROR_CODE.ERROR_CODE_UNKNOWN_PROPERTY, out string error);
            if (!success)
            {
                MarkDiagnosticFailed("tpde00539 - " + error);
                return;
            }

            MarkDiagnosticSuccess();
        }
    }
}
