// Namespaces and classes that the COV and alarm diagnostics import and whose members they do not use
namespace BACnetLibrary.Clauses
{
}

namespace Common
{
}

namespace DiagnosticActive
{
}

namespace BACnet_GUILibrary
{
}

namespace Utilities
{
    /// <summary>
    /// Imported with using static by the 8.4.2 / 8.5.2 alarm diagnostics; they use none of its members
    /// </summary>
    public static class Helpers
    {
    }
}

namespace DiagnosticSupport
{
    /// <summary>
    /// Imported by Diagnostic_Intrinsic_Alarm_Change_of_State_BI_Confirmed (using static / alias); it uses none of their members
    /// </summary>
    public static class Globals
    {
    }

    /// <summary>
    /// Has no members, like Globals; it only has to exist so that imports naming it compile.
    /// </summary>
    public static class Constants
    {
    }
}

namespace BACnetLibrary
{
    /// <summary>
    /// Imported with using static by 9.10.1.1 and 9.10.1.4; they use none of its members
    /// </summary>
    public static class RESULT_CODE
    {
    }
}
