namespace JalnoNia.Web.Domain.Enums;

/// <summary>Lifecycle of one <see cref="SmartPlugReset"/> row.</summary>
public enum SmartPlugResetState
{
    /// <summary>Waiting for its next attempt.</summary>
    PENDING = 0,
    /// <summary>Completed.</summary>
    DONE = 1,
    /// <summary>Gave up with no recovery.</summary>
    FAILED = 2,
    /// <summary>Superseded or cancelled.</summary>
    CANCELLED = 3,
}
