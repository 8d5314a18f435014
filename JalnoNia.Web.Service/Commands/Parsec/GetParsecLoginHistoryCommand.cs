/*
 * MediatR request pairing a target agent id with Parsec login history input; the handler replies
 * with the agent's array of command results.
 */
using JalnoNia._Bus.Model;
using JalnoNia._Common.CommandResults;
using JalnoNia._Common.Dto;
using JalnoNia.Web.Service.Services;
using MediatR;

namespace JalnoNia.Web.Service.Commands
{
    public class GetParsecLoginHistoryAgentCommand : IRequest<AgentCommandResult[]>
    {
        public GetParsecLoginHistoryAgentCommand(string agentId, ParsecLoginHistoryInputDto @params)
        {
            this.AgentId = agentId;
            Params = @params;
        }

        public string AgentId { get; }

        public ParsecLoginHistoryInputDto Params { get; }
    }
}
