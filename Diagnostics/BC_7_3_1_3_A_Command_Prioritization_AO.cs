using System.Windows.Forms;

using GUILibrary;
using DiagnosticSupport;
using BACnetLibrary;
using Reporters;

namespace Diagnostics
{
    /// <summary>
    /// Derives from the binary-output test so BC_7_3_1_3_helper can be called unqualified.
    /// </summary>
    public class BC_7_3_1_3_A_Command_Prioritization_AO : BC_7_3_1_3_B_Command_Prioritization_BO
    {
        public BC_7_3_1_3_A_Command_Prioritization_AO(myTreeNode device) : base(device)
        {
            ConfigureDiagnosticLabels("BC 135.1", "7.3.1.3-A", "Command Prioritization (Analog Output) - Lowest priority 5");
        }

        protected override void Execute()
        {
            BACnetDatatypeReal[] values = new BACnetDatatypeReal[3];
            values[0] = new BACnetDatatypeReal(device.deviceParameters.analogObjectLowLimit);
            // Midpoint of the configured limits, so the three values are low, middle and high; low
            // 0 and high 100 give 50.
            values[1] = new BACnetDatatypeReal((device.deviceParameters.analogObjectHighLimit +
                device.deviceParameters.analogObjectLowLimit) / 2);
            values[2] = new BACnetDatatypeReal(device.deviceParameters.analogObjectHighLimit);
            // The 5 must match the lowest priority named in the label.
            BC_7_3_1_3_helper(this, BACnetEnums.OBJECT_TYPE.OBJECT_ANALOG_OUTPUT, values, 5);
        }
    }
}
