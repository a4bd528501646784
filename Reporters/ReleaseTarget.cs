namespace Reporters
{
    /// <summary>
    /// Tags for MessageTodo(msg, target). Only CurrentTarget lets the message through; every other
    /// member silences the call. The check compares members directly, so their order and numeric
    /// values don't matter to it.
    /// </summary>
    public enum ReleaseTarget
    {
        FarFuture,
        Future,
        CurrentTarget,
        SuppressDuringDevelopmentButForThisTarget,
        NextTarget,
        EVB,
        Developer,
        TarBeta,
        TarAlpha,
        thisVersion,
        ALPHA,
        RELEASE,
        including_3_0_7,
        TestClientZ,
        Beta,
        INITIAL,
        // the COV and alarm diagnostics name these
        PUBLIC,
        IMMINENT,
        Next,
        NextVersion,
        Today,
        Development,
        LeadBuild,
        SCR,
        Current,
        // the object-model, list, schedule and DCC diagnostics name these
        Release159,
        V2_RELEASE,
        V3_RELEASE,
        PROTO64,
        BTL,
        BEFORE_BEZIER_RELEASE,
        CORE,
        // the router diagnostics name these
        DEBUG,
        DEBUG5,
        all,
        Version2BTLmodification,
        Release1,
        // the ReadPropertyMultiple diagnostics name these
        Now,
        AlphaFixCurrent,
        // the array / ReadPropertyMultiple diagnostics of dist/DiagnosticActive.cs and BITS_01401 name these
        Milestone_4,
        BEFORE_BETA
    }
}
