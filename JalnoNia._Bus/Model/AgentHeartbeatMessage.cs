/*
 * Heartbeat status report: whether Wazuh runs, and a send time defaulting to UTC now.
 */
namespace JalnoNia._Bus.Model;

public class AgentHeartbeatMessage: StatusMessage, IMessage
{
    public bool WazuhRunning { get; set; }
    public DateTime SentAt { get; set; } = DateTime.UtcNow;
}
