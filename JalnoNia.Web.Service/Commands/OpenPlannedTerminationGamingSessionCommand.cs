/*
 * Sets the planned end of the current user's open gaming session from an optional requested length
 * in minutes. The handler looks up the gamer, checks the requested length, and loads the gamer's
 * session. It works out how many paid minutes the gamer's credit covers and uses the requested
 * length when that fits. Inside a transaction it writes the termination fields, saves, and
 * publishes an UpdateGamingSessionLengthEvent.
 */
using System.ComponentModel.DataAnnotations;
using JalnoNia._Common;
using JalnoNia._Common.Exceptions;
using JalnoNia._Common.Extensions;
using JalnoNia._Common.Options;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Events;
using MediatR;
using Microsoft.Extensions.Options;

namespace JalnoNia.Web.Service.Commands
{
    /// <summary>
    /// A null LengthMinutes means no limit from the gamer, so the session length is capped only by
    /// credit.
    /// </summary>
    public class OpenPlannedTerminationGamingSessionCommand : IRequest<GamingSession>
    {
        /// <summary>
        /// Total minutes including the free minutes from SessionSettingsOptions; when set it must
        /// be above FreeMinutes and at most 1440.
        /// </summary>
        public int? LengthMinutes { get; set; }
    }

    public class OpenPlannedTerminationGamingSessionCommandHandler
        : IRequestHandler<OpenPlannedTerminationGamingSessionCommand, GamingSession>
    {
        private readonly CurrentUser _user;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IMediator _mediator;
        private readonly IOptions<SessionSettingsOptions> _sessionSettingsOptions;

        public OpenPlannedTerminationGamingSessionCommandHandler(CurrentUser user,
            IUnitOfWork unitOfWork,
            IMediator mediator,
            IOptions<SessionSettingsOptions> sessionSettingsOptions)
        {
            _user = user;
            _unitOfWork = unitOfWork;
            _mediator = mediator;
            _sessionSettingsOptions = sessionSettingsOptions;
        }

        private GamerRepository gamerRepository => _unitOfWork.GetRepository<GamerRepository>();

        private GamingSessionRepository gamingSessionRepository =>
            _unitOfWork.GetRepository<GamingSessionRepository>();

        private SessionSettingsOptions sessionSettings => _sessionSettingsOptions.Value;

        /// <summary>
        /// Validation and lookups run before the transaction, so a thrown exception leaves the
        /// session unchanged.
        /// </summary>
        public async Task<GamingSession> Handle(OpenPlannedTerminationGamingSessionCommand request,
            CancellationToken cancellationToken)
        {
            var freeMinutes = sessionSettings.FreeMinutes;
            var gamer = await gamerRepository.GetGamerByFirebaseIdAsync(_user.Id, cancellationToken)
                        ?? throw new GamerNotFoundException();

            switch (request.LengthMinutes)
            {
                // 1440 minutes is 24 hours; a null value matches neither case and passes.
                case > 1440:
                    throw new MaximumGamingSessionLengthExceededException();
                // With FreeMinutes 15, any request of 15 or less is rejected, so the paid part is
                // at least one minute.
                case not null when request.LengthMinutes < freeMinutes + 1:
                    throw new MinimumGamingSessionLengthExceededException();
            }

            var gamingSession = await gamingSessionRepository.GetGamingSessionByGamerIdAsync(gamer!.Id,
                                    cancellationToken)
                                ?? throw new NoOpenedGamingSessionException();

            // Starts from the credit cap and switches to the gamer's limit only if the request
            // fits within it.
            var terminationReason = TerminationReason.NOT_ENOUGH_CREDIT;
            // The cast truncates. For example, credit 10 at 20 per hour gives 10 * 60 / 20 = 30
            // paid minutes.
            var maximumLengthPaidMinutes = (int)(gamer.Credit * 60 / gamingSession.CreditPricePerHour);
            DateTime? plannetTermination = null;

            // With 30 affordable minutes and FreeMinutes 15, a request of 40 fits (40 <= 45) and
            // stores 25 paid minutes; a request of 50 keeps the credit cap of 30.
            if (request.LengthMinutes != null && request.LengthMinutes <= maximumLengthPaidMinutes + freeMinutes)
            {
                terminationReason = TerminationReason.LIMIT_SET_BY_GAMER;
                maximumLengthPaidMinutes = request.LengthMinutes.Value - freeMinutes;
            }

            // Only an active session gets an end time; otherwise PlannedTermination is cleared to
            // null. It also stays null if Started is null.
            if (gamingSession.State == Domain.Enums.GamingSessionState.ACTIVE)
            {
                plannetTermination =
                    gamingSession.Started?.AddMinutes(maximumLengthPaidMinutes + freeMinutes).RoundToMinutes();
            }

            return await _unitOfWork.ExecuteInTransactionAsync(async () =>
            {
                gamingSession.TerminationReason = terminationReason;
                gamingSession.PlannedTermination = plannetTermination;
                gamingSession.MaximumLengthPaidMinutes = maximumLengthPaidMinutes;
                gamingSession.LastUpdate = DateTime.UtcNow;

                // The event is published only after the save succeeds, still inside the
                // transaction callback.
                await _unitOfWork.SaveChangesAsync(cancellationToken);
                await _mediator.Publish(
                    new UpdateGamingSessionLengthEvent(gamer.Id, gamingSession.Id, gamingSession.GamingRig.Id,
                        gamingSession.GamingRig.GamingPCId, request.LengthMinutes), cancellationToken);

                return gamingSession;
            }, cancellationToken);
        }
    }
}
