/*
 * Checks that every service which the configured device profile's BIBBs mark for execution is
 * shown as supported by the device. Both the device settings and a device profile must be set up
 * on the node; without either, the test is skipped rather than failed. The protocol revision is
 * read first so that a service with a last revision can be passed over when the device reports a
 * later revision. Each BIBB and each service is logged one level deeper, and every unsupported
 * service is reported before the run ends.
 */
using System.Drawing;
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
    public class BITS_01500_Do_all_BIBBs_Exist_For_Device_Profile : Diagnostic
    {
        string helpString = @"http://help.example/wiki/index.php?title=BIT00036";

        public BITS_01500_Do_all_BIBBs_Exist_For_Device_Profile(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00036", "Do all Required BIBBs exist for the Device Profile?", helpString);
        }

        /// <summary>
        /// If first and second are true, return true;  else false.
        /// </summary>
        private bool BothTrue(bool first, bool second)
        {
            if (first && second) return true;
            return false;
        }

        protected override void Execute()
        {
            // Per the inline note, an unreadable revision comes back as zero. With zero, the
            // revision test below passes over only services whose last revision is less than zero.
            uint protocolVersion = ConfirmProtocolRevisionRead(false); // zero means unknown.  we don't do a requred DC for Protocol Revision.  Not sure if we should.

            bool pfe = false;

            if (device.deviceParameters == null)
            {
                MarkDiagnosticSkippingTest("tpde00906 - Right Click on Device TreeView Icon and set up the Device Settings, then re-run this test");
                return;
            }

            if (bacnetNode.bacnetNodeParameters.BACnetProfile == null)
            {
                MarkDiagnosticSkippingTest("tpde01233 - Set up the Device Profile for this test. (Right click the Device above)");
                return;
            }
            Diagnostic.Log("Testing for the following BACnet Device Profile: " + EnumToDescription(bacnetNode.bacnetNodeParameters.BACnetProfile.profileEnum2), true);
            // Reads Protocol_Services_Supported before the loop. The result is not kept here; each
            // service is then checked through ConfirmProtocolServiceSupported.
            device.ReadProperty(PROPERTY_ID.PROP_PROTOCOL_SERVICES_SUPPORTED);

            foreach (BIBBitem b in bacnetNode.bacnetNodeParameters.BACnetProfile.bibbItemList)
            {
                Diagnostic.LogStepIn();
                Diagnostic.Log("Reviewing BIBB: " + b.ToString(),true);
                
                foreach (BIBBservice s in b.bibbServices)
                {
                    Diagnostic.LogStepIn();
                    Diagnostic.Log("Reviewing Service: " + s.ToString(),true);
                    // Services not marked for execution are only logged, never checked.
                    if (s.execute)
                    {
                        // Example: a service with last revision 12 on a device reporting revision
                        // 14 is passed over, while a null last revision applies at every revision.
                        // Two step-outs are needed, because continue skips the step-out at the end
                        // of this loop body.
                        if (s.lastRevision != null && protocolVersion > s.lastRevision)
                        {
                            Diagnostic.LogStepIn();
                            Diagnostic.Log(string.Format("[{0}] not required after Protocol Revision {1}",s,protocolVersion),true);
                            Diagnostic.LogStepOut();
                            Diagnostic.LogStepOut();
                            continue;
                        }
                        // Every unsupported service is reported, and the loop keeps going, so one
                        // run lists all the gaps.
                        if (!ConfirmProtocolServiceSupported(s.service, false, false))
                        {
                            MarkDiagnosticFailed("tpde00935 - Service not supported (In Protocol Services Supported bitstring) : " + s.ToString());
                            pfe = true;
                        }
                    }
                    Diagnostic.LogStepOut();
                }
                Diagnostic.LogStepOut();
            }
            // An empty BIBB list, or one with no executed services, also ends in success.
            if (!pfe) MarkDiagnosticSuccess();
        }
    }
}
