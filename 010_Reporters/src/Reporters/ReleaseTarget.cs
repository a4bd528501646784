namespace Reporters
{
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
        INITIAL
    }
}
