namespace JalnoNia.Web.Service.Commands;

/// <summary>
/// How hard a terms-of-service violation is acted on, from recording it to banning the gamer.
/// </summary>
public enum ViolationSeverity
{
    /// <summary>
    /// Underlying values run 0 to 3 in this order, so reordering changes any stored or compared
    /// value.
    /// </summary>
    Record,
    TerminateSession,
    DisplayWarning,
    Ban
}
