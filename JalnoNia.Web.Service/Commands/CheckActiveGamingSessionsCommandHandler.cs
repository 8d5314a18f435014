using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Web.Service.Commands;

/// <summary>
/// Represents command handler for <see cref="CheckActiveGamingSessionsCommand"/>: every open session whose next check
/// is due is ended once its planned termination has passed, or cancelled when the gamer did not log into Parsec in
/// time; any other session is checked again a minute later.
/// </summary>
public class CheckActiveGamingSessionsCommandHandler : IRequestHandler<CheckActiveGamingSessionsCommand, Unit>
{
    /// <summary>
    /// How long a session may wait for the gamer's Parsec login before it is cancelled.
    /// </summary>
    private static readonly TimeSpan LoginTimeout = TimeSpan.FromMinutes(10);

    private readonly IUnitOfWork _unitOfWork;
    private readonly IMediator _mediator;
    private readonly ILogger<CheckActiveGamingSessionsCommandHandler> _logger;

    public CheckActiveGamingSessionsCommandHandler(IUnitOfWork unitOfWork, IMediator mediator,
        ILogger<CheckActiveGamingSessionsCommandHandler> logger)
    {
        _unitOfWork = unitOfWork;
        _mediator = mediator;
        _logger = logger;
    }

    private GamingSessionRepository gamingSessionRepository => _unitOfWork.GetRepository<GamingSessionRepository>();
    private GamingRigRepository gamingRigRepository => _unitOfWork.GetRepository<GamingRigRepository>();

    public async Task<Unit> Handle(CheckActiveGamingSessionsCommand request, CancellationToken cancellationToken)
    {
        var gamingSessions = await gamingSessionRepository.GetForCheckAsync(cancellationToken);

        // A null NextCheck counts as due, so a session that was never scheduled is checked on the
        // first run.
        foreach (var gamingSession in gamingSessions.Where(s => s.NextCheck is null || s.NextCheck <= DateTime.UtcNow))
        {
            // Each session gets its own transaction. A failing session is logged and does not stop
            // the rest of the batch.
            try
            {
                await CheckGamingSessionAsync(gamingSession.Id, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occured while checking gaming session {SessionId}", gamingSession.Id);
            }
        }

        return Unit.Value;
    }

    /// <summary>
    /// Reloads the session for update because the batch list may be stale. A session that is gone
    /// or already TERMINATED is skipped.
    /// </summary>
    private async Task CheckGamingSessionAsync(string gamingSessionId, CancellationToken cancellationToken)
    {
        await _unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            var gamingSession = await gamingSessionRepository.GetForUpdateAsync(gamingSessionId, cancellationToken);
            if (gamingSession is null || gamingSession.State == GamingSessionState.TERMINATED)
                return;

            var now = DateTime.UtcNow;
            var active = gamingSession.State == GamingSessionState.ACTIVE;
            // Example: an ACTIVE session with no PlannedTermination, Started 10:00 and 30 paid
            // minutes is due from 10:30. If both values are null, the lifted comparison is false
            // and the session is never due. Any non-ACTIVE session created at 10:00 is due from
            // 10:10.
            var due = active
                ? (gamingSession.PlannedTermination ?? gamingSession.Started?.AddMinutes(gamingSession.MaximumLengthPaidMinutes)) <= now
                : gamingSession.Created <= now - LoginTimeout;

            if (!due)
            {
                // When not due, only NextCheck and LastUpdate move. The session is looked at again
                // one minute later.
                gamingSession.NextCheck = now.AddMinutes(1);
                gamingSession.LastUpdate = now;
                await _unitOfWork.SaveChangesAsync(cancellationToken);
                return;
            }

            var gamingRig = await gamingRigRepository.GetForUpdateAsync(gamingSession.GamingRigId, cancellationToken);

            // an active session keeps the reason set for its length; one that never started was not logged into.
            gamingSession = await _mediator.Send(new TerminateGamingSessionCommand(gamingSession,
                active ? null : TerminationReason.SESSION_CANCELLED_NO_LOGIN), cancellationToken);

            // Uses the session returned by TerminateGamingSessionCommand, so the logged
            // terminationReason is the one that command left on it.
            await gamingSessionRepository.AddEventLogAsync(new EventLog
            {
                Severity = EventLogSeverity.INFO,
                Created = now,
                Description = active
                    ? "The gaming session reached its planned termination and was terminated."
                    : "The gaming session was cancelled because the gamer did not log into Parsec in time.",
                GamingSessionId = gamingSession.Id,
                GamerId = gamingSession.GamerId,
                GamingRigId = gamingSession.GamingRigId,
                GamingPCId = gamingSession.GamingPCId,
                Metadata = [new Metadata { Key = "terminationReason", Value = gamingSession.TerminationReason.ToString() }]
            }, cancellationToken);

            // The rig is touched only while it is still in GAMING_SESSION. A missing rig, or one
            // already in another state, is left alone. A rig whose session never started goes
            // straight back to AVAILABLE without a reset.
            if (gamingRig is not null && gamingRig.State == GamingRigState.GAMING_SESSION)
            {
                if (active)
                {
                    // a session that was in use: full reset.
                    await _mediator.Send(new InitialResetGamingRigCommand(gamingRig, RigRecovery.AgentReset), cancellationToken);
                }
                else
                {
                    gamingRig.State = GamingRigState.AVAILABLE;
                    gamingRig.LastUpdate = now;
                }
            }

            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }, cancellationToken);
    }
}
