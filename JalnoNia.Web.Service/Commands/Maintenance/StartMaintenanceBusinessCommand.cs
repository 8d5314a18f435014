/*
 * Starts or schedules maintenance of a gaming PC found by the request's host id. The handler loads
 * the PC and its gaming rigs, and decides from the rig states and the urgent flag whether
 * maintenance can begin now. Then, inside one unit-of-work transaction, it sets the PC state and
 * writes event logs. On urgent requests it terminates running sessions. Finally it either moves
 * rigs to stopping or hands the PC and rigs to the initial-maintenance command.
 */
using JalnoNia._Common.BusinessRequests;
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;

namespace JalnoNia.Web.Service.Commands.Maintenance;

/// <summary>
/// MediatR request carrying the maintenance request; the handler reads its HostId and its boolean
/// Urgent flag.
/// </summary>
public class StartMaintenanceBusinessCommand : IRequest
{
    public StartMaintenanceBusinessCommand(MaintenanceRequest request)
    {
        Request = request;
    }

    public MaintenanceRequest Request { get; }
}

public class StartMaintenanceBusinessCommandHandler : IRequestHandler<StartMaintenanceBusinessCommand>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMediator _mediator;

    public StartMaintenanceBusinessCommandHandler(
        IUnitOfWork unitOfWork,
        IMediator mediator
    )
    {
        _unitOfWork = unitOfWork;
        _mediator = mediator;
    }

    /// <summary>
    /// Each repository property asks the unit of work again on every access rather than keeping an
    /// instance.
    /// </summary>
    private GamingPCRepository gamingPcRepository =>
        _unitOfWork.GetRepository<GamingPCRepository>();

    private GamingRigRepository gamingRigRepository =>
        _unitOfWork.GetRepository<GamingRigRepository>();

    private EventLogRepository eventLogRepository =>
        _unitOfWork.GetRepository<EventLogRepository>();

    private GamingSessionRepository gamingSessionRepository =>
        _unitOfWork.GetRepository<GamingSessionRepository>();

    public async Task Handle(StartMaintenanceBusinessCommand command, CancellationToken cancellationToken)
    {
        // Obtain gaming PC
        var gamingPc = await gamingPcRepository.FindAsync(command.Request.HostId, false, cancellationToken)
                       ?? throw new GamingPCNotFoundException();

        // A PC that the lookup found but that is marked deleted is still rejected.
        if (gamingPc.IsDeleted)
        {
            throw new GamingPCIsDeletedException();
        }

        // Starts true and is cleared by the two checks below. It chooses IN_MAINTENANCE or
        // WAITING_FOR_MAINTENANCE_START, and decides whether rigs are stopped or passed to the
        // initial-maintenance command.
        var startMaintenance = true;

        // Rigs are loaded before the transaction begins; the same instances are changed and passed
        // on inside it.
        var gamingRigs =
            await gamingRigRepository.GetForUpdateByGamingPcIdAsync(gamingPc.Id, cancellationToken);

        // Check if some rigs are in incomplete state
        if (gamingRigs.Any(e => e.State is GamingRigState.VM_CREATE_FAILED or GamingRigState.ERROR or GamingRigState.VM_DELETE_FAILED))
        {
            startMaintenance = false;
        }

        // If maintenance can be started immediately check if some rigs are running a session
        if (startMaintenance && !command.Request.Urgent)
        {
            // Only non-urgent requests wait for running sessions; an urgent one keeps
            // startMaintenance true here and ends those sessions in the loop. A rig in a failed or
            // error state still blocks an immediate start even when urgent.
            if (gamingRigs.Any(e => e.State == GamingRigState.GAMING_SESSION))
            {
                startMaintenance = false;
            }
        }

        await _unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            var log = new EventLog
            {
                Severity = EventLogSeverity.INFO,
                GamingPCId = gamingPc.Id,
                Created = DateTime.UtcNow,
            };

            if (startMaintenance)
            {
                gamingPc.State = GamingPCState.IN_MAINTENANCE;
                log.Description = "The maintenance of the gaming PC started.";
            }
            else
            {
                gamingPc.State = GamingPCState.WAITING_FOR_MAINTENANCE_START;
                log.Description = "The maintenance of the gaming PC is planned until all gaming sessions are terminated and all action on gaming rigs are finished.";
            }

            gamingPc.LastUpdate = DateTime.UtcNow;
            await eventLogRepository.AddAsync(log, cancellationToken);

            // Terminate sessions when immediately maintenance started
            foreach (var gamingRig in gamingRigs)
            {
                // Example: an urgent request with one rig in GAMING_SESSION and one INACTIVE
                // starts maintenance now. The session is logged and terminated, and the INACTIVE
                // rig is left alone because the check below needs a deferred start.
                if (gamingRig.State == GamingRigState.GAMING_SESSION && command.Request.Urgent)
                {
                    var ongoingSession = await gamingSessionRepository.GetForUpdateByGamingRigIdAsync(
                        gamingRig.Id, cancellationToken);

                    // If no session is found for a rig in GAMING_SESSION, nothing is logged or
                    // terminated for it.
                    if (ongoingSession != null)
                    {
                        await eventLogRepository.AddAsync(new EventLog
                        {
                            Severity = EventLogSeverity.INFO,
                            Created = DateTime.UtcNow,
                            Description = "The gaming session was terminated because an urgent maintenance was requested.",
                            GamingSessionId = ongoingSession.Id,
                            GamerId = ongoingSession.GamerId,
                            GamingRigId = gamingRig.Id,
                            GamingPCId = gamingPc.Id
                        }, cancellationToken);

                        await _mediator.Send(new TerminateGamingSessionCommand(ongoingSession), cancellationToken);
                    }
                }

                // Delete or move to clearing
                if (gamingRig.State is GamingRigState.GAMING_SESSION or GamingRigState.INACTIVE && 
                    !startMaintenance)
                {
                    // Runs only when the start is deferred: rigs in session or inactive become
                    // STOPPING_SESSION with a log entry. Rigs in other states, such as the failed
                    // ones that caused the deferral, keep their state.
                    gamingRig.State = GamingRigState.STOPPING_SESSION;
                    gamingRig.LastUpdate = DateTime.UtcNow;

                    await eventLogRepository.AddAsync(new EventLog
                    {
                        Severity = EventLogSeverity.INFO,
                        Created = DateTime.UtcNow,
                        Description = "The maintenance on the gaming PC started. The VM for the gaming rig will be deleted and created again.",
                        GamingRigId = gamingRig.Id,
                        GamingPCId = gamingPc.Id
                    }, cancellationToken);
                }
            }

            if (startMaintenance)
            {
                // Sent inside the transaction with the loaded PC and every rig. With no rigs at
                // all, both checks pass and this still runs.
                await _mediator.Send(new InitialMaintenanceGamingPCCommand(gamingPc, gamingRigs), cancellationToken);
            }
        }, cancellationToken);
    }
}
