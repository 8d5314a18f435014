/*
 * Applies an agent's reset-VM result to the matching rig. The rig is found by the result's VM name
 * and its PC by the rig's GamingPCId; if either is missing the handler logs an error and returns.
 * On success the rig takes the new password from the result and becomes
 * WAITING_FOR_MAINTENANCE_START when the PC is IN_MAINTENANCE, otherwise AVAILABLE; on failure it
 * becomes ERROR. Each branch changes the rig and adds an INFO event log inside one unit-of-work
 * transaction call.
 */
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia._Common.CommandResults;
using Microsoft.Extensions.Logging;
using MediatR;

namespace JalnoNia.Web.Service.Commands
{
    /// <summary>
    /// Request wrapping the ResetVMAgentCommandResult; it returns no value.
    /// </summary>
    public class VMResetResponseCommand : IRequest
    {
        public VMResetResponseCommand(ResetVMAgentCommandResult result)
        {
            Result = result;
        }

        public ResetVMAgentCommandResult Result { get; }
    }

    public class VMResetResponseCommandHandler : IRequestHandler<VMResetResponseCommand>
    {
        private IUnitOfWork unitOfWork;
        private ILogger<VMResetResponseCommandHandler> logger;

        public VMResetResponseCommandHandler(
            IUnitOfWork unitOfWork,
            ILogger<VMResetResponseCommandHandler> logger)
        {
            this.unitOfWork = unitOfWork;
            this.logger = logger;
        }

        /// <summary>
        /// Fetched from the unit of work on every access.
        /// </summary>
        private GamingRigRepository gamingRigRepository =>
            unitOfWork.GetRepository<GamingRigRepository>();

        private GamingPCRepository gamingPCRepository =>
            unitOfWork.GetRepository<GamingPCRepository>();

        private EventLogRepository eventLogRepository =>
            unitOfWork.GetRepository<EventLogRepository>();

        public async Task Handle(VMResetResponseCommand request, CancellationToken cancellationToken)
        {
            // Lookup is by VM name only; an unknown name ends the handler with an error log and no
            // changes.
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
                        var eventLog = new EventLog
                        {
                            Severity = EventLogSeverity.INFO,
                            GamingRigId = gamingRig.Id,
                            GamingPCId = gamingPc.Id,
                            Created = DateTime.UtcNow
                        };

                        // Same rule as after VM creation: a PC that is IN_MAINTENANCE puts the
                        // reset rig into WAITING_FOR_MAINTENANCE_START, and any other PC state
                        // makes it AVAILABLE.
                        if (gamingPc.State == GamingPCState.IN_MAINTENANCE)
                        {
                            gamingRig.State = GamingRigState.WAITING_FOR_MAINTENANCE_START;
                            eventLog.Description = "The reset of the gaming rig was successfully completed. The gaming rig is ready for maintenance to start.";
                        }
                        else
                        {
                            gamingRig.State = GamingRigState.AVAILABLE;
                            eventLog.Description = "The reset of the gaming rig was successfully completed. The gaming rig is now active.";
                        }

                        gamingRig.LastUpdate = DateTime.UtcNow;
                        // The stored password is replaced by the one reported in the result, so it
                        // follows whatever the agent set during the reset.
                        gamingRig.VmPassword = request.Result.NewPassword;

                        await eventLogRepository.AddAsync(eventLog, cancellationToken);
                    },
                    cancellationToken);
            }
            else
            {
                await unitOfWork.ExecuteInTransactionAsync(async () =>
                    {
                        // On failure the password is left as it was, and the rig goes to ERROR
                        // rather than a reset-specific failed state.
                        gamingRig.State = GamingRigState.ERROR;
                        gamingRig.LastUpdate = DateTime.UtcNow;

                        var log = new EventLog
                        {
                            Severity = EventLogSeverity.INFO,
                            GamingRigId = gamingRig.Id,
                            GamingPCId = gamingPc.Id,
                            Description = "The reset of the gaming rig failed.",
                            Created = DateTime.UtcNow
                        };

                        // Only a non-empty error is attached, as a single "error" metadata entry.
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
