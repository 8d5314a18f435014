/*
 * Changes a gaming PC's listing state on an operator's request and, when a PC becomes approved,
 * starts the go-live reset of its rig. The command carries the PC id, which is set separately
 * through SetGamingPCId, plus the target state and an optional note. Handle checks the transition
 * against two fixed state lists and writes the change and an event log in one transaction. It then
 * runs the rig follow-up afterwards with its own save.
 */
using JalnoNia._Common;
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

public class SetGamingPCListingStateCommand : IRequest<GamingPC>
{
    /// <summary>
    /// Can only be set through SetGamingPCId.
    /// </summary>
    public string? Id { get; private set; }

    public GamingPCListingState ListingState { get; set; }

    /// <summary>
    /// Null means no note. When the state changes, a null note still overwrites and clears the
    /// stored note.
    /// </summary>
    public string? ListingNote { get; set; }

    public void SetGamingPCId(string id) => Id = id;
}

public class SetGamingPCListingStateCommandHandler : IRequestHandler<SetGamingPCListingStateCommand, GamingPC>
{
    public SetGamingPCListingStateCommandHandler(CurrentUser user, IUnitOfWork unitOfWork, IMediator mediator)
    {
        this.user = user;
        this.unitOfWork = unitOfWork;
        this.mediator = mediator;
    }

    #region properties

    private CurrentUser user { get; }
    private IUnitOfWork unitOfWork { get; }
    private IMediator mediator { get; }
    private GamingPCRepository gamingPcRepository => unitOfWork.GetRepository<GamingPCRepository>();
    private GamingRigRepository gamingRigRepository => unitOfWork.GetRepository<GamingRigRepository>();

    /// <summary>
    /// Only these two targets can be requested.
    /// </summary>
    private static readonly GamingPCListingState[] Settable =
    [
        GamingPCListingState.APPROVED,
        GamingPCListingState.DISABLED,
    ];

    /// <summary>
    /// A PC in either of these states cannot be moved by this command at all.
    /// </summary>
    private static readonly GamingPCListingState[] Locked =
    [
        GamingPCListingState.PREPARING,
        GamingPCListingState.BANNED,
    ];

    #endregion properties

    public async Task<GamingPC> Handle(SetGamingPCListingStateCommand request, CancellationToken cancellationToken)
    {
        var gamingPC = await gamingPcRepository.FindAsync(request.Id, cancellationToken: cancellationToken)
                       ?? throw new GamingPCNotFoundException();

        // Example: a PREPARING PC asked to become APPROVED throws, and so does a DISABLED PC asked
        // to become BANNED; a DISABLED PC asked to become APPROVED passes.
        if (Locked.Contains(gamingPC.ListingState) || !Settable.Contains(request.ListingState))
            throw new InvalidListingStateTransitionException(gamingPC.ListingState.ToString(),
                request.ListingState.ToString());

        // Captured before the change for the log text and for the approval check after the
        // transaction.
        var previous = gamingPC.ListingState;

        // Same target + no note to change → no-op (idempotent).
        if (previous == request.ListingState && request.ListingNote is null)
            return gamingPC;

        // A same-state request that carries a note reaches here and only replaces the note; an
        // empty-string note counts as carrying one.
        gamingPC.ListingState = request.ListingState;
        gamingPC.ListingNote = request.ListingNote;
        gamingPC.LastUpdate = DateTime.UtcNow;

        // The PC the transaction returns is discarded; the method returns the same instance at the
        // end.
        await unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            gamingPcRepository.Update(gamingPC, cancellationToken);
            // The note is appended to the description only when it has non-whitespace text.
            await gamingPcRepository.AddEventLogAsync(new EventLog
            {
                Severity = EventLogSeverity.INFO,
                GamingPCId = gamingPC.Id,
                Description = string.IsNullOrWhiteSpace(request.ListingNote)
                    ? $"Listing state {previous} -> {request.ListingState}."
                    : $"Listing state {previous} -> {request.ListingState}. Note: {request.ListingNote}",
                ManagerFullName = user.Name,
                Created = DateTime.UtcNow,
            }, cancellationToken);
            await unitOfWork.SaveChangesAsync(cancellationToken);
            return gamingPC;
        }, cancellationToken);

        // When the listing is turned back on, a rig still pending setup starts its initial go-live reset.
        if (request.ListingState == GamingPCListingState.APPROVED &&
            previous != GamingPCListingState.APPROVED)
        {
            // Runs after the transaction has committed, so a failure here leaves the new listing
            // state saved with no rig reset logged.
            var gamingRig = await gamingRigRepository.FindByGamingPcIdAsync(gamingPC.Id, cancellationToken);
            // The property pattern also skips a null rig, so a PC without a rig just returns.
            if (gamingRig is { State: GamingRigState.INITIALIZING })
            {
                await mediator.Send(new InitialResetGamingRigCommand(gamingRig, RigRecovery.AgentReset),
                    cancellationToken);

                await gamingRigRepository.AddEventLogAsync(new EventLog
                {
                    Severity = EventLogSeverity.INFO,
                    GamingPCId = gamingPC.Id,
                    GamingRigId = gamingRig.Id,
                    Description = "Machine approved: starting the go-live reset (maintenance, game install, UWF).",
                    ManagerFullName = user.Name,
                    Created = DateTime.UtcNow,
                }, cancellationToken);
                // A separate save for the rig log, since this block is outside the earlier
                // transaction.
                await unitOfWork.SaveChangesAsync(cancellationToken);
            }
        }

        return gamingPC;
    }
}
