/*
 * Walks the configured device profile's BIBBs and their services and fails for every service
 * marked for execution that the device does not show as supported; each message names both the
 * service and the profile. Despite the class name, no objects are read: the checks are on
 * services, as in the profile BIBB diagnostic, but without first reading
 * Protocol_Services_Supported. Missing device settings or a missing profile make the test skip. A
 * service whose last revision is below the device's reported revision is passed over.
 */
using Diagnostics;
using DiagnosticSupport;
using BaseLibrary;
using BACnetLibrary;
using BACnetLibrary.Packets;
using GUILibrary;
using static BACnetLibrary.BACnetEnums;
using static BACnetLibrary.MessageTypeApp;

namespace Diagnostics
{
    public class BITS_01501_BIBB_Check_that_required_Objects_Exist : DiagnosticNew
    {
        string helpString = @"http://help.example/wiki/index.php?title=BIT00038";

        public BITS_01501_BIBB_Check_that_required_Objects_Exist(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            // no constructor values needed.  Set in base.
        }

        protected override void Execute()
        {
            // Per the inline note, zero means the revision is unknown. In that case no service
            // with a non-negative last revision is passed over below.
            uint protocolVersion = ConfirmProtocolRevisionRead(false);  // zero means unknown.  we don't do a required DC for Protocol Revision.  Not sure if we should.

            bool pfe = false;

            if (device.deviceParameters == null)
            {
                MarkDiagnosticSkippingTest("tpde01234 - Right Click on Device TreeView Icon and set up the Device Settings, then re-run this test");
                return;
            }

            // Skipping, rather than failing, leaves the result open until a profile has been
            // chosen for the node.
            if (bacnetNode.bacnetNodeParameters.BACnetProfile == null)
            {
                MarkDiagnosticSkippingTest("tpde01235 - Set up the Device Profile for this test. (Right click the Device above)");
                return;
            }
            Diagnostic.Log("Testing for the following BACnet Device Profile: " + EnumToDescription(bacnetNode.bacnetNodeParameters.BACnetProfile.profileEnum2), true);
            foreach (BIBBitem b in bacnetNode.bacnetNodeParameters.BACnetProfile.bibbItemList)
            {
                Diagnostic.LogStepIn();
                Diagnostic.Log("Reviewing BIBB: " + b.ToString(), true);
                
                foreach (BIBBservice s in b.bibbServices)
                {
                    Diagnostic.LogStepIn();
                    Diagnostic.Log("Reviewing Service: " + s.ToString(), true);
                    // Only services marked for execution are checked; all others are just logged
                    // at their indent level.
                    if (s.execute)
                    {
                        // Example: device revision 14 against last revision 12 passes the service
                        // over. Both step-outs are needed: one for the step-in just above and one
                        // for the service-level step-in, because continue skips the step-out that
                        // closes the loop body.
                        if (s.lastRevision != null && protocolVersion > s.lastRevision)
                        {
                            Diagnostic.LogStepIn();
                            Diagnostic.Log(string.Format("[{0}] not required after Protocol Revision {1}", s, protocolVersion), true);
                            Diagnostic.LogStepOut();
                            Diagnostic.LogStepOut();
                            continue;
                        }
                        if (!ConfirmProtocolServiceSupported(s.service, false, false))
                        {
                            // Failures accumulate across all BIBBs, so one run reports every
                            // missing service.
                            MarkDiagnosticFailed(string.Format("tpde01269 - Service [{0}], required for [{1}] not shown as supported in Protocol_Services_Supported bitstring, test fails.",s.ToString(), bacnetNode.bacnetNodeParameters.BACnetProfile.profileEnum2));
                            pfe = true;
                        }
                    }
                    Diagnostic.LogStepOut();
                }
                Diagnostic.LogStepOut();
            }
            // Success only when no service was reported missing; an empty BIBB list passes.
            if (!pfe) MarkDiagnosticSuccess();
        }
    }
}
