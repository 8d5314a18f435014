/*
 * Agent shutdown report, flagging whether the whole system is shutting down.
 */
namespace JalnoNia._Bus.Model;

public class AgentShutdownStatusMessage: StatusMessage, IMessage
{
    public bool SystemShutdown { get; set; } 
}
