/*
 * Lets a hoster take an approved machine off the market or put it back, and logs each change.
 * Asking for the current value returns the machine unchanged. A pause is refused unless the
 * listing is APPROVED, while ending a pause has no listing check. The rig id is read beforehand,
 * then the rig is read again inside the transaction. The flag update, an optional
 * InitialResetGamingRigCommand and the event log all run in that transaction. A missing rig, or a
 * rig outside INACTIVE and AVAILABLE, skips the reset chain.
 */
namespace JalnoNia.Web.Service.Commands;

using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;

public class SetGamingPCPausedByHosterCommand : IRequest<GamingPC>
{
    public SetGamingPCPausedByHosterCommand(string gamingPCId, bool paused)
    {
        GamingPCId = gamingPCId;
        Paused = paused;
    }

    public string GamingPCId { get; }

    /// <summary>True to take the machine off the market, false to put it back.</summary>
    public bool Paused { get; }
}

public class SetGamingPCPausedByHosterCommandHandler(IUnitOfWork unitOfWork, IMediator mediator)
    : IRequestHandler<SetGamingPCPausedByHosterCommand, GamingPC>
{
    private GamingPCRepository gamingPcRepository => unitOfWork.GetRepository<GamingPCRepository>();
    private GamingRigRepository gamingRigRepository => unitOfWork.GetRepository<GamingRigRepository>();
    /// <summary>
    /// Rig states counted as parked between runs.
    /// </summary>
    private static readonly GamingRigState[] Idle = [GamingRigState.INACTIVE, GamingRigState.AVAILABLE];

    public async Task<GamingPC> Handle(SetGamingPCPausedByHosterCommand request, CancellationToken cancellationToken)
    {
        var gamingPC = await gamingPcRepository.FindAsync(request.GamingPCId, false, cancellationToken)
                       ?? throw new GamingPCNotFoundException();

        if (gamingPC.PausedByHoster == request.Paused)
        {
            return gamingPC;
        }

        if (request.Paused && gamingPC.ListingState != GamingPCListingState.APPROVED)
        {
            throw new GamingPCNotPausableException(gamingPC.ListingState.ToString());
        }

        // Null when the machine has no rig; the transaction then runs with a null rig, and the log
        // carries no rig id.
        var rigId = (await gamingRigRepository.FindByGamingPcIdAsync(gamingPC.Id, cancellationToken))?.Id;

        // The rig is read again inside the transaction, locking its row.
        return await unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            var rig = rigId == null ? null : await gamingRigRepository.GetForUpdateAsync(rigId, cancellationToken);

            // Ending the pause on an approved machine while its rig is parked between runs starts the reset chain.
            var startResetChain = !request.Paused && gamingPC.ListingState == GamingPCListingState.APPROVED
                                  && rig != null && Idle.Contains(rig.State);

            gamingPC.PausedByHoster = request.Paused;
            gamingPC.LastUpdate = DateTime.UtcNow;
            gamingPcRepository.Update(gamingPC, cancellationToken);

            if (startResetChain)
            {
                // The null-forgiving operator is backed by the rig != null test in
                // startResetChain. The description below reads rig.State after this call.
                await mediator.Send(new InitialResetGamingRigCommand(rig!, RigRecovery.AgentReset), cancellationToken);
            }

            // Example: ending the pause on an APPROVED machine whose rig is AVAILABLE gives the
            // reset-chain message. Ending it on a machine in any other listing state gives the
            // plain message.
            var description = !request.Paused
                ? startResetChain
                    ? $"Pause ended by the hoster, rig was {rig?.State}: starting the reset chain, offered again once maintenance finishes."
                    : $"Pause ended by the hoster, rig was {rig?.State}."
                : $"Paused by the hoster, rig was {rig?.State}: no longer offered.";

            await gamingPcRepository.AddEventLogAsync(new EventLog
            {
                Severity = EventLogSeverity.INFO,
                GamingPCId = gamingPC.Id,
                GamingRigId = rig?.Id,
                Description = description,
                Created = DateTime.UtcNow
            }, cancellationToken);

            // One save inside the transaction persists the flag change and the log entry together.
            await unitOfWork.SaveChangesAsync(cancellationToken);
            return gamingPC;
        }, cancellationToken);
    }
}
