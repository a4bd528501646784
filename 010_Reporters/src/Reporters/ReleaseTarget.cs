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
        RELEASE
    }
}
