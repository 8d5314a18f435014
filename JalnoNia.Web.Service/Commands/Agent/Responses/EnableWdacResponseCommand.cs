/*
 * Wraps an agent's result for the EnableWdac command so its handler can decide the rig's state.
 */
using JalnoNia._Common.CommandResults;
using MediatR;

namespace JalnoNia.Web.Service.Commands
{
    public class EnableWdacResponseCommand : IRequest
    {
        public EnableWdacResponseCommand(AgentCommandResult result)
        {
            Result = result;
        }

        public AgentCommandResult Result { get; }
    }
}
