/*
 * Runs the non-array-index checks inherited from the Read Property test, using Write Property
 * Multiple as the service, after the write-enabled gate.
 */
using System;

using DiagnosticSupport;
using GUILibrary;
using GeneralLibrary;
using BACnetLibrary;

using Diagnostics;

namespace Diagnostics
{
    public class BC_9_23_2_4_A_WritingNonArrayPropertieswithanArrayIndex : BC_9_18_2_1_A_ReadPropNonArrayIndex
    {
        public string helpString = "http://www.testwiki.example/wiki/index.php?title=BC 9.23.2.4";


        public BC_9_23_2_4_A_WritingNonArrayPropertieswithanArrayIndex( CommChannelBACnet bnm, myTreeNode deviceTreeNode) :
            base(bnm, deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BC 135.1", "9.23.2.4", "Write Property Multiple - Non-Array Properties with an Array Index", helpString);
            // Assigned in the constructor rather than overridden, which makes this inherited test
            // a writing test.
            isWriteDiagnostic = true;
        }


        protected override void Execute()
        {
            if (!CheckWriteEnabled())
                return;

            // ExecuteHelper in the base class does all the work; only the service code differs.
            ExecuteHelper(APDUConfirmedService.CONFIRMED_SERVICE.SERVICE_CONFIRMED_WRITE_PROP_MULTIPLE);
        }
    }
}
