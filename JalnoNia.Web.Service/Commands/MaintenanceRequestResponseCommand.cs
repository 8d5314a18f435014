using JalnoNia.Web.Domain.Extensions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia._Common.Exceptions;
using MediatR;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Models = JalnoNia._Common.CommandResults;

namespace JalnoNia.Web.Service.Commands
{
    public class MaintenanceRequestResponseCommand(Models.MaintenanceRequestCommandResult request) : IRequest
    {
        public Models.MaintenanceRequestCommandResult Request { get; } = request;
    }

    public class MaintenanceRequestResponseCommandHandler : IRequestHandler<MaintenanceRequestResponseCommand>
    {
        #region Member Variables
        private readonly IUnitOfWork unitOfWork;
        private readonly IMediator mediator;
        #endregion


        public MaintenanceRequestResponseCommandHandler(IUnitOfWork unitOfWork, IMediator mediator, ILogger<MaintenanceRequestResponseCommandHandler> logger)
        {
            this.unitOfWork = unitOfWork;
            this.mediator = mediator;
        }

        private GamingPCRepository gamingPCRepository => unitOfWork.GetRepository<GamingPCRepository>();
        private GamingRigRepository gamingRigRepository => unitOfWork.GetRepository<GamingRigRepository>();
        private GamingSessionRepository gamingSessionRepository => unitOfWork.GetRepository<GamingSessionRepository>();

        /// <summary>
        /// Handles the agent's response to the maintenance request.
        /// </summary>
        public async Task Handle(MaintenanceRequestResponseCommand request, CancellationToken cancellationToken)
        {
            // Get the gaming PC.
            Domain.GamingPC gamingPc = await gamingPCRepository.GetForUpdateAsync(request.Request.HostId, cancellationToken) ?? throw new GamingPCNotFoundException();

            // A deleted PC is refused before any rig is read or any state is changed.
            if (gamingPc.IsDeleted)
            {
                throw new Exception("The gaming PC is deleted.");
            }

            // Get all gaming rigs on that host where the state can't be changed by some background operation.
            var gamingRigs = await gamingRigRepository.GetForUpdateByGamingPcIdAsync(gamingPc.Id, cancellationToken);

            // Maintenance can start at once only if no rig is waiting for maintenance or creating
            // or deleting a VM; otherwise the PC only waits.
            bool startMaintenance = !gamingRigs.Any(r => r.State == GamingRigState.WAITING_FOR_MAINTENANCE_START
                || r.State == GamingRigState.DELETING_VM
                || r.State == GamingRigState.CREATING_VM
                || r.State == GamingRigState.CREATING_VM);

            // The priority of the urgent maintenance has higher priority; the conclusion that gaming sessions are not
            // active is definitive because the GamingPC was changed to the state WaitingForMaintenance.
            if (startMaintenance && !request.Request.Urgent)
            {
                // (Possibly nonurgent) maintenance request.
                if (gamingRigs.Any(a => a.State == GamingRigState.GAMING_SESSION))
                {
                    // A nonurgent request never interrupts running gaming sessions, while an
                    // urgent one starts even over them.
                    startMaintenance = false;
                }
            }

            // The gaming PC should go on maintenance now and it has to go on maintaining immediately when some race condition
            // concurring agent is handled. In this way inconsistent statuses are not possible.
            if (!startMaintenance && gamingPc.State is GamingPCState.IN_MAINTENANCE)
            {
                // A PC already in maintenance stays there, so a later request never sends it back
                // to waiting.
                startMaintenance = true;
            }

            // Update the gaming PC state.
            GamingPCState newGamingPCState;
            string description;

            if (startMaintenance)
            {
                newGamingPCState = GamingPCState.IN_MAINTENANCE;
                description = "The maintenance of the gaming PC started.";
            }
            else
            {
                newGamingPCState = GamingPCState.WAITING_FOR_MAINTENANCE_START;
                description = "The maintenance of the gaming PC is planned until all gaming sessions are terminated and all action on gaming rigs are finished.";
            }

            // The PC state, rig states, event logs and the initial maintenance command share one
            // transaction, so a failure in any of them leaves none applied.
            await unitOfWork.ExecuteInTransactionAsync(async () =>
            {
                gamingPc.State = newGamingPCState;
                gamingPc.LastUpdate = DateTime.UtcNow;

                // Log event.
                await gamingPCRepository.AddEventLogAsync(new Domain.EventLog
                {
                    Severity = EventLogSeverity.INFO,
                    Created = DateTime.UtcNow,
                    Description = description,
                    GamingPCId = gamingPc.Id
                }, cancellationToken);

                // Update the state of the gaming rigs.
                foreach (Domain.GamingRig gamingRig in gamingRigs)
                {
                    GamingRigState newGamingRigState;

                    if (newGamingPCState == GamingPCState.WAITING_FOR_MAINTENANCE_START)
                    {
                        // While the PC only waits, a rig in process keeps its state and gets no
                        // event log entry.
                        if (gamingRig.IsInProcess())
                        {
                            continue; // Don't change the state.
                        }
                        // The gaming rig is not in process here; rigs in process keep their state.
                        newGamingRigState = GamingRigState.WAITING_FOR_MAINTENANCE_START;
                    }
                    else
                    {
                        // If there is an active gaming session, the state of the gaming rig has to be adjusted to the maintenance state directly.
                        if (gamingRig.State == GamingRigState.GAMING_SESSION)
                        {
                            // Reached only when maintenance starts, that is, for an urgent request
                            // or a PC already in maintenance; the running session's VM is reset.
                            newGamingRigState = GamingRigState.RESETTING_VM;
                        }
                        else if (!gamingRig.IsInProcess())
                        {
                            newGamingRigState = GamingRigState.RESETTING_VM;
                        }
                        else
                        {
                            // A rig still in process is not interrupted; it waits and keeps its
                            // current work.
                            newGamingRigState = GamingRigState.WAITING_FOR_MAINTENANCE_START;
                        }
                    }

                    gamingRig.State = newGamingRigState;
                    gamingRig.LastUpdate = DateTime.UtcNow;

                    // Log event.
                    await gamingRigRepository.AddEventLogAsync(new Domain.EventLog
                    {
                        Severity = EventLogSeverity.INFO,
                        Created = DateTime.UtcNow,
                        Description = description,
                        GamingRigId = gamingRig.Id,
                        GamingPCId = gamingPc.Id
                    }, cancellationToken);
                }

                if (startMaintenance)
                {
                    // Runs inside the same transaction, after the rig states above are set; the
                    // list passed also holds rigs whose state was left unchanged.
                    await mediator.Send(new InitialMaintenanceGamingPCCommand(gamingPc, gamingRigs), cancellationToken);
                }
            }, cancellationToken);
        }
    }
}
