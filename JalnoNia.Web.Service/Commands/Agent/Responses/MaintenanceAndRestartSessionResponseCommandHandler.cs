/*
 * Logs the outcome of an agent's MaintenanceAndRestartSession command without touching any state.
 * Success is logged as information with the host id, and failure as an error that also carries the
 * agent's error text.
 */
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Web.Service.Commands
{
    public class MaintenanceAndRestartSessionResponseCommandHandler : IRequestHandler<MaintenanceAndRestartSessionResponseCommand>
    {
        private readonly ILogger<MaintenanceAndRestartSessionResponseCommandHandler> logger;

        public MaintenanceAndRestartSessionResponseCommandHandler(ILogger<MaintenanceAndRestartSessionResponseCommandHandler> logger)
        {
            this.logger = logger;
        }

        public Task Handle(MaintenanceAndRestartSessionResponseCommand request, CancellationToken cancellationToken)
        {
            if (request.Result.Success)
            {
                logger.LogInformation("Agent response command MaintenanceAndRestartSession completed successfully. HostId = {HostId}", request.Result.HostId);
            }
            else
            {
                logger.LogError("Agent response command MaintenanceAndRestartSession failed. HostId = {HostId}, Error = {Error}", request.Result.HostId, request.Result.Error);
            }

            // No asynchronous work happens, so the handler returns a completed task instead of
            // being async.
            return Task.CompletedTask;
        }
    }
}
