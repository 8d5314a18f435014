/*
 * Turns one offer block of a gaming PC on or off: the hoster pause, the manager pause or, for any
 * other reason, the maintenance hold. Inside ExecuteInTransactionAsync it loads the machine,
 * rejects deleted or ineligible requests, flips the flag and logs the change in words built from
 * the prior state. A maintenance change that needs a restart is only noted in a local and sent as
 * InitialResetRigCommand after the transaction. Lifting the last pause instead goes through
 * ReturnGamingPCToOfferCommand inside it.
 */
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Service.Commands.BareMetal;
using JalnoNia.Web.Service.Subscribers;

namespace JalnoNia.Web.Service.Commands;

using System.Threading;
using System.Threading.Tasks;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia._Common;
using JalnoNia._Common.Exceptions;
using MediatR;

public class SetGamingPCPauseCommand : IRequest<GamingPC>
{
    public string GamingPCId { get; }

    public GamingPCPauseReason By { get; }

    public bool Paused { get; }

    public SetGamingPCPauseCommand(string gamingPCId, GamingPCPauseReason by, bool paused)
    {
        GamingPCId = gamingPCId;
        By = by;
        Paused = paused;
    }
}

public class SetGamingPCPauseCommandHandler : IRequestHandler<SetGamingPCPauseCommand, GamingPC>
{
    // From these a maintenance hold restarts the machine right away.
    private static readonly GamingPCState[] Idle = [GamingPCState.AVAILABLE];

    // A maintenance hold can only be put on a machine in one of these states.
    private static readonly GamingPCState[] Holdable = [GamingPCState.AVAILABLE, GamingPCState.ACTIVE];

    private CurrentUser _user;

    private IUnitOfWork _unitOfWork;

    private IMediator _mediator;

    public SetGamingPCPauseCommandHandler(CurrentUser user, IUnitOfWork unitOfWork, IMediator mediator)
    {
        _user = user;
        _unitOfWork = unitOfWork;
        _mediator = mediator;
    }

    private GamingPCRepository gamingPCRepository => _unitOfWork.GetRepository<GamingPCRepository>();

