namespace Reporters
{
    public enum ReleaseTarget
    {
        FarFuture,
        Future,
        CurrentTarget,
        SuppressDuringDevelopmentButForThisTarget,
        NextTarget
    }
}
