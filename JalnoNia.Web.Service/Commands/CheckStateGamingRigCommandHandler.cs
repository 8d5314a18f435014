using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Web.Service.Commands;

/// <summary>
/// Restarts the reset chain of the gaming rigs stuck in a state that should have passed (see
/// GamingRigRepository.GetForCheckAsync), ending the gaming session still open on such a rig first. A reset whose
/// restart or WDAC request is still in flight is left to finish.
/// </summary>
public class CheckStateGamingRigCommandHandler : IRequestHandler<CheckStateGamingRigCommand>
{
    /// <summary>
    /// The requests of the reset chain, and how far back one is taken to still be in flight.
    /// </summary>
    private static readonly string[] ResetRequestTypes = ["DisableUWF", "MaintenanceAndRestartSession", "EnableWdac"];
    /// <summary>
    /// Passed to HasActiveRequestAsync as the earliest time, so only requests from the last 15
    /// minutes can hold a reset back.
    /// </summary>
    private static readonly TimeSpan InFlightWindow = TimeSpan.FromMinutes(15);

    private readonly IUnitOfWork _unitOfWork;
    private readonly IMediator _mediator;
    private readonly ILogger<CheckStateGamingRigCommandHandler> _logger;

    public CheckStateGamingRigCommandHandler(IUnitOfWork unitOfWork, IMediator mediator,
        ILogger<CheckStateGamingRigCommandHandler> logger)
    {
        _unitOfWork = unitOfWork;
        _mediator = mediator;
        _logger = logger;
    }

    private GamingRigRepository gamingRigRepository => _unitOfWork.GetRepository<GamingRigRepository>();
    private GamingSessionRepository gamingSessionRepository => _unitOfWork.GetRepository<GamingSessionRepository>();
    private RequestRepository requestRepository => _unitOfWork.GetRepository<RequestRepository>();

    public async Task Handle(CheckStateGamingRigCommand request, CancellationToken cancellationToken)
    {
        var gamingRigs = await gamingRigRepository.GetForCheckAsync(cancellationToken);

        foreach (var gamingRig in gamingRigs)
        {
            try
            {
                // The state seen by the batch query is passed on so the locked re-read can tell
                // whether the rig moved on in the meantime.
                await CheckGamingRigAsync(gamingRig.Id, gamingRig.State, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occured while checking the state of gaming rig {GamingRigId}", gamingRig.Id);
            }
        }
    }

    private async Task CheckGamingRigAsync(string gamingRigId, GamingRigState stuckState, CancellationToken cancellationToken)
    {
        await _unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            var gamingRig = await gamingRigRepository.GetForUpdateAsync(gamingRigId, cancellationToken);
            // A rig that has left stuckState since the query is no longer stuck. Skipping it
            // avoids restarting a reset that is making progress.
            if (gamingRig is null || gamingRig.State != stuckState)
                return;

            // Only RESETTING waits for in-flight requests. A rig stuck in any other state is reset
            // at once.
            if (stuckState == GamingRigState.RESETTING)
            {
                var since = DateTime.UtcNow - InFlightWindow;
                foreach (var type in ResetRequestTypes)
                {
                    // The first in-flight request of any of the three types ends the check for
                    // this rig, with no log and no event.
                    if (await requestRepository.HasActiveRequestAsync(gamingRig.GamingPCId, type, since, cancellationToken))
                        return;
                }
            }

            _logger.LogWarning("Gaming rig {GamingRigId} stuck in {State} since {LastUpdate}; restarting its reset.",
                gamingRig.Id, stuckState, gamingRig.LastUpdate);

            // The open session is terminated before the reset starts. The returned session
            // supplies the ids for the event.
            var gamingSession = await gamingSessionRepository.GetForUpdateByGamingRigIdAsync(gamingRig.Id, cancellationToken);
            if (gamingSession is not null)
            {
                gamingSession = await _mediator.Send(new TerminateGamingSessionCommand(gamingSession), cancellationToken);
            }

            await gamingRigRepository.AddEventLogAsync(new EventLog
            {
                Severity = EventLogSeverity.WARNING,
                Created = DateTime.UtcNow,
                Description = gamingSession is null
                    ? $"The gaming rig was stuck in {stuckState}; its reset was started again."
                    : $"The gaming rig was stuck in {stuckState}; the gaming session on it was terminated and its reset was started again.",
                GamingSessionId = gamingSession?.Id,
                GamerId = gamingSession?.GamerId,
                GamingRigId = gamingRig.Id,
                GamingPCId = gamingRig.GamingPCId,
                Metadata = [new Metadata { Key = "stuckSince", Value = gamingRig.LastUpdate.ToString("O") }]
            }, cancellationToken);

            // Sent after the event log is added. The single save below commits the termination,
            // the event and the rig changes together.
            await _mediator.Send(new InitialResetGamingRigCommand(gamingRig, RigRecovery.AgentReset), cancellationToken);

            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }, cancellationToken);
    }
}
