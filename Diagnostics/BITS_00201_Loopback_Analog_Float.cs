/*
 * Runs analog loopback tests in which a pair of objects named prefix plus ":AO" and prefix plus
 * ":AI" is found by name, and a value written to the output is expected to appear on the input.
 * DoTheTest needs write and loopback to be enabled and both present values to start equal. It then
 * writes the high value and reads it back from the output and then the input. Next it writes the
 * low value and reads it from the input. Finally it restores the output's starting value. The
 * subclasses change only labels, durations, the name prefix and the two values passed to
 * DoTheTest.
 */
using System;
using System.Windows.Forms;


using BACnetLibrary;

using DiagnosticSupport;

using GUILibrary;

using NamedPipeDiagnostics;

namespace Diagnostics
{
    public class BITS_00201_Loopback_Analog_Float : DiagnosticOld
    {
        public BITS_00201_Loopback_Analog_Float(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            // The test only runs its checks if the named objects exist, and DoTheTest returns
            // without marking a result when either is missing.
            ConfigureDiagnosticLabels("BITS", "BIT00201", "Analog Loopback test if 'Loopback Analog Float:xx' BACnet Objects found");

            // Marked as a write diagnostic because it changes the output's Present_Value, and it
            // expects about seven seconds unless a subclass lowers this.
            isWriteDiagnostic = true;
            approximateDurationSeconds = 7;
        }

        protected override void Execute()
        {
            Diagnostic.Log("Doing loopback test using a target float value", true);
            // With this prefix, the objects sought are "Loopback Analog Float:AO" and "Loopback
            // Analog Float:AI", tested at 327.67 and then -273.17.
            DoTheTest("Loopback Analog Float", -273.17F, 327.67F);
        }

        protected void DoTheTest(string objectName, float lowval, float hival)
        {
            // If either gate returns false the test stops here, and any reporting is left to those
            // checks.
            if (!CheckWriteEnabled())
                return;

            if (!CheckLoopbackEnabled())
                return;

            // The name is encoded with the device's character encoding, and the as cast yields
            // null when the object found is not an analog output, which also stops the test.
            BO_AnalogOutput AO = DiscoverObject(new BACnetDatatypeCharacterString(device.bacnetEncoding, objectName + ":AO")) as BO_AnalogOutput;
            if (AO == null)
                return;

            BO_AnalogInput AI = DiscoverObject(new BACnetDatatypeCharacterString(device.bacnetEncoding, objectName + ":AI")) as BO_AnalogInput;
            if (AI == null)
                return;

            // loopback test: Write a value to the BACnet device (AO) and confirm that the value can be read back from the other BACnet device (AI)
            // no reservation needed for the PVs used in this test

            Diagnostic.Log("At the start of the test, make sure that both values are equal.", true);

            float AI_initial = AI.ReadPresentValue().ToReal();
            float AO_initial = AO.ReadPresentValue().ToReal();
            Diagnostic.Log("Both values are " + AI_initial.ToString(), true);

            // A starting difference above 0.0001 means the pair does not track each other, so no
            // write is attempted.
            if (Math.Abs(AI_initial - AO_initial) > 0.0001)
            {
                Diagnostic.Log("The two examined variables are not equal, which implies that they are not 'connected' in a loopback arrangement. Cannot continue this test.", true);
                MarkDiagnosticFailed(string.Format("tpde00116 - The two Present Values of {2} and {3},  {0} and {1} are not equal", AI_initial, AO_initial, AI, AO));
                return;
            }

            Diagnostic.Log(string.Format("Write present value {0} to {1}", hival, AO.propObjectID.ToString()), true);
            AO.WritePresentValue(hival);

            // and validate that we can read the same PV at the AO back

            Diagnostic.Log(string.Format("Read it back from {0} to confirm it was written to the output object OK.", AO.propObjectID.ToString()), true);
            float v1 = AO.ReadPresentValue().ToReal();
            // This output readback allows 0.001, looser than the 0.0001 used for every input
            // comparison.
            if (Math.Abs(v1 - hival) > 0.001)
            {
                MarkDiagnosticFailed(string.Format("tpde00117 - Write to Loopback Output {0} failed, value written={1}, value read back= {2}",
                                                        AO.propObjectID,
                                                        hival,
                                                        AO.presentValue));
                return;
            }

            // and validate that we can read the same PV back from the AI at the loopback device

            Diagnostic.Log(string.Format("Now, read it back from the input object {0}", AI.propObjectID.ToString()), true);
            float v2 = AI.ReadPresentValue().ToReal();
            // The input is compared with the value written, not with v1, so it must be within
            // 0.0001 of hival itself.
            if (Math.Abs(hival - v2) > 0.0001)
            {
                MarkDiagnosticFailed(string.Format("tpde00118 - The value read back {0} does not match the high value written {1}.", v2, hival));
                return;
            }

            // write the low value to the AO

            Diagnostic.Log(string.Format("Write present value {0} to {1}", lowval, AO.propObjectID.ToString()), true);
            // The low value is checked only at the input and is not read back from the output.
            AO.WritePresentValue(lowval);

            // and validate that we can read the same PV back from the AI at the loopback device

            Diagnostic.Log(string.Format("Read it back from {0}", AI.propObjectID.ToString()), true);
            v2 = AI.ReadPresentValue().ToReal();
            if (Math.Abs(lowval - v2) > 0.0001)
            {
                MarkDiagnosticFailed(string.Format("tpde00119 - The value read back {0} does not match the low value written {1}.", v2, lowval));
                return;
            }

            Diagnostic.Log("Restoring original value", true);
            // AO_initial was captured before any write, so the output returns to its starting
            // value, but only on this path, because each failure above returns first.
            AO.WritePresentValue(AO_initial);

            MarkDiagnosticSuccess();
        }
    }

