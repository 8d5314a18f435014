/*
 * Tracks one message for an agent: its id and type, the agent id, the JSON message, an optional
 * JSON response, a RequestStatus state, and creation and update times.
 */
using System.Text.Json;

namespace JalnoNia.Web.Domain
{
    public class Request : BaseEntity
    {
        public Guid MessageId { get; set; }
        public required string Type { get; set; }
        public required string AgentId { get; set; }
        public required JsonDocument Message { get; set; }
        public JsonDocument? Response { get; set; }
        public RequestStatus State { get; set; }
        public DateTime Created { get; set; }
        public DateTime LastUpdate { get; set; }
    }

    public enum RequestStatus
    {
        Created,
        Pending,
        Processing,
        Completed,
        Failed,
        Timeout,
        Canceled
    }
}
