/*
 * Declares a diagnostic that needs the basic license level and registers its group, code,
 * description and help text. It overrides no Execute, so what running it does comes entirely from
 * the Diagnostic base class.
 */
using System.ComponentModel;
using System.Windows.Forms;

using Diagnostics;
using GUILibrary;
using BaseLibrary;
using BACnetLibrary;
using BACnetLibrary.Packets;
using BACnetLibrary.DataLink;
using BACnetLibrary.ExchangeWrappers;
using BACnetLibrary.Network;
using BACnetLibrary.IOLayer;
using BACnetLibrary.CompiledObjects;
using LibSupport = BACnetLibrary;
using static BACnetLibrary.BACnetEnums;
using static BACnetLibrary.MessageTypeApp;

namespace Diagnostics
{
    public class BITS_00035_CheckProductDescription : Diagnostic
    {
        string helpString = @"http://help.example/wiki/index.php?title=BIT00035";

        public BITS_00035_CheckProductDescription(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            requiredLicenseLevel = UserLevel.uBASICS;

            ConfigureDiagnosticLabels("BITS", "BIT00035", "Does the Device Description exist?", helpString);
        }
    }
}
