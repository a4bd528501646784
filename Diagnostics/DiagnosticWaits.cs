namespace Diagnostics
{
    /// <summary>
    /// What the WriteProperty / WritePropertyMultiple / Who-Has diagnostics call on their base
    /// </summary>
    public partial class Diagnostic
    {
        /// <summary>
        /// 5000 ms, typed uint to match the timeout parameters of the wait calls.
        /// </summary>
        public const uint fiveseconds = 5000;
    }
}
