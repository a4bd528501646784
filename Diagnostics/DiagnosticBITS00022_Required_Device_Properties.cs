/*
 * Declares a diagnostic that only sets its labels, the TRIAL licence level and a 30-second
 * expected duration; it overrides no Execute of its own, so its behaviour comes from the
 * Diagnostic base class.
 */
using BACnetLibrary;
using GUILibrary;
using Reporters;
using BaseLibrary;

namespace Diagnostics
{
    public class BITS_00022_Required_Device_Properties : Diagnostic
    {
        public BITS_00022_Required_Device_Properties(CommChannelBACnet bnm, myTreeNode device) : base(bnm, device)
        {
            requiredLicenseLevel = UserLevel.TRIAL;
            base.ConfigureDiagnosticLabels("BITS", "BIT00022", "Read all the required Properties for a BACnet Device", "http://wiki.diagtool.example/index.php?title=BIT00022");
            approximateDurationSeconds = 30;
        }
    }
}
