/*
 * Opens a gaming session for the current user on a chosen rig. Gamer checks run first, then
 * everything else runs inside one unit-of-work transaction. Inside the transaction, it rejects a
 * gamer who already has an open session and a rig that is not offerable. It then derives the
 * paid-minute length from credit and hourly price, inserts the session and marks the rig busy. It
 * also clears the PC's consecutive-reset count and logs an event. For API clients, it also
 * persists and then sends a NetBird session command.
 */
using JalnoNia._Common;
using JalnoNia._Common.Exceptions;
using JalnoNia._Common.Options;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.PhysicalDisplays;
using MediatR;
using Microsoft.Extensions.Options;
using System.ComponentModel.DataAnnotations;

namespace JalnoNia.Web.Service.Commands;

public class CreateGamingSessionCommand : IRequest<GamingSession>
{
    [Required]
    public string GamingRigId { get; set; }
    /// <summary>
    /// This can be set only through SetGamerId. The handler requires it to equal the Id of the
    /// gamer found for the current user.
    /// </summary>
    internal string GamerId { get; private set; }

    public void SetGamerId(string gamerId) => GamerId = gamerId;
}

public class CreateGamingSessionCommandHandler(CurrentUser user, IUnitOfWork unitOfWork, IOptions<SessionSettingsOptions> sessionSettingsOptions, IMediator mediator, PhysicalDisplayGate displayGate) : IRequestHandler<CreateGamingSessionCommand, GamingSession>
{
    /// <summary>
    /// Each access asks the unit of work for the repository, so all of them share its transaction.
    /// </summary>
    private GamerRepository gamerRepository => unitOfWork.GetRepository<GamerRepository>();
    private GamingRigRepository gamingRigRepository => unitOfWork.GetRepository<GamingRigRepository>();
    private GamingSessionRepository gamingSessionRepository => unitOfWork.GetRepository<GamingSessionRepository>();
    private SmartPlugRepository smartPlugRepository => unitOfWork.GetRepository<SmartPlugRepository>();
    private SessionSettingsOptions sessionSettings => sessionSettingsOptions.Value;

    public async Task<GamingSession> Handle(CreateGamingSessionCommand request, CancellationToken cancellationToken)
    {
        var gamer = await gamerRepository.GetGamerByFirebaseIdAsync(user.Id, cancellationToken) ?? throw new GamerNotFoundException();
        // A request naming a different gamer fails exactly like an unknown user.
        if (gamer.Id != request.GamerId) throw new GamerNotFoundException();
        if (gamer.IsBanned)
        {
            throw new GamerBannedException();
        }

        // wraps the creation of new gaming session to be an atomic operation
        return await unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            // Any session of this gamer in a state other than TERMINATED blocks a new one. The
            // check runs inside the transaction.
            if ((await gamingSessionRepository.GetForUpdateListAsync(request.GamerId, cancellationToken)).Any(x => x.State != GamingSessionState.TERMINATED))
            {
                throw new GamingSessionAlreadyOpenedException();
            }

            var gamingRig = await gamingRigRepository.GetForUpdateAsync(request.GamingRigId, cancellationToken) ?? throw new GamingRigNotFoundException();
            if (gamingRig.State != GamingRigState.AVAILABLE)
            {
                throw new GamingRigNoLongerAvailableException();
            }

            // The rig must be AVAILABLE, and its PC must be APPROVED and not paused by the hoster.
            // All three failures throw the same exception.
            if (gamingRig.GamingPC.ListingState != GamingPCListingState.APPROVED || gamingRig.GamingPC.PausedByHoster)
            {
                throw new GamingRigNoLongerAvailableException();
            }

            // A non-null reason from the display gate means the PC cannot be offered.
            if (displayGate.WhyNotOfferable(gamingRig.GamingPC) is not null)
            {
                throw new GamingRigNoLongerAvailableException();
            }

            // This stays NOT_ENOUGH_CREDIT unless the length is capped below.
            TerminationReason terminationReason = TerminationReason.NOT_ENOUGH_CREDIT;

            // For example, credit 10 at 4 per hour gives 600 / 4 = 150 minutes, and credit 0.01 at
            // 2 per hour gives ceil(0.3) = 1. A missing price divides by 1.
            var minutes = Math.Ceiling(gamer.Credit * 60m / (gamingRig.CreditPricePerHour ?? 1));
            // Because of the ceiling, this fires only when the quotient is zero or negative, such
            // as for zero credit.
            if (minutes < 1) throw new NotEnoughCreditException();

            minutes = Math.Ceiling(minutes);
            // Reaching the maximum exactly also counts as capped. For example, a maximum of 240
            // with 300 affordable minutes gives 240 and MAX_SESSION_LENGTH.
            if (sessionSettings.MaximumSessionLength <= minutes)
            {
                minutes = sessionSettings.MaximumSessionLength;
                terminationReason = TerminationReason.MAX_SESSION_LENGTH;
            }

            // Counters start at zero and the state waits for Parsec login. The first check is due
            // a minute later. PlannedTermination lies the paid minutes ahead. Each timestamp reads
            // the clock separately.
            var newGamingSession = new GamingSession
            {
                GamerId = gamer.Id,
                GamingRigId = gamingRig.Id,
                GamingPCId = gamingRig.GamingPCId,
                State = GamingSessionState.PARSEC_LOGIN_PENDING,
                CreditPricePerHour = gamingRig.CreditPricePerHour!.Value,
                MaximumLengthPaidMinutes = (int)minutes,
                PaidMinutes = 0,
                FreeMinutes = 0,
                CreditSpent = 0,
                Created = DateTime.UtcNow,
                TerminationReason = terminationReason,
                LastUpdate = DateTime.UtcNow,
                Started = DateTime.UtcNow,
                NextCheck = DateTime.UtcNow.AddMinutes(1),
                PlannedTermination = DateTime.UtcNow.AddMinutes((int)minutes)
            };

            await gamingSessionRepository.AddAsync(newGamingSession, cancellationToken);

            // Once busy, the rig fails the AVAILABLE check above for any later request.
            gamingRig.State = GamingRigState.GAMING_SESSION;
            gamingRig.LastUpdate = DateTime.UtcNow;

            // Fresh session on this PC: wipe any prior recovery history.
            await smartPlugRepository.ResetConsecutiveResetsAsync(gamingRig.GamingPCId, cancellationToken);

            await gamingSessionRepository.AddEventLogAsync(new EventLog
            {
                Severity = EventLogSeverity.INFO,
                Description = "The gamer started a gaming session.",
                GamingSessionId = newGamingSession.Id,
                GamerId = gamer.Id,
                GamingRigId = gamingRig.Id,
                GamingPCId = gamingRig.GamingPCId,
                Metadata = [],
                Created = DateTime.UtcNow
            }, cancellationToken);

            // Only API clients flush pending changes before sending
            // CreateNetBirdGamingSessionCommand with the new session's Id. Other clients skip both
            // steps.
            if (user.ClientType == ClientType.API)
            {
                await unitOfWork.SaveChangesAsync(cancellationToken);

                await mediator.Send(new CreateNetBirdGamingSessionCommand(newGamingSession.Id), cancellationToken);
            }

            return newGamingSession;
        }, cancellationToken);
    }
}
