using System;
using System.Windows.Forms;

using BACnetLibrary;

using DiagnosticSupport;

using GUILibrary;

using NamedPipeDiagnostics;

namespace Diagnostics
{
    /// <summary>
    /// Writes to a loopback output object and expects its paired input to follow. Object names are
    /// the given prefix plus ":BO" and ":BI".
    /// </summary>
    public class BITS_00231_Loopback_Binary : DiagnosticNew
    {
        public BITS_00231_Loopback_Binary(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            isWriteDiagnostic = true;
            approximateDurationSeconds = 6;
        }

        protected override void Execute()
        {
            DoTheTest("Loopback Binary UInt8");
        }

        protected void DoTheTest(string objectName)
        {
            // static definitions for the Boolean to be written in this self writing diagnostic.
            BACnetDatatypeBinaryPV v_1 = new BACnetDatatypeBinaryPV(true);
            BACnetDatatypeBinaryPV v_2 = new BACnetDatatypeBinaryPV(false);

            // Stops before any discovery or write when loopback testing is not enabled.
            if (!CheckLoopbackEnabled())
                return;

            // export name of loopback test devices
            Diagnostic.Log("Doing loopback binary test using:" + objectName, true);

            BO_BinaryOutput BO = DiscoverObject(new BACnetDatatypeCharacterString(device.bacnetEncoding, objectName + ":BO")) as BO_BinaryOutput;
            // Returns without marking a result when either object is not found.
            if (BO == null)
                return;

            BO_BinaryInput BI = DiscoverObject(new BACnetDatatypeCharacterString(device.bacnetEncoding, objectName + ":BI")) as BO_BinaryInput;
            if (BI == null)
                return;

            // loopback test: Write a value to the BACnet device (AO) and confirm that the value can be read back from the other BACnet device (AI)
            // no reservation needed for the PVs used in this test

            Diagnostic.Log("At the start of the test, make sure that both values are equal.", true);

            BACnetDatatype BI_initial = BI.ReadPresentValue();
            BACnetDatatype BO_initial = BO.ReadPresentValue();

            // A mismatch before any write means the pair is not wired in loopback, so the test
            // ends without writing.
            if (!BI_initial.Equals(BO_initial))
            {
                Diagnostic.Log("The two examined variables are not equal, which implies that they are not 'connected' in a loopback arrangement. Cannot continue this test.", true);
                MarkDiagnosticFailed(string.Format(
                                            "tpde00767 - The two Present Values of {2} and {3},  {0} and {1} are not equal",
                                            BI_initial,
                                            BO_initial,
                                            BI,
                                            BO));
                return;
            }

            Diagnostic.Log("Both values are " + BI_initial, true);

            Diagnostic.Log(string.Format("Write present value [{0}] to {1}", v_1, BO.propObjectID.ToString()), true);

            // Only this first write's response is checked. Anything other than a SimpleAck ends
            // the test before any readback.
            RespType r = BO.WritePresentValue(v_1, 1, true);
            if (!(r is RespTypeSimpleAck))
            {
                MarkDiagnosticFailed("tpde00008 - Failed to write: " + r);
                return;
            }

            // and validate that we can read the same PV at the AO back
            Diagnostic.Log(string.Format("Read it back from {0} to confirm it was written to the output object OK.", BO.propObjectID.ToString()), true);
            BACnetDatatype v_1_readback = BO.ReadPresentValue();
            // Reading the output before the input separates a rejected write from a broken
            // loopback path.
            if (!v_1_readback.Equals(v_1))
            {
                MarkDiagnosticFailed(string.Format("tpde00889 - Write to Loopback Output {0} failed, value written={1}, value read back= {2}",
                                                      BO.propObjectID,
                                                      v_1,
                                                      BO.presentValue));
                return;
            }

            // and validate that we can read the same PV back from the AI at the loopback device

            Diagnostic.Log(string.Format("Now, read it back from the input object {0}", BI.propObjectID.ToString()), true);
            v_1_readback = BI.ReadPresentValue();
            if (!v_1_readback.Equals(v_1))
            {
                MarkDiagnosticFailed(string.Format("tpde00768 - The value read back {0} does not match the high value written {1}.", v_1_readback, v_1));
                return;
            }

            // write the low value to the AO

            Diagnostic.Log(string.Format("Write present value {0} to {1}", v_2, BO.propObjectID.ToString()), true);
            // Writes the opposite state, so an input stuck at one value is caught.
            BO.WritePresentValue(v_2);

            // and validate that we can read the same PV back from the AI at the loopback device

            Diagnostic.Log(string.Format("Read it back from {0}", BI.propObjectID.ToString()), true);
            v_1_readback = BI.ReadPresentValue();
            if (!v_1_readback.Equals(v_2))
            {
                MarkDiagnosticFailed(string.Format("tpde00769 - The value read back {0} does not match the low value written {1}.", v_1_readback, v_2));
                return;
            }

            Diagnostic.Log("Restoring original value", true);
            // Restores the value read at the start. This runs only on the success path, so an
            // earlier failure leaves the output at the last written value.
            BO.WritePresentValue(BO_initial);

            MarkDiagnosticSuccess();
        }
    }

    /// <summary>
    /// Same procedure, run on the objects named "Loopback SNVT_switch:BO" and "Loopback
    /// SNVT_switch:BI".
    /// </summary>
    public class BITS_00232_Loopback_Binary_NV_Update : BITS_00231_Loopback_Binary
    {
        public BITS_00232_Loopback_Binary_NV_Update(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            isWriteDiagnostic = true;
            // Replaces the 6-second estimate set by the base constructor.
            approximateDurationSeconds = 2;
        }

        protected override void Execute()
        {
            DoTheTest("Loopback SNVT_switch");
        }
    }
}
