/*
 * Records one event with a time, an optional description and a severity, optionally linked by id
 * to a session, gamer, rig or PC, plus a list of key/value metadata pairs.
 */
using JalnoNia.Web.Domain.Enums;
using System.Text.Json.Serialization;

namespace JalnoNia.Web.Domain
{
    public class EventLog : BaseEntity
    {
        public DateTime Created { get; set; }
        public string? Description { get; set; }
        /// <summary>
        /// Because Severity is required, every object initializer must set it; all other fields may
        /// be left unset.
        /// </summary>
        public required EventLogSeverity Severity { get; set; }
        public string? GamingSessionId { get; set; }
        public string? GamerId { get; set; }
        public string? GamingRigId { get; set; }
        public string? GamingPCId { get; set; }

        /// <summary>
        /// If set, the manager who triggered this action.
        /// </summary>
        public string? ManagerFullName { get; set; }

        public List<Metadata> Metadata { get; set; } = new();

        // navigation
        public virtual Gamer? Gamer { get; set; }
        public virtual GamingSession? GamingSession { get; set; }
        public virtual GamingRig? GamingRig { get; set; }
        public virtual GamingPC? GamingPC { get; set; }
    }

    public class Metadata
    {
        /// <summary>
        /// The lowercase JSON names make System.Text.Json read and write each pair as key and
        /// value.
        /// </summary>
        [JsonPropertyName("key")]
        public string? Key { get; set; }

        [JsonPropertyName("value")]
        public string? Value { get; set; }
    }
}
