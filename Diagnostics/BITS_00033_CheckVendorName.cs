/*
 * Reads the device object's Vendor_Name and then its Vendor_Identifier, and passes when the
 * vendor-identifier property compares equal to the name text read first. A response to the second
 * read that is not a complex ack, or one that holds no vendor-identifier property, fails the
 * diagnostic outright. A mismatch is only marked as not recommended, and its message shows the
 * identifier's text without its number as the expected name.
 */
using System;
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
    public class BITS_00033_CheckVendorName : Diagnostic
    {
        string helpString = @"http://help.example/wiki/index.php?title=BIT00033";

        public BITS_00033_CheckVendorName(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            // Only users at the basic license level or above can run this diagnostic.
            requiredLicenseLevel = UserLevel.uBASICS;

            ConfigureDiagnosticLabels("BITS", "BIT00033", "Check Vendor Name matches ASHRAE records", helpString);
        }

        protected override void Execute()
        {
            Log("Reading Vendor Name", true);
            // This response is not type-checked; whatever its string form is becomes the name used
            // in the final comparison.
            RespType epdu = ReadPropertyResp(device.bacnetDeviceObject.propObjectID, PROPERTY_ID.VENDOR_NAME);
            string vendorName_knowledgeBase = epdu.ToString();


            Log("Reading Vendor ID", true);
            epdu = ReadPropertyResp(device.bacnetDeviceObject.propObjectID, PROPERTY_ID.VENDOR_IDENTIFIER);

            // Anything other than a complex ack ends the run as failed, with the response's own
            // text in the message.
            if (!(epdu is RespTypeComplexAck))
            {
                MarkDiagnosticFailed("tpde00521 - Failed due to " + epdu.ToString());
                return;
            }

            BACnetPropertyVendorIdentifier bpvi = ((epdu as RespTypeComplexAck).propertyRead) as BACnetPropertyVendorIdentifier;
            if (bpvi == null)
            {
                MarkDiagnosticFailed("tpde00522 - Vendor ID not in response");
                return;
            }

            // Equality is decided by the vendor-identifier property's Equals against the name
            // string. On a mismatch, the device's name is shown beside the identifier's
            // ToStringNoID text.
            if (!bpvi.Equals(vendorName_knowledgeBase))
                MarkDiagnosticNotBTLrecommended(string.Format("tpde00523 - Vendor Name [{0}] does not match ASHRAE [{1}] " + Environment.NewLine + "Please contact us at support.example to have your Vendor ID added if it is shown as 'Unknown'",
                    vendorName_knowledgeBase, bpvi.ToStringNoID()));
            else
                MarkDiagnosticSuccess();
        }
    }
}
