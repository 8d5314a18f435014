using System;
using System.Threading;
using System.Threading.Tasks;
using JalnoNia._Common;
using JalnoNia._Common.Enums;
using JalnoNia._Common.Exceptions;
using JalnoNia._Common.Extensions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Events;
using MediatR;
using JalnoNia._Common.Constants;

namespace JalnoNia.Web.Service.Commands;

/// <summary>
/// Gamer-driven termination of their open gaming session. Orchestrates
/// an optional post-session rating before deferring to
/// <see cref="TerminateGamingSessionCommand"/> for the actual settlement,
/// then resets or frees the rig. Returns the terminated session so the
/// controller can surface the bill / final state in its response.
/// </summary>
public class OpenTerminateGamingSessionCommandHandler : IRequestHandler<OpenTerminateGamingSessionCommand, GamingSession>
{
    private CurrentUser user;
    private IUnitOfWork unitOfWork;
    private IMediator mediator;

    public OpenTerminateGamingSessionCommandHandler(CurrentUser user, IUnitOfWork unitOfWork,
        IMediator mediator)
    {
        this.user = user;
        this.unitOfWork = unitOfWork;
        this.mediator = mediator;
    }

    private GamerRepository gamerRepository => this.unitOfWork.GetRepository<GamerRepository>();
    private GamingSessionRepository gamingSessionRepository
        => this.unitOfWork.GetRepository<GamingSessionRepository>();

    public async Task<GamingSession> Handle(OpenTerminateGamingSessionCommand request,
        CancellationToken cancellationToken)
    {
        // validate the rating request up-front so we reject invalid bodies
        // before locking up the session row.
        if (request.Rating is < 0 or > 5)
            throw new InvalidRatingValueException();

        // A description on its own is rejected; text is only accepted alongside a numeric score,
        // so a null Rating with non-blank text fails here.
        if (!string.IsNullOrWhiteSpace(request.RatingDescription) && request.Rating == null)
            throw new NumericRatingRequiredException();

        Gamer? gamer = await this.gamerRepository.GetGamerByFirebaseIdAsync(this.user.Id, cancellationToken);
        if (gamer == null)
            throw new GamerNotFoundException();

        (GamingSession? gamingSession, GamingRig? gamingRig, GamingPC? gamingPC)
            = await this.gamingSessionRepository.GetGamingSessionByGamerIdForEditAsync(gamer.Id, cancellationToken);
        if (gamingSession == null)
            throw new NoOpenedGamingSessionException();
        if (gamingRig == null)
            throw new GamingRigNotFoundException();
        if (gamingPC == null)
            throw new GamingPCNotFoundException();

        // idempotent: a second call on an already-terminated session is a no-op.
        if (gamingSession.State == GamingSessionState.TERMINATED)
            return gamingSession;

        // The state is read before settlement because TerminateGamingSessionCommand moves the
        // session on; the rig branch below needs to know whether it was ACTIVE beforehand.
        GamingSessionState oldGamingSessionState = gamingSession.State;

        return await this.unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            // Published inside the transaction, before the rating and the settlement, so it runs
            // in the same unit of work as the writes that follow.
            await this.mediator.Publish(new GamerTerminatedGamingSessionEvent(gamer.Id,
                gamingSession.Id, gamingRig.Id, gamingPC.Id), cancellationToken);

            // optional rating step lives in this orchestration so it commits
            // alongside the termination; the standalone RateGamingSession
            // controller still uses its own command for direct rating calls.
            if (request.Rating.HasValue)
            {
                gamingSession.Rating = request.Rating.Value;
                // Truncated to MaxFreeTextLength, the same limit the standalone rating command
                // applies.
                gamingSession.RatingDescription = request.RatingDescription.Truncate(Constants.MaxFreeTextLength);

                await this.mediator.Publish(new GamerRatedGamingSessingEvent(gamer.Id,
                    gamingSession.Id, gamingRig.Id, gamingPC.Id, request.Rating.Value), cancellationToken);
            }

            // settlement.
            var terminateResult = await this.mediator.Send(new TerminateGamingSessionCommand(gamingSession),
                cancellationToken);
            gamingSession = terminateResult!;
            // Assigned after settlement, so this is the reason that gets saved regardless of what
            // the settlement command set.
            gamingSession.TerminationReason = TerminationReason.TERMINATED_BY_USER;

            // A rig already waiting for maintenance is left in that state: it is neither reset nor
            // freed.
            if (gamingRig.State != GamingRigState.WAITING_FOR_MAINTENANCE_START)
            {
                if (oldGamingSessionState == GamingSessionState.ACTIVE)
                {
                    // a session that was in use: full reset.
                    var resetResult = await this.mediator.Send(new InitialResetGamingRigCommand(gamingRig,
                        RigRecovery.AgentReset), cancellationToken);
                    // The reset command returns the rig instance to keep working with; it is
                    // assumed non-null.
                    gamingRig = resetResult!;
                }
                else
                {
                    // A session that never became active did not use the rig, so it goes straight
                    // back to AVAILABLE without a reset.
                    gamingRig.State = GamingRigState.AVAILABLE;
                    gamingRig.LastUpdate = DateTime.UtcNow;
                }
            }

            // One save for the rating, the termination reason and the rig changes, all inside the
            // same transaction.
            await this.unitOfWork.SaveChangesAsync(cancellationToken);

            return gamingSession;
        }, cancellationToken);
    }
}
