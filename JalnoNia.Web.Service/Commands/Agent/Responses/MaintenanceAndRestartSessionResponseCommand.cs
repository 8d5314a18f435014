/*
 * Wraps an agent's result for the MaintenanceAndRestartSession command so a MediatR handler can
 * log its outcome.
 */
using JalnoNia._Common.CommandResults;
using MediatR;

namespace JalnoNia.Web.Service.Commands
{
    public class MaintenanceAndRestartSessionResponseCommand : IRequest
    {
        public MaintenanceAndRestartSessionResponseCommand(AgentCommandResult result)
        {
            Result = result;
        }

        public AgentCommandResult Result { get; }
    }
}
