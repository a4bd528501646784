using GUILibrary;
using Diagnostics;

namespace DiagnosticSupport
{
    /// <summary>
    /// Base of the newer diagnostics. None of them calls ConfigureDiagnosticLabels, so a DiagnosticNew names itself from its
    /// class name (Diagnostic.GetDiagnosticName, which decodes BC_9_18_1_2_A_... into "BC 135.1 9.18.1.2-A ...").
    /// </summary>
    public class DiagnosticNew : DiagnosticOld
    {
        public DiagnosticNew(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            diagnosticName = GetDiagnosticName(GetType());
        }
    }
}
