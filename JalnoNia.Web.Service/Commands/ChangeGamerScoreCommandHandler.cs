using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

/// <summary>
/// Applies a score change to the gamer and records it on the gaming session that caused it.
/// A banned gamer's score stays at 0 (SetGamerBanCommandHandler zeroes it), so no change applies while banned.
/// </summary>
public class ChangeGamerScoreCommandHandler(IUnitOfWork unitOfWork) : IRequestHandler<ChangeGamerScoreCommand>
{
    private GamerRepository gamerRepository => unitOfWork.GetRepository<GamerRepository>();
    private GamingSessionRepository gamingSessionRepository => unitOfWork.GetRepository<GamingSessionRepository>();

    public async Task Handle(ChangeGamerScoreCommand request, CancellationToken cancellationToken)
    {
        var gamer = request.Gamer;
        var gamingSession = request.GamingSession;

        if (gamer.IsBanned)
            return;

        // The delta is worked out from the current score, so it must be read before the score
        // changes.
        int delta = request.ScoreType.DeltaFrom(gamer.Score);

        gamer.Score += delta;
        gamer.LastUpdate = DateTime.UtcNow;
        // The session's GamerScore adds up only the deltas applied through this session. The
        // gamer's Score holds the running total.
        gamingSession.GamerScore += delta;
        gamingSession.LastUpdate = DateTime.UtcNow;

        await unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            gamerRepository.Update(gamer, cancellationToken);
            gamingSessionRepository.Update(gamingSession, cancellationToken);

            // Negative changes are logged as WARNING, zero or positive ones as INFO. The
            // description shows the score after the change.
            await gamerRepository.AddEventLogAsync(new EventLog
            {
                Severity = delta < 0 ? EventLogSeverity.WARNING : EventLogSeverity.INFO,
                GamerId = gamer.Id,
                GamingSessionId = gamingSession.Id,
                Description = $"Gamer score changed by {delta} ({request.ScoreType.Name}) to {gamer.Score}.",
                Metadata =
                [
                    new Metadata { Key = "scoreType", Value = request.ScoreType.Name },
                    new Metadata { Key = "delta", Value = delta.ToString() },
                ],
                Created = DateTime.UtcNow
            }, cancellationToken);

            // One save commits both updates and the event log together.
            await unitOfWork.SaveChangesAsync(cancellationToken);
        }, cancellationToken);
    }
}
