/*
 * Turns a machine's maintenance hold on or off, logs the change under the acting manager's name,
 * and can start the rig's reset chain at once. The machine and its rig are loaded first, and
 * either one missing throws. The flag update and its event log are saved inside one transaction.
 * Only after that call returns is InitialResetGamingRigCommand sent, and a second SaveChangesAsync
 * follows it.
 */
using JalnoNia._Common;
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

public class SetGamingPCMaintenanceHoldCommandHandler(CurrentUser user, IUnitOfWork unitOfWork, IMediator mediator)
    : IRequestHandler<SetGamingPCMaintenanceHoldCommand, GamingPC>
{
    private GamingPCRepository gamingPcRepository => unitOfWork.GetRepository<GamingPCRepository>();
    private GamingRigRepository gamingRigRepository => unitOfWork.GetRepository<GamingRigRepository>();

    /// <summary>
    /// Rig states in which a hold may be switched on: INACTIVE, AVAILABLE and RESETTING.
    /// </summary>
    private static readonly GamingRigState[] Holdable =
        [GamingRigState.INACTIVE, GamingRigState.AVAILABLE, GamingRigState.AVAILABLE, GamingRigState.RESETTING];

    /// <summary>
    /// Rig states between chains; when enabling, only these start the chain.
    /// </summary>
    private static readonly GamingRigState[] Idle = [GamingRigState.INACTIVE, GamingRigState.AVAILABLE];

    public async Task<GamingPC> Handle(SetGamingPCMaintenanceHoldCommand request, CancellationToken cancellationToken)
    {
        var gamingPC = await gamingPcRepository.FindAsync(request.Id, false, cancellationToken)
                       ?? throw new GamingPCNotFoundException();
        var rig = await gamingRigRepository.FindByGamingPcIdAsync(gamingPC.Id, cancellationToken)
                  ?? throw new GamingRigNotFoundException();

        // Only enabling is checked; a release is accepted from any rig state.
        if (request.Enabled && !Holdable.Contains(rig.State))
        {
            throw new MaintenanceHoldNotApplicableException(rig.State.ToString());
        }

        // The reset chain starts only when asked to apply now: on enabling, for a rig parked between chains;
        // on releasing, for a rig held in its maintenance reset.
        var startResetChain = request.ApplyNow && (request.Enabled ? Idle.Contains(rig.State) : gamingPC.MaintenanceHold && rig.State == GamingRigState.RESETTING);

        // Returns without writing when the flag already matches and no chain is due. For example,
        // a repeat enable with ApplyNow false changes nothing. A repeat enable with ApplyNow true
        // on an AVAILABLE rig still goes on and restarts the chain.
        if (gamingPC.MaintenanceHold == request.Enabled && !startResetChain)
        {
            return gamingPC;
        }

        gamingPC.MaintenanceHold = request.Enabled;
        gamingPC.LastUpdate = DateTime.UtcNow;

        // Example: a release with ApplyNow false while the rig is RESETTING picks the message
        // saying the rig moves on once it is restarted.
        var description = request.Enabled
            ? startResetChain
                ? $"Maintenance hold on, rig was {rig.State}: starting the reset chain now."
                : $"Maintenance hold on, rig was {rig.State}: applies at its next maintenance."
            : startResetChain
                ? $"Maintenance hold off, rig was {rig.State}: restarting so maintenance can finish."
                : rig.State == GamingRigState.RESETTING
                    ? $"Maintenance hold off, rig was {rig.State}: it moves on once it is restarted."
                    : $"Maintenance hold off, rig was {rig.State}.";

        await unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            gamingPcRepository.Update(gamingPC, cancellationToken);
            await gamingPcRepository.AddEventLogAsync(new EventLog
            {
                Severity = EventLogSeverity.INFO,
                GamingPCId = gamingPC.Id,
                GamingRigId = rig.Id,
                Description = description,
                ManagerFullName = user.Name,
                Created = DateTime.UtcNow
            }, cancellationToken);

            await unitOfWork.SaveChangesAsync(cancellationToken);
            return gamingPC;
        }, cancellationToken);

        // Runs after the transaction call has returned, so the reset's changes are persisted by
        // their own save rather than with the hold change.
        if (startResetChain)
        {
            await mediator.Send(new InitialResetGamingRigCommand(rig, RigRecovery.AgentReset), cancellationToken);
            await unitOfWork.SaveChangesAsync(cancellationToken);
        }

        return gamingPC;
    }
}
