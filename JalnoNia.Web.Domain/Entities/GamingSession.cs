/*
 * Tracks one gaming session of a gamer on a rig or PC. It holds the state, hourly credit price and
 * paid-time limit. It also records the start, planned and actual end with a reason, paid and free
 * minutes, credit spent, the hoster's share and an optional rating. TerminationReason lists why a
 * session ended.
 */
using JalnoNia.Web.Domain.Enums;

namespace JalnoNia.Web.Domain
{
    public class GamingSession : BaseEntity
    {
        public string? GamerId { get; set; }
        public string? GamingRigId { get; set; }
        public string? GamingPCId { get; set; }
        public GamingSessionState State { get; set; }
        public int CreditPricePerHour { get; set; }
        public int MaximumLengthPaidMinutes { get; set; }
        public DateTime? Started { get; set; }
        public DateTime? PlannedTermination { get; set; }
        public DateTime? Terminated { get; set; }
        /// <summary>
        /// LIMIT_SET_BY_GAMER is the zero value, so this holds it until it is set; Terminated shows
        /// whether the session has actually ended.
        /// </summary>
        public TerminationReason TerminationReason { get; set; }
        public int PaidMinutes { get; set; }
        public int GamerScore { get; set; }
        public int FreeMinutes { get; set; }
        public decimal CreditSpent { get; set; }
        public decimal? StartupPenalty { get; set; }
        public int? HosterCreditPercent { get; set; }
        public decimal? CreditHoster { get; set; }
        public int? Rating { get; set; }
        public string? RatingDescription { get; set; }
        public DateTime? NextCheck { get; set; }
        public DateTime Created { get; set; }
        public DateTime LastUpdate { get; set; }

        // NetBird fields (Phase 3)
        public string? NetBirdPolicyId { get; set; }

        // navigation
        public virtual Gamer? Gamer { get; set; }
        public virtual GamingRig? GamingRig { get; set; }
        public virtual GamingPC? GamingPC { get; set; }
    }

    /// <summary>
    /// Members are numbered by position from 0, so inserting one mid-list shifts every later value
    /// wherever the number is stored.
    /// </summary>
    public enum TerminationReason
    {
        LIMIT_SET_BY_GAMER,
        NOT_ENOUGH_CREDIT,
        TERMINATED_BY_USER,
        INACTIVITY,
        MAX_SESSION_LENGTH,
        SESSION_CANCELLED_NO_LOGIN,
        TOS_VIOLATION,
        SMART_PLUG_AGENT_NOT_RESPONDING,
        SMART_PLUG_RIG_STUCK_IN_SESSION,
        SMART_PLUG_RIG_STUCK_STOPPING,
        RIG_RESTARTED,
        PHYSICAL_DISPLAY_CONNECTED
    }
}
