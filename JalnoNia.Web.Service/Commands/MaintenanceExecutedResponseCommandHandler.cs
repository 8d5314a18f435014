/*
 * Applies an agent's report that maintenance on a gaming PC has ended. The handler loads the PC
 * and its rigs, then, inside one unit-of-work transaction call, forwards each reported VM that
 * matches a rig to a MaintenanceExecutedGamingRigCommand, sets the PC's state from the overall
 * outcome, adds an event log and saves. The rig sub-commands run before the PC update and the save
 * in that same callback.
 */
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia._Common.Exceptions;
using MediatR;

namespace JalnoNia.Web.Service.Commands
{
public class MaintenanceExecutedResponseCommandHandler : IRequestHandler<MaintenanceExecutedResponseCommand>
{
    private readonly IMediator mediator;
    private readonly IUnitOfWork unitOfWork;

    /// <summary>
    /// Creates an instance of MaintenanceExecutedResponseCommandHandler.
    /// </summary>
    /// <param name="unitOfWork">The unit of work.</param>
    /// <param name="mediator">The Mediator instance.</param>
    public MaintenanceExecutedResponseCommandHandler(
        IUnitOfWork unitOfWork,
        IMediator mediator)
    {
        this.unitOfWork = unitOfWork;
        this.mediator = mediator;
    }

    /// <summary>
    /// Resolved from the unit of work on every access instead of being cached in a field.
    /// </summary>
    private GamingRigRepository gamingRigRepository =>
        unitOfWork.GetRepository<GamingRigRepository>();

    private GamingPCRepository gamingPCRepository =>
        unitOfWork.GetRepository<GamingPCRepository>();

    /// <inheritdoc/>
    public async Task Handle(
        MaintenanceExecutedResponseCommand request,
        CancellationToken cancellationToken)
    {
        // The result's HostId is used as the gaming PC id; an unknown id throws
        // GamingPCNotFoundException before the transaction starts, so nothing is changed.
        var gamingPc = await gamingPCRepository.GetForUpdateAsync(request.Result.HostId, cancellationToken)
            ?? throw new GamingPCNotFoundException();

        var gamingRigs = await gamingRigRepository.GetForUpdateByGamingPcIdAsync(gamingPc.Id, cancellationToken)
            ?? throw new GamingRigNotFoundException();

        await unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            // A reported VM with no rig of the same VM name is skipped without error, and rigs
            // missing from the report get no sub-command.
            foreach (var vm in request.Result.VMList)
            {
                var gamingRig = gamingRigs.FirstOrDefault(f => f.VmName == vm.VMName);
                if (gamingRig != null)
                {
                    // This sends for each rig to update the gaming rig state and other properties.
                    await mediator.Send(new MaintenanceExecutedGamingRigCommand(gamingRig, gamingPc, vm), cancellationToken);
                }
            }

            GamingPCState pcState;
            string description;

            // Outcome rule: overall success gives AVAILABLE; otherwise AVAILABLE still applies if
            // at least one entry has Action "VMCreated" and succeeded. For example, Success false
            // with one such entry gives the partial-failure text. With none, the state is
            // MAINTENANCE_FAILED.
            if (request.Result.Success)
            {
                pcState = GamingPCState.AVAILABLE;
                description = $"The maintenance of the gaming PC finished successfully.";
            }
            else if (request.Result.VMList.Any(a => a != null && a.Action == "VMCreated" && a.Success))
            {
                pcState = GamingPCState.AVAILABLE;
                description = $"The maintenance of the gaming PC finished but some VMs failed to be created.";
            }
            else
            {
                pcState = GamingPCState.MAINTENANCE_FAILED;
                description = $"The maintenance of the gaming PC failed.";
            }

            gamingPc.State = pcState;
            gamingPc.LastUpdate = DateTime.UtcNow;

            var repository = gamingPCRepository;

            // Severity is INFO in all three outcomes; the error text becomes a single "error"
            // metadata entry only when it is not null or whitespace, otherwise Metadata is an
            // empty list.
            var eventLog = new EventLog
            {
                Severity = EventLogSeverity.INFO,
                Created = DateTime.UtcNow,
                Description = description,
                GamingPCId = gamingPc.Id,
                Metadata = !string.IsNullOrWhiteSpace(request.Result.Error)
                    ? new List<Metadata>(1) { new Metadata { Key = "error", Value = request.Result.Error! } }
                    : new List<Metadata>()
            };

            await repository.AddEventLogAsync(eventLog, cancellationToken);

            // Saving comes after every rig sub-command has been awaited and the log has been
            // added, still inside the transaction callback.
            await unitOfWork.SaveChangesAsync(cancellationToken);
        }, cancellationToken);
    }
}
}
