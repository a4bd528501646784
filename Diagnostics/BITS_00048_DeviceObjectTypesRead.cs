/*
 * Passes when the device confirms that its list of supported object types has been read, and fails
 * otherwise, since that list is required.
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
    public class BITS_00048_DeviceObjectTypesRead : DiagnosticOld
    {
        public BITS_00048_DeviceObjectTypesRead(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00048", "Does the list of Object Types supported exist? (Required)");
        }

        protected override void Execute()
        {
            // The check goes to the device itself rather than to a diagnostic helper, and any
            // false result is reported as the list not existing.
            if (device.ConfirmObjectTypesSupportedRead(false))
                MarkDiagnosticSuccess();
            else
                MarkDiagnosticFailed("tpde00765 - List of Object Types supported does not exist, and is required in all implementations");
        }
    }
}
