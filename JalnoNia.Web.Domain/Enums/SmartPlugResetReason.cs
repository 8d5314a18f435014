namespace JalnoNia.Web.Domain.Enums;

/// <summary>
/// Which detector queued a smart-plug reset.
/// </summary>
public enum SmartPlugResetReason
{
    /// <summary>The rig agent stopped responding.</summary>
    AGENT_NOT_RESPONDING = 0,

    /// <summary>A rig got stuck in a gaming session.</summary>
    RIG_STUCK_IN_SESSION = 1,

    /// <summary>A rig got stuck while stopping a session.</summary>
    RIG_STUCK_STOPPING = 2,

    /// <summary>A gamer was flagged as violating the platform's terms.</summary>
    TOS_VIOLATION = 3,

    /// <summary>Requested manually by a hoster or sysadmin.</summary>
    MANUAL = 4,
}