    /// <summary>
    /// Reuses the float test with integer limits -26 and 33, which C# converts to float implicitly.
    /// The label call runs after the base constructor's own call.
    /// </summary>
    public class BITS_00202_Loopback_Analog_Int8 : BITS_00201_Loopback_Analog_Float
    {
        public BITS_00202_Loopback_Analog_Int8(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00202", "Analog Loopback test if 'Loopback Analog Int8:xx' BACnet Objects found");
        }

        protected override void Execute()
        {
            Diagnostic.Log("Doing loopback test using a target int8 value", true);
            DoTheTest("Loopback Analog Int8", -26, 33);
        }
    }

    public class BITS_00203_Loopback_Analog_UInt8 : BITS_00201_Loopback_Analog_Float
    {
        public BITS_00203_Loopback_Analog_UInt8(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00203", "Analog Loopback test if 'Loopback Analog UInt8:xx' BACnet Objects found");

            // Lowers the base constructor's seven-second estimate, which this class would
            // otherwise keep.
            approximateDurationSeconds = 6;
        }

        protected override void Execute()
        {
            Diagnostic.Log("Doing loopback test using a target UInt8 value", true);
            DoTheTest("Loopback Analog UInt8", 5, 95);
        }
    }

    public class BITS_00204_Loopback_Analog_Int16 : BITS_00201_Loopback_Analog_Float
    {
        public BITS_00204_Loopback_Analog_Int16(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00204", "Analog Loopback test if 'Loopback Analog Int16:xx' BACnet Objects found");
        }

        protected override void Execute()
        {
            Diagnostic.Log("Doing loopback test using a target Int16 value", true);
            DoTheTest("Loopback Analog Int16", -17, 18);
        }
    }

    public class BITS_00205_Loopback_Analog_UInt16 : BITS_00201_Loopback_Analog_Float
    {
        public BITS_00205_Loopback_Analog_UInt16(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00205", "Analog Loopback test if 'Loopback Analog UInt16:xx' BACnet Objects found");

            approximateDurationSeconds = 6;
        }

        protected override void Execute()
        {
            Diagnostic.Log("Doing loopback test using a target UInt16 value", true);
            // 33343 is an integer small enough to be exact in a float, so the tolerance
            // comparisons still apply cleanly.
            DoTheTest("Loopback Analog UInt16", 134, 33343);
        }
    }

    public class BITS_00206_Loopback_Analog_Int32 : BITS_00201_Loopback_Analog_Float
    {
        public BITS_00206_Loopback_Analog_Int32(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00206", "Analog Loopback test if 'Loopback Analog Int32:xx' BACnet Objects found");

            approximateDurationSeconds = 6;
        }

        protected override void Execute()
        {
            Diagnostic.Log("Doing loopback test using a target Int32 value", true);
            // 8388607 is 2^23 minus 1, still exact in a float's 24-bit significand, so the 0.0001
            // comparisons remain meaningful at this size.
            DoTheTest("Loopback Analog Int32", -8388607, 8388607);
        }
    }

    public class BITS_00207_Loopback_Analog_UInt32 : BITS_00201_Loopback_Analog_Float
    {
        public BITS_00207_Loopback_Analog_UInt32(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00207", "Analog Loopback test if 'Loopback Analog UInt32:xx' BACnet Objects found");

            approximateDurationSeconds = 6;
        }

        protected override void Execute()
        {
            Diagnostic.Log("Doing loopback test using a target UInt32 value", true);
            // Shares the upper value with the Int32 test but uses 3939 as the lower value.
            DoTheTest("Loopback Analog UInt32", 3939, 8388607);
        }
    }

    public class BITS_00208_Loopback_LocalSetpoint : BITS_00201_Loopback_Analog_Float
    {
        public BITS_00208_Loopback_LocalSetpoint(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00208", "Analog Loopback test if 'Loopback LocalSetpoint' BACnet Objects found");
        }

        protected override void Execute()
        {
            Diagnostic.Log("Doing loopback test of LocalSetpoint using a small Float", true);
            // Uses the small float values 44.5 as the high write and 23.3 as the low write.
            DoTheTest("Loopback LocalSetpoint", 23.3f, 44.5f);
        }
    }
}
