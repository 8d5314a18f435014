/*
 * MediatR request carrying an agent name; its handler replies with the new agent id and token.
 */
using MediatR;

namespace JalnoNia.Web.Service.Commands
{
    public class RegisterAgentCommand : IRequest<(string AgentId, string Token)>
    {

        public RegisterAgentCommand(string agentName)
        {
            AgentName = agentName;
        }
        public string AgentName { get; }
    }
}
