namespace GUILibrary
{
    /// <summary>
    /// Named by a using static in DiagnosticControl.cs; it has no members that any caller uses.
    /// </summary>
    public static class GUIShorthand
    {
    }

    /// <summary>
    /// Named by a using static in DiagnosticControl.cs; it has no members that any caller uses.
    /// </summary>
    public static class Controls
    {
    }
}
