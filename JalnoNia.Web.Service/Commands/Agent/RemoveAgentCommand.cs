/*
 * MediatR request naming the agent to delete; replies true when it existed.
 */
using MediatR;

namespace JalnoNia.Web.Service.Commands
{
    public class RemoveAgentCommand : IRequest<bool>
    {
        public RemoveAgentCommand(string agentId)
        {
            AgentId = agentId;
        }

        public string AgentId { get; }
    }
}
