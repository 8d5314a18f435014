/*
 * Logs the outcome of an agent's DisableUWF command. Success is logged as information with the
 * host id, and failure as an error with the host id and error text. It changes no state and
 * completes synchronously.
 */
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Web.Service.Commands
{
    public class DisableUWFResponseCommandHandler : IRequestHandler<DisableUWFResponseCommand>
    {
        private readonly ILogger<DisableUWFResponseCommandHandler> logger;

        public DisableUWFResponseCommandHandler(ILogger<DisableUWFResponseCommandHandler> logger)
        {
            this.logger = logger;
        }

        public Task Handle(DisableUWFResponseCommand request, CancellationToken cancellationToken)
        {
            if (request.Result.Success)
            {
                logger.LogInformation("Agent response command DisableUWF completed successfully. HostId = {HostId}", request.Result.HostId);
            }
            else
            {
                logger.LogError("Agent response command DisableUWF failed. HostId = {HostId}, Error = {Error}", request.Result.HostId, request.Result.Error);
            }

            // Nothing is awaited, so an already completed task is returned.
            return Task.CompletedTask;
        }
    }
}
