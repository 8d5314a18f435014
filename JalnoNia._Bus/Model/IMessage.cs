/*
 * Common contract for bus messages: an id, a read-only version and a type string.
 */
namespace JalnoNia._Bus.Model;

public interface IMessage
{
    Guid MessageId { get; set; }
    AgentMessageVersion Version { get; }
    string Type { get; set; }
}
