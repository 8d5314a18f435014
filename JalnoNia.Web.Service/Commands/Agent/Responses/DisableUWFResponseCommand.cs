/*
 * Wraps an agent's result for the DisableUWF command so a MediatR handler can report it.
 */
using JalnoNia._Common.CommandResults;
using MediatR;

namespace JalnoNia.Web.Service.Commands
{
    public class DisableUWFResponseCommand : IRequest
    {
        public DisableUWFResponseCommand(AgentCommandResult result)
        {
            Result = result;
        }

        public AgentCommandResult Result { get; }
    }
}
