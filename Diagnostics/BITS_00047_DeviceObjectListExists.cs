/*
 * Passes when the Device object's Object_List can be confirmed as read and fails otherwise, since
 * the property is required on every device.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using BACnetLibrary;

using DiagnosticSupport;

using GUILibrary;

using NamedPipeDiagnostics;

namespace Diagnostics
{
    public class BITS_00047_DeviceObjectListExists : DiagnosticOld
    {
        public BITS_00047_DeviceObjectListExists(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00047", "Does the Device Object, Object List property exist? (Required)");
        }

        protected override void Execute()
        {
            // The base-class helper is called with false, and a false return is reported as the
            // list being absent.
            if (ConfirmObjectListRead(false))
                MarkDiagnosticSuccess();
            else
                MarkDiagnosticFailed("tpde00748 - Object List does not exist, and is required in all implementations");
        }
    }
}
