using JalnoNia.Web.Domain.Enums;

namespace JalnoNia.Web.Domain;

/// <summary>
/// One queued power-reset attempt for a PC's registered <see cref="SmartPlug"/>.
/// </summary>
public class SmartPlugReset : BaseEntity
{
    public string? GamingPCId { get; set; }                    // FK -> GamingPC.Id
    public string? GamingSessionId { get; set; }               // optional FK -> GamingSession.Id
    public SmartPlugResetReason Reason { get; set; }           // which detector queued this reset
    public string? RequestedBy { get; set; }                   // who requested the reset, if known
    /// <summary>
    /// A new row starts PENDING with Attempts at 0 and LastAttemptAt null.
    /// </summary>
    public SmartPlugResetState State { get; set; } = SmartPlugResetState.PENDING;
    public int Attempts { get; set; }                          // reset commands already sent
    public DateTime? LastAttemptAt { get; set; }               // when the last attempt was made (null until the first one)
    /// <summary>
    /// Non-nullable. If never set it stays DateTime.MinValue, which is already in the past.
    /// </summary>
    public DateTime NextAttemptAt { get; set; }                // when the next attempt may be sent

    public string? Error { get; set; }                         // last failure reason, if any
    public DateTime Created { get; set; }                      // row creation time, UTC
    public DateTime? CompletedAt { get; set; }                 // when it reached DONE/FAILED, if ever

    public virtual GamingPC GamingPC { get; set; } = null!;
    public virtual GamingSession? GamingSession { get; set; }
}
