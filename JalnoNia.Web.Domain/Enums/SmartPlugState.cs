namespace JalnoNia.Web.Domain.Enums;

/// <summary>
/// Lifecycle of a per-PC smart plug. INITIALIZING = enrollment (name-check + status round-trip)
/// in flight; ONLINE = verifier says wired and reachable, not yet provisioned for this rig;
/// READY = provisioned — a usable power_reset target; OFFLINE = previously verified, currently
/// unreachable (automatic power-cycling unavailable; recovers to ONLINE/READY on the next
/// successful probe).
/// </summary>
public enum SmartPlugState
{
    /// <summary>
    /// INITIALIZING is 0, matching the SmartPlug.State default, so a new plug starts in enrollment.
    /// </summary>
    INITIALIZING,
    ONLINE,
    READY,
    OFFLINE
}
