/*
 * Turns an agent's create-VM result into rig state and an event log. The handler finds the rig by
 * the result's VM name and its PC through the rig's GamingPCId; if either is missing it logs an
 * error and returns without changes or exceptions. On success the rig becomes
 * WAITING_FOR_MAINTENANCE_START when the PC is IN_MAINTENANCE and AVAILABLE otherwise; on failure
 * it becomes VM_CREATE_FAILED. Each branch makes its changes inside one unit-of-work transaction
 * call.
 */
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia._Common.CommandResults;
using MediatR;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Web.Service.Commands
{
    /// <summary>
    /// Request wrapping the CreateVMAgentCommandResult reported by the agent; it carries no
    /// response value.
    /// </summary>
    public class VMCreateResponseCommand : IRequest
    {
        public VMCreateResponseCommand(CreateVMAgentCommandResult result)
        {
            Result = result;
        }

        public CreateVMAgentCommandResult Result { get; }
    }

    public class VMCreateResponseCommandHandler : IRequestHandler<VMCreateResponseCommand>
    {
        private IUnitOfWork unitOfWork;
        private ILogger<VMCreateResponseCommandHandler> logger;

        public VMCreateResponseCommandHandler(
            IUnitOfWork unitOfWork,
            ILogger<VMCreateResponseCommandHandler> logger)
        {
            this.unitOfWork = unitOfWork;
            this.logger = logger;
        }

        /// <summary>
        /// Repository properties are fetched from the unit of work on every access.
        /// </summary>
        private GamingRigRepository gamingRigRepository =>
            unitOfWork.GetRepository<GamingRigRepository>();

        private GamingPCRepository gamingPCRepository =>
            unitOfWork.GetRepository<GamingPCRepository>();

        private EventLogRepository eventLogRepository =>
            unitOfWork.GetRepository<EventLogRepository>();

        public async Task Handle(VMCreateResponseCommand request, CancellationToken cancellationToken)
        {
            // Lookup is by VM name alone, so the result must carry the name the rig currently
            // holds.
            var gamingRig = await gamingRigRepository.GetByVMName(request.Result.VMName, cancellationToken);
            if (gamingRig == null)
            {
                logger.LogError("Gaming rig not found");
                return;
            }

            var gamingPc = await gamingPCRepository.FindAsync(gamingRig.GamingPCId, cancellationToken: cancellationToken);
            if (gamingPc == null)
            {
                logger.LogError("GamingPC not found");
                return;
            }

            if (request.Result.Success)
            {
                await unitOfWork.ExecuteInTransactionAsync(async () =>
                    {
                        // The log is created before the state check and gets its Description in
                        // whichever branch runs.
                        var eventLog = new EventLog
                        {
                            Severity = EventLogSeverity.INFO,
                            GamingRigId = gamingRig.Id,
                            GamingPCId = gamingPc.Id,
                            Created = DateTime.UtcNow
                        };

                        // The PC's current state decides the rig state. For example, a PC that is
                        // IN_MAINTENANCE leaves the new rig waiting for maintenance to start
                        // instead of available.
                        if (gamingPc.State == GamingPCState.IN_MAINTENANCE)
                        {
                            gamingRig.State = GamingRigState.WAITING_FOR_MAINTENANCE_START;
                            eventLog.Description = "The new VM was successfully created. The gaming rig is ready for maintenance to start.";
                        }
                        else
                        {
                            // Set the gaming rig state to Active so that gaming can begin on the new gaming rig.
                            gamingRig.State = GamingRigState.AVAILABLE;
                            eventLog.Description = "The new VM was successfully created. The gaming rig is now active.";
                        }

                        gamingRig.LastUpdate = DateTime.UtcNow;

                        await eventLogRepository.AddAsync(eventLog, cancellationToken);
                    },
                    cancellationToken);
            }
            else
            {
                await unitOfWork.ExecuteInTransactionAsync(async () =>
                    {
                        // Failure keeps the rig record and its VM name but marks it
                        // VM_CREATE_FAILED; the log severity stays INFO.
                        gamingRig.State = GamingRigState.VM_CREATE_FAILED;
                        gamingRig.LastUpdate = DateTime.UtcNow;

                        var log = new EventLog
                        {
                            Severity = EventLogSeverity.INFO,
                            GamingRigId = gamingRig.Id,
                            GamingPCId = gamingPc.Id,
                            Description = $"The activation of the gaming rig failed.",
                            Created = DateTime.UtcNow
                        };

                        // IsNullOrEmpty is the test here, so a whitespace-only error is still
                        // stored as an "error" metadata entry; with no error, Metadata is not set.
                        if (!string.IsNullOrEmpty(request.Result.Error))
                        {
                            log.Metadata = new List<Metadata>(1)
                            {
                                new Metadata { Key = "error", Value = request.Result.Error }
                            };
                        }

                        await eventLogRepository.AddAsync(log, cancellationToken);
                    },
                    cancellationToken);
            }
        }
    }
}
