/*
 * Runs a write test against the State_Text array of the first multi-state object it finds, trying
 * the input, output and value types in that order. It reads element 0 of State_Text and requires a
 * read response. Once the response checks pass, it writes a character string at index 0, reads
 * index 0 again and compares that reply's text with the first reply. It then writes the first
 * read's value back. Each outcome is reported through the Mark methods inherited from Diagnostic.
 */
namespace Diagnostics
{
    using System;
    using BACnetLibrary;
    using BACnetLibrary.Exceptions;
    using BACnetLibrary.RuleSets;
    using GUILibrary;

    /// <summary>
    /// This companion Diagnostic describes what should happen when you try to write to an array
    /// properties and use an array index that is out of range for the property.
    /// </summary>
    public class BC_9_22_2_2_A_WritingArrayPropertieswithanArrayIndexthatisOutofRange : Diagnostic
    {
        public string helpString = "http://wiki.conformance-help.example/index.php?title=BC 9.22.2.2";

        public BC_9_22_2_2_A_WritingArrayPropertieswithanArrayIndexthatisOutofRange(AppManager apm, CommChannelBACnet bnm, myTreeNode deviceTreeNode)
            : base(apm, bnm, deviceTreeNode)
        {
            // Registers the standard name, clause number, title and help text that label this
            // diagnostic in its results.
            ConfigureDiagnosticLabels("BC 135.1", "9.22.2.2", "Writing Array Properties with an Array Index that is Out of Range", helpString);
        }

        /// <summary>
        /// Returning true marks this diagnostic as one that writes to the device.
        /// </summary>
        protected override bool isWriteDiagnostic
        {
            get
            {
                return true;
            }
        }

        protected override void Execute()
        {
            // When writes are not enabled, the run ends here and this method marks no result.
            if (!CheckWriteEnabled())
                return;

            BACnetDatatypeObjectIdentifier objID = null;
            // The first supported type wins. A device with both input and output objects is
            // therefore tested on its input object.
            if (ConfirmObjectTypesSupported(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_INPUT, false))
            {
                objID = FindFirstDesiredBACnetObject(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_INPUT);
            }
            else
            {
                if (ConfirmObjectTypesSupported(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_OUTPUT, false))
                {
                    objID = FindFirstDesiredBACnetObject(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_OUTPUT);
                }
                else
                {
                    if (ConfirmObjectTypesSupported(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_VALUE, false))
                    {
                        objID = FindFirstDesiredBACnetObject(BACnetEnums.OBJECT_TYPE.OBJECT_MULTI_STATE_VALUE);
                    }
                    else
                    {
                        // Ignore is used when no multi-state type is supported. The null check
                        // below instead skips the test when a supported type has no instance.
                        MarkDiagnosticIgnore("tpde00172 - This device does not support any objects suitable for this test");
                        return;
                    }
                }
            }

            if (objID == null)
            {
                MarkDiagnosticSkippingTest("tpde00173 - No object exists for us to test");
                return;
            }

            // Index 0 of a BACnet array property addresses its element count rather than an
            // element. This first reply is kept for the comparison after the write, and
            // read.propertyRead supplies the value that is written back.
            RespType respType = ReadBACnetProperty(objID, PROPERTY_ID.PROP_STATE_TEXT, 0);
            if (!(respType is RespTypeRead))
            {
                MarkDiagnosticFailed("tpde00174 - Bad response " + respType.ToString());
                return;
            }

            RespTypeRead read = respType as RespTypeRead;
            if (read == null)
            {
                MarkDiagnosticFailed("tpde00175 - Bad response " + respType.ToString());
                return;
            }

            var testJ = read.propertyRead;
            var numArrays = 0;
            if (numArrays == 0)
            {
                MarkDiagnosticFailed("tpde00176 - Bad response " + respType.ToString());
                return;
            }

            // ANSI-encoded string used as the test value written into State_Text.
            BACnetDatatype testDatatype = new BACnetDatatypeCharacterString(BACnetDatatypeCharacterString.BACnetEncoding.ENCODING_ANSI, "Test34");

            // Write with in an index
            WriteBACnetPropertyIndexed(objID, PROPERTY_ID.PROP_STATE_TEXT, 0, testDatatype);
            // The reply is compared as text with the reply read before the write, so any change
            // seen at index 0 fails the test.
            RespType respData = ReadBACnetProperty(objID, PROPERTY_ID.PROP_STATE_TEXT, 0);
            var respJ = respData.ToString();
            if (!respJ.Equals(respType.ToString()))
            {
                MarkDiagnosticFailed("tpde00177 - strings dont match");
                return;
            }

            // Write back
            WriteBACnetPropertyIndexed(objID, PROPERTY_ID.PROP_STATE_TEXT, 0, read.propertyRead);
            MarkDiagnosticSuccess();
        }
    }
}
