/*
 * MediatR request naming the agent whose current Parsec user should be logged out, plus the input
 * DTO; replies with the agent's command results.
 */
using JalnoNia._Bus.Model;
using JalnoNia._Common.CommandResults;
using JalnoNia._Common.Dto;
using JalnoNia.Web.Service.Services;
using MediatR;

namespace JalnoNia.Web.Service.Commands
{
    public class LogoutCurrentParsecUserAgentCommand : IRequest<AgentCommandResult[]>
    {
        public LogoutCurrentParsecUserAgentCommand(string agentId, LogoutCurrentParsecUserInputDto @params)
        {
            this.AgentId = agentId;
            Params = @params;
        }

        public string AgentId { get; }

        public LogoutCurrentParsecUserInputDto Params { get; }
    }
}
