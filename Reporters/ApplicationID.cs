/*
 * Names the running application; Reports defaults to Unspecified and appends it to
 * unhandled-exception panics.
 */
namespace Reporters
{
    public enum ApplicationID
    {
        Unspecified=0,
        BSM=1,
        BSMservice=2,
        BSMcontrol = 3,
        BSA=4,
        BVC=5,
        BISS01=6,
        BTS=7
    }
}
