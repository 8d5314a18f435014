/*
 * Holds an agent's record: owner email and name, an online flag with its change time, a status and
 * Windows license kept as JSON documents, Wazuh-running report times and a setup-restart counter.
 */
using System.Text.Json;

namespace JalnoNia.Web.Domain
{
    public class Agent : BaseEntity
    {
        public string? UserEmail { get; set; }
        public string? Name { get; set; }
        public DateTime CreatedAt { get; set; }
        public bool Online { get; set; }
        public DateTime OnlineChangedAt { get; set; }
        public JsonDocument? Status { get; set; }
        public DateTime? LastStatusUpdate { get; set; }
        public bool WazuhRunning { get; set; }
        public DateTime? LastWazuhRunningReport { get; set; }
        public JsonDocument? WindowsLicense { get; set; }
        public int SetupRestarts { get; set; }
    }
}
