namespace JalnoNia._Common.CommandResults
{
    /// <summary>
    /// Where a command result stands in its command's lifecycle.
    /// <c>Processing</c> results report progress while the command keeps running, so a long
    /// operation is not killed by inactivity; a <c>Completed</c> result ends it.
    /// </summary>
    public enum CommandPhase
    {
        /// <summary>
        /// Processing is 0, the enum default, so a default CommandPhase means Processing; Phase on
        /// results is initialised to Completed.
        /// </summary>
        Processing,
        Completed
    }
}
