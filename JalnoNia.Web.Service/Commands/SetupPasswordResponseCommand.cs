using JalnoNia._Common.CommandResults;
using Microsoft.Extensions.Logging;
using MediatR;

namespace JalnoNia.Web.Service.Commands
{
    /// <summary>
    /// Response command for the SetupPasswordAgentCommand.
    /// This command carries the result of the password setup operation performed by the Agent.
    /// </summary>
    public class SetupPasswordResponseCommand : IRequest
    {
        /// <summary>
        /// Creates the SetupPasswordResponseCommand instance.
        /// </summary>
        /// <param name="result">The result received from the agent.</param>
        public SetupPasswordResponseCommand(AgentCommandResult result)
        {
            // Stored without a null check, and Handle reads Result directly, so a null argument
            // fails there with an exception.
            Result = result;
        }

        /// <summary>
        /// The agent command result received from the backend.
        /// </summary>
        public AgentCommandResult Result { get; }
    }

    /// <summary>
    /// Handles messages coming from the backend regarding SetupPassword consumer operation.
    /// </summary>
    public class SetupPasswordResponseCommandHandler : IRequestHandler<SetupPasswordResponseCommand>
    {
        private ILogger<SetupPasswordResponseCommandHandler> logger;

        /// <summary>
        /// Creates an instance of SetupPasswordResponseCommandHandler.
        /// </summary>
        /// <param name="logger">The logger instance.</param>
        public SetupPasswordResponseCommandHandler(
            ILogger<SetupPasswordResponseCommandHandler> logger)
        {
            this.logger = logger;
        }

        public Task Handle(SetupPasswordResponseCommand request, CancellationToken cancellationToken)
        {
            // Success alone picks the log level; Error is written only on failure.
            if (request.Result.Success)
            {
                logger.LogInformation(
                    "Agent response command SetupPassword completed successfully. HostId = {HostId}",
                    request.Result.HostId);
            }
            else
            {
                // Arguments fill the message placeholders by position, not by name, so keep them
                // in HostId, Error order.
                logger.LogError(
                    "Agent response command SetupPassword failed. HostId = {HostId}, Error = {Error}",
                    request.Result.HostId,
                    request.Result.Error);
            }

            // Nothing is awaited, so a completed task is returned and the cancellation token is
            // never checked.
            return Task.CompletedTask;
        }
    }
}
