using System;
using System.Windows.Forms;

using GUILibrary;
using DiagnosticSupport;
using BACnetLibrary;
using Reporters;

namespace Diagnostics
{
    public class BC_7_3_1_3_E_Command_Prioritization_BV_5 : BC_7_3_1_3_B_Command_Prioritization_BO
    {
        public BC_7_3_1_3_E_Command_Prioritization_BV_5(myTreeNode device) : base(device)
        {
            ConfigureDiagnosticLabels("BC 135.1", "7.3.1.3-E", "Command Prioritization (Binary Value) - Lowest priority 5");
        }

        protected override void Execute()
        {
            // Adjacent entries differ, so each successive value changes the state; the casts turn
            // the enum members into the unsigned values the constructor takes.
            BACnetDatatypeEnumerated[] values = new BACnetDatatypeEnumerated[] {
                new BACnetDatatypeEnumerated((UInt32)BACnetEnums.BinaryPV.ACTIVE), new BACnetDatatypeEnumerated((UInt32)BACnetEnums.BinaryPV.INACTIVE),
                 new BACnetDatatypeEnumerated((UInt32)BACnetEnums.BinaryPV.ACTIVE)};
            // The 5 must match the lowest priority named in the label.
            BC_7_3_1_3_helper(this, BACnetEnums.OBJECT_TYPE.OBJECT_BINARY_VALUE, values, 5);
        }
    }
}
