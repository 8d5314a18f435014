/*
 * Whether an agent is online or offline.
 */
namespace JalnoNia._Common.Enums
{
    public enum AgentStatus
    {
        ONLINE,
        OFFLINE
    }
}