    public async Task<GamingPC> Handle(SetGamingPCPauseCommand request, CancellationToken cancellationToken)
    {
        // Every reason except HOSTER counts as a manager action, MAINTENANCE included, so hold
        // changes are logged as "a manager" with the current user's name.
        var byManager = request.By is not GamingPCPauseReason.HOSTER;
        var who = byManager ? "a manager" : "the hoster";

        // Set inside the transaction when the machine is to be restarted into maintenance after it commits.
        GamingPC? restart = null;

        var result = await _unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            var gamingPC = await gamingPCRepository.GetForUpdateAsync(request.GamingPCId, cancellationToken)
                ?? throw new GamingPCNotFoundException();

            if (gamingPC.IsDeleted)
                throw new RigIsDeletedException();

            // Asking for the value the flag already has is a no-op: the machine comes back
            // unchanged and nothing is logged.
            if (IsSet(gamingPC, request.By) == request.Paused)
                return gamingPC;

            // Only an APPROVED listing can be paused by the hoster; the listing state goes into
            // the exception.
            if (request.Paused && request.By == GamingPCPauseReason.HOSTER && gamingPC.ListingState is not GamingPCListingState.APPROVED)
                throw new GamingPCNotPausableException(gamingPC.ListingState.ToString());

            if (request.Paused && request.By == GamingPCPauseReason.MAINTENANCE && !Holdable.Contains(gamingPC.State))
                throw new MaintenanceHoldNotApplicableException(gamingPC.State.ToString());

            // A manager puts a price on a machine waiting for approval before enabling it.
            if (!request.Paused && request.By == GamingPCPauseReason.MANAGER
                && gamingPC.ListingState is GamingPCListingState.PENDING && gamingPC.CreditPricePerHour is null)
                throw new SetCreditPriceFirstException();

            // Captured before any change so the log text and Hold work from the state the request
            // found.
            var stateBefore = gamingPC.State;

            Set(gamingPC, request.By, request.Paused);
            gamingPC.LastUpdate = DateTime.UtcNow;

            string description;
            // Branches in order: maintenance changes go to Hold; a pause picks its text by whether
            // a gaming session is running; lifting a pause while gamingPC.IsPaused is still true
            // names the remaining blocks through Describe; otherwise ReturnGamingPCToOfferCommand
            // is asked, and its true answer means the reset chain was started.
            if (request.By is GamingPCPauseReason.MAINTENANCE)
                description = Hold(gamingPC, stateBefore, request.Paused, ref restart);
            else if (request.Paused)
                description = stateBefore == GamingPCState.GAMING_SESSION
                    ? $"Paused by {who} during a gaming session: the session carries on, the machine is not offered after it."
                    : $"Paused by {who}, rig was {stateBefore}: no longer offered.";
            else if (gamingPC.IsPaused)
                description = $"Pause ended by {who}, rig was {stateBefore}: still {Describe(gamingPC)}.";
            else if (await _mediator.Send(new ReturnGamingPCToOfferCommand(gamingPC), cancellationToken))
                description = $"Pause ended by {who}, rig was {stateBefore}: starting the reset chain, offered again once maintenance finishes.";
            else
                description = $"Pause ended by {who}, rig was {stateBefore}.";

            await gamingPCRepository.AddEventLogAsync(new EventLog
            {
                Severity = EventLogSeverity.INFO,
                GamingPCId = gamingPC.Id,
                Description = description,
                ManagerFullName = byManager ? _user.Name : null,
                Created = DateTime.UtcNow
            }, cancellationToken);

            return gamingPC;
        }, cancellationToken);

        // The restart chosen by Hold is sent only after ExecuteInTransactionAsync has returned,
        // then saved with a separate SaveChangesAsync, so the reset is requested once the
        // transactional work is done.
        if (restart is not null)
        {
            await _mediator.Send(new InitialResetRigCommand(restart, RigRecovery.AgentReset), cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }

        return result;
    }

    /// <summary>
    /// Entry or exit of a maintenance hold, with the restart it calls for (if any): an idle machine is
    /// restarted into maintenance when the hold goes on, an idle or offline one is restarted when it
    /// comes off; otherwise the hold waits for the end of the session or the maintenance under way.
    /// </summary>
    private string Hold(GamingPC gamingPC, GamingPCState stateBefore, bool entering, ref GamingPC? restart)
    {
        // Entering has passed the Holdable check, so stateBefore here is AVAILABLE or ACTIVE:
        // AVAILABLE restarts now, ACTIVE gets the "under way" text.
        if (entering)
        {
            if (Idle.Contains(stateBefore))
            {
                restart = gamingPC;
                return $"Maintenance hold on, rig was {stateBefore}: restarting into maintenance now.";
            }

            return stateBefore == GamingPCState.GAMING_SESSION
                ? "Maintenance hold on during a gaming session: the session carries on, the hold applies at the maintenance after it."
                : $"Maintenance hold on, rig was {stateBefore}: applies at the maintenance under way.";
        }

        // Leaving restarts an ACTIVE or AVAILABLE machine; for example, lifting the hold on an
        // ACTIVE machine that the hoster still pauses gives "...still paused by the hoster." Any
        // other state is left to finish what it is doing.
        if (stateBefore == GamingPCState.ACTIVE || Idle.Contains(stateBefore))
        {
            restart = gamingPC;

            return gamingPC.IsPaused
                ? $"Maintenance hold off, rig was {stateBefore}: restarting so maintenance can freeze it; still {Describe(gamingPC)}."
                : $"Maintenance hold off, rig was {stateBefore}: restarting, offered again once maintenance finishes.";
        }

        return $"Maintenance hold off, rig was {stateBefore}: the maintenance under way finishes normally.";
    }

    /// <summary>
    /// Any reason other than HOSTER or MANAGER maps to MaintenanceHold here and in Set; the two
    /// switches must match, or the no-op check in Handle would compare a different flag from the
    /// one written.
    /// </summary>
    private static bool IsSet(GamingPC gamingPC, GamingPCPauseReason reason) => reason switch
    {
        GamingPCPauseReason.HOSTER => gamingPC.PausedByHoster,
        GamingPCPauseReason.MANAGER => gamingPC.PausedByManager,
        _ => gamingPC.MaintenanceHold
    };

    private static void Set(GamingPC gamingPC, GamingPCPauseReason reason, bool value)
    {
        switch (reason)
        {
            case GamingPCPauseReason.HOSTER: gamingPC.PausedByHoster = value; break;
            case GamingPCPauseReason.MANAGER: gamingPC.PausedByManager = value; break;
            default: gamingPC.MaintenanceHold = value; break;
        }
    }

    /// <summary>
    /// What still holds the machine's offer, in the words of the logs. Called after the state change.
    /// </summary>
    private static string Describe(GamingPC gamingPC)
    {
        // A hoster pause plus a maintenance hold gives "paused by the hoster and held in
        // maintenance"; no flag set gives "nobody".
        var reasons = new List<string>();
        if (gamingPC.PausedByHoster) reasons.Add("paused by the hoster");
        if (gamingPC.PausedByManager) reasons.Add("paused by a manager");
        if (gamingPC.MaintenanceHold) reasons.Add("held in maintenance");

        return reasons.Count > 0 ? string.Join(" and ", reasons) : "nobody";
    }
}
