/*
 * Moves a machine's listing to PENDING when the hoster submits it for review. Only PREPARING or
 * APPROVED listings may move, so an approved listing can be submitted again; any other state
 * throws with the current and target states. Readiness is fetched through
 * GetGamingPCReadinessCommand, and a false CanSubmit throws before anything is changed. The new
 * state and a log entry naming the previous state and any acknowledged problems are saved in one
 * transaction.
 */
namespace JalnoNia.Web.Service.Commands;

using System.Collections.Generic;
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;

public class SubmitGamingPCForReviewCommand : IRequest<GamingPC>
{
    public SubmitGamingPCForReviewCommand(string gamingPCId)
    {
        GamingPCId = gamingPCId;
        // Starts empty, so a request built without an initializer logs the plain acknowledgement
        // text.
        KnownProblems = Array.Empty<string>();
    }

    public string GamingPCId { get; }

    /// <summary>
    /// Problems the hoster acknowledged when submitting, recorded with the transition.
    /// </summary>
    public IReadOnlyList<string> KnownProblems { get; init; }
}

public class SubmitGamingPCForReviewCommandHandler(IMediator mediator, IUnitOfWork unitOfWork)
    : IRequestHandler<SubmitGamingPCForReviewCommand, GamingPC>
{
    private GamingPCRepository gamingPcRepository => unitOfWork.GetRepository<GamingPCRepository>();

    public async Task<GamingPC> Handle(SubmitGamingPCForReviewCommand request, CancellationToken cancellationToken)
    {
        var gamingPC = await gamingPcRepository.FindAsync(request.GamingPCId, false, cancellationToken)
                   ?? throw new GamingPCNotFoundException();

        if (gamingPC.ListingState is not (GamingPCListingState.PREPARING or GamingPCListingState.APPROVED))
        {
            throw new InvalidListingStateTransitionException(gamingPC.ListingState.ToString(), GamingPCListingState.PENDING.ToString());
        }

        var readiness = await mediator.Send(new GetGamingPCReadinessCommand(gamingPC.Id), cancellationToken);

        if (!readiness.CanSubmit)
        {
            throw new GamingPCNotReadyForReviewException();
        }

        // Captured before the overwrite so the log can name the state it left.
        var previous = gamingPC.ListingState;
        gamingPC.ListingState = GamingPCListingState.PENDING;
        gamingPC.LastUpdate = DateTime.UtcNow;

        return await unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            gamingPcRepository.Update(gamingPC, cancellationToken);

            // Example: problems "fan noise" and "no Wi-Fi" on a PREPARING machine give "Listing
            // state PREPARING -> PENDING (submitted for review by the hoster, who acknowledged
            // these problems: fan noise, no Wi-Fi)."
            var acknowledgement = request.KnownProblems.Count > 0
                ? $" (submitted for review by the hoster, who acknowledged these problems: {string.Join(", ", request.KnownProblems)})"
                : " (submitted for review by the hoster)";

            await gamingPcRepository.AddEventLogAsync(new EventLog
            {
                Severity = EventLogSeverity.INFO,
                GamingPCId = gamingPC.Id,
                Description = $"Listing state {previous} -> {GamingPCListingState.PENDING}{acknowledgement}.",
                Created = DateTime.UtcNow
            }, cancellationToken);

            await unitOfWork.SaveChangesAsync(cancellationToken);
            return gamingPC;
        }, cancellationToken);
    }
}
