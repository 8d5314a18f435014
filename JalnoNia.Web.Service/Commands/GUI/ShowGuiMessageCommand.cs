/*
 * MediatR request that names a target agent and the message input; its handler returns the agent's
 * command results as an array.
 */
using JalnoNia._Bus.Model;
using JalnoNia._Common.CommandResults;
using JalnoNia._Common.Dto;
using JalnoNia.Web.Service.Services;
using MediatR;

namespace JalnoNia.Web.Service.Commands
{
    public class ShowGuiMessageAgentCommand : IRequest<AgentCommandResult[]>
    {
        public ShowGuiMessageAgentCommand(string agentId, ShowGuiMessageInputDto @params)
        {
            this.AgentId = agentId;
            Params = @params;
        }

        public string AgentId { get; }

        public ShowGuiMessageInputDto Params { get; }
    }
}
