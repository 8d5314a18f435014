/*
 * Status report carrying the agent's NetBird address, which may be null.
 */
namespace JalnoNia._Bus.Model;
public class AgentNetBirdConnectedMessage: StatusMessage, IMessage
{
    public string? NetBirdIp { get; set; }
}
