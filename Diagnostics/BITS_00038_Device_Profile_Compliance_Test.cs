/*
 * Registers diagnostic code BIT00038 under the label "Device Profile Compliance Test", with the
 * help text "spare".
 */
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
    public class BITS_00038_Spare : Diagnostic
    {
        string helpString = @"spare";

        public BITS_00038_Spare(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00038", "Device Profile Compliance Test", helpString);
        }
        /// <summary>
        /// The body is empty: no properties are read here and no pass or fail is recorded by this
        /// override.
        /// </summary>
        protected override void Execute()
        {

        }
    
    }
}
