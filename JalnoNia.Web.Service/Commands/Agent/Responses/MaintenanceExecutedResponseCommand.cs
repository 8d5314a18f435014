/*
 * Carries a MaintenanceExecutedCommandResult, not the plain AgentCommandResult, into a MediatR
 * request with no reply.
 */
using JalnoNia._Common.CommandResults;
using MediatR;

namespace JalnoNia.Web.Service.Commands
{
    public class MaintenanceExecutedResponseCommand : IRequest
    {
        public MaintenanceExecutedResponseCommand(MaintenanceExecutedCommandResult result)
        {
            Result = result;
        }

        public MaintenanceExecutedCommandResult Result { get; }
    }
}
