using JalnoNia._Common;
using JalnoNia._Common.Exceptions;
using JalnoNia._Common.Extensions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Events;
using MediatR;
using JalnoNia._Common.Constants;

namespace JalnoNia.Web.Service.Commands;

public class SetGamerBanCommandHandler(
    CurrentUser user,
    IMediator mediator,
    IUnitOfWork unitOfWork
) : IRequestHandler<SetGamerBanCommand, Gamer>
{
    private GamerRepository gamerRepository =>
        unitOfWork.GetRepository<GamerRepository>();

    public async Task<Gamer> Handle(SetGamerBanCommand request, CancellationToken cancellationToken)
    {
        // Locked for update before any field changes.
        var gamer = await gamerRepository.GetForUpdateAsync(request.GamerId ?? "", cancellationToken)
            ?? throw new GamerNotFoundException();

        // Captured once for the whole flow: the push notification fires after the DB transaction, so
        // CurrentUser may no longer carry the acting operator's context when the event is published.
        var managerFullName = request.BannedBy == null ? user.Name : null;

        // Unbanning clears reason, actor and time, but does not restore a score zeroed by an
        // earlier ban.
        gamer.IsBanned = request.IsBanned;
        // The reason is cut to MaxFreeTextLength before it is stored.
        gamer.BanReason = request.IsBanned ? request.Reason.Truncate(Constants.MaxFreeTextLength) : null;
        // The actor falls back from BannedBy, to name, to email, to user id.
        gamer.BannedBy = request.IsBanned ? request.BannedBy ?? user.Name ?? user.Email ?? user.Id : null;
        gamer.BannedAt = request.IsBanned ? DateTime.UtcNow : null;
        gamer.LastUpdate = DateTime.UtcNow;

        // A banned account must not surface on any ranking: zero the lifetime score that feeds every
        // leaderboard. It stays at 0 while banned because GamerScoreCalculator skips updates then.
        if (request.IsBanned)
            gamer.Score = 0;

        return await unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            gamerRepository.Update(gamer, cancellationToken);
            await unitOfWork.SaveChangesAsync(cancellationToken);

            // Published inside the transaction callback, after the changes are saved.
            if (gamer.IsBanned)
                await mediator.Publish(new GamerBannedEvent(gamer.Id, gamer.BanReason, managerFullName), cancellationToken);
            else
                await mediator.Publish(new GamerUnbannedEvent(gamer.Id, managerFullName), cancellationToken);

            return gamer;
        }, cancellationToken);
    }
}
