using BACnetLibrary;
using GUILibrary;

namespace Diagnostics
{
    /// <summary>
    /// BITS 00004: is the device's Protocol_Revision at least the one the BTL recommends? BITS_00023 (and the template) depend on it,
    /// accepting a "not BTL recommended" result. No file of the first commit held it; written from its callers.
    /// </summary>
    public class BITS_00004_BTL_minimum_recommended_version : DiagnosticSupport.DiagnosticOld
    {
        /// <summary>
        /// The lowest Protocol_Revision taken as BTL recommended (14: ANSI/ASHRAE 135-2012)
        /// </summary>
        public const uint minimumRecommendedRevision = 14;

        public BITS_00004_BTL_minimum_recommended_version(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00004", "BTL minimum recommended protocol revision");
            // The device object is needed because Protocol_Revision is read from it.
            requiresDeviceObject = true;
            approximateDurationSeconds = 1;
        }

        protected override void Execute()
        {
            uint revision = ConfirmProtocolRevisionRead();
            // Revision 12 gives a not-BTL-recommended result. 14 or higher passes.
            if (revision < minimumRecommendedRevision)
            {
                // This marks the result as not BTL recommended rather than failed. Other
                // diagnostics depend on that distinction.
                MarkDiagnosticNotBTLrecommended(string.Format("tpde03103 - Protocol_Revision is {0}; the BTL recommends {1} or later", revision, minimumRecommendedRevision));
                return;
            }
            MarkDiagnosticSuccess();
        }
    }
}
