// The object-model diagnostics import these classes with 'using static' (using static Reporters.Constants; ...), for no
// member they use.
namespace DiagnosticSupport
{
    /// <summary>
    /// Empty on purpose. These classes exist only so the 'using static' lines compile.
    /// </summary>
    public static class CommunicationsLibrary
    {
    }

    public static class DConstants
    {
    }
}

namespace Reporters
{
    public static class Constants
    {
    }
}

namespace GUILibrary
{
    public static class Support
    {
    }
}
