/*
 * Picks the gaming rig that has been idle the longest and requests an agent reset on it, but only
 * during a fixed early-morning UTC window. A candidate is first found outside any transaction. It
 * is then loaded again for update inside a transaction, and its idleness is checked a second time
 * before the reset and an INFO EventLog are saved. Each run handles at most one rig.
 */
using JalnoNia._Common.Constants;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Web.Service.Commands;

/// <summary>
/// Performs maintenance Steam update pass on idle rigs in the maintenance window.
/// </summary>
public class UpdateSteamGamesCommandHandler : IRequestHandler<UpdateSteamGamesCommand, Unit>
{
    private readonly ILogger<UpdateSteamGamesCommandHandler> _logger;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMediator _mediator;

    private GamingRigRepository gamingRigRepository => _unitOfWork.GetRepository<GamingRigRepository>();

    /// <summary>
    /// Initializes handler.
    /// </summary>
    /// <param name="logger">Logger.</param>
    /// <param name="unitOfWork">Unit of work.</param>
    /// <param name="mediator">MediatR.</param>
    public UpdateSteamGamesCommandHandler(ILogger<UpdateSteamGamesCommandHandler> logger, IUnitOfWork unitOfWork, IMediator mediator)
    {
        _logger = logger;
        _unitOfWork = unitOfWork;
        _mediator = mediator;
    }

    /// <summary>
    /// Handles command.
    /// </summary>
    public async Task<Unit> Handle(UpdateSteamGamesCommand request, CancellationToken cancellationToken)
    {
        var utcNowHour = DateTime.UtcNow.Hour;
        // The window is 02:00 up to but not including 06:00 UTC; at 05:59 the pass runs, at 06:00
        // it returns at once.
        if (utcNowHour < 2 || utcNowHour >= 6)
        {
            return Unit.Value;
        }

        var idleThreshold = Constants.SteamUpdateMaintenance.IdleThreshold;

        // Returns null when no rig qualifies, which ends this run without opening a transaction.
        var candidate = await gamingRigRepository.GetOldestIdleAvailableForSteamUpdateAsync(idleThreshold, cancellationToken);
        if (candidate == null)
        {
            return Unit.Value;
        }

        await _unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            // The rig is loaded again inside the transaction because its state may have changed
            // since the candidate query.
            var gamingRig = await gamingRigRepository.GetForUpdateAsync(candidate.Id, cancellationToken);
            if (gamingRig == null)
            {
                return;
            }

            // For example, with a two-hour threshold at 03:00, idleSince is 01:00; a rig whose
            // state changed at 01:30 is skipped as not idle long enough.
            var idleSince = DateTime.UtcNow - idleThreshold;
            if (gamingRig.State != GamingRigState.AVAILABLE
                || !gamingRig.GamingPC.Agent.Online
                || gamingRig.RigStateChangedAt == null
                || gamingRig.RigStateChangedAt > idleSince)
            {
                return;
            }

            _logger.LogInformation(
                "Starting automated Steam-update maintenance for gaming rig [{GamingRigId}] idle since {IdleSince}",
                gamingRig.Id,
                gamingRig.RigStateChangedAt);

            // The reset command returns the rig it worked on, and that rig's Id and GamingPCId are
            // used for the event log.
            gamingRig = await _mediator.Send(new InitialResetGamingRigCommand(gamingRig, RigRecovery.AgentReset), cancellationToken);

            await gamingRigRepository.AddEventLogAsync(new EventLog
            {
                Severity = EventLogSeverity.INFO,
                Created = DateTime.UtcNow,
                Description = "Automated Steam-update maintenance pass was requested for the idle rig.",
                GamingRigId = gamingRig.Id,
                GamingPCId = gamingRig.GamingPCId
            }, cancellationToken);

            // A single save stores the event log together with any tracked rig changes, inside the
            // same transaction.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }, cancellationToken);

        return Unit.Value;
    }
}
