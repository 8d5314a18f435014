/*
 * MediatR request naming the agent and the Parsec login input to forward to it; replies with the
 * agent's command results.
 */
using JalnoNia._Bus.Model;
using JalnoNia._Common.CommandResults;
using JalnoNia._Common.Dto;
using JalnoNia.Web.Service.Services;
using MediatR;

namespace JalnoNia.Web.Service.Commands
{
    public class LoginParsecUserAgentCommand : IRequest<AgentCommandResult[]>
    {
        public LoginParsecUserAgentCommand(string agentId, LoginParsecUserInputDto @params)
        {
            this.AgentId = agentId;
            Params = @params;
        }

        public string AgentId { get; }

        public LoginParsecUserInputDto Params { get; }
    }
}
