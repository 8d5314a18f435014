/*
 * Turns an agent's delete-VM result into rig state. After looking up the rig by VM name and its
 * PC, a successful delete either frees the rig or starts rebuilding it, depending on whether the
 * rig has a CreditPricePerHour. A rebuild stores a fresh password, sets INITIALIZING and sends a
 * CreateVMAgentCommand for the same VM name. A failed delete sets VM_DELETE_FAILED. Every branch
 * writes one INFO event log inside a unit-of-work transaction call.
 */
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Generators;
using JalnoNia._Common.CommandResults;
using JalnoNia._Common.Dto;
using JalnoNia._Common.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MediatR;

namespace JalnoNia.Web.Service.Commands
{
    /// <summary>
    /// Request wrapping the DeleteVMAgentCommandResult from the agent; it returns no value.
    /// </summary>
    public class VMDeleteResponseCommand : IRequest
    {
        public VMDeleteResponseCommand(DeleteVMAgentCommandResult result)
        {
            Result = result;
        }

        public DeleteVMAgentCommandResult Result { get; }
    }

    public class VMDeleteResponseCommandHandler : IRequestHandler<VMDeleteResponseCommand>
    {
        private IUnitOfWork unitOfWork;
        private IMediator mediator;
        private ILogger<VMDeleteResponseCommandHandler> logger;
        /// <summary>
        /// Read once from options.Value at construction; only TemplatePassword is used, when a
        /// rebuild is requested.
        /// </summary>
        private TemplateOptions templateOptions;

        public VMDeleteResponseCommandHandler(
            IUnitOfWork unitOfWork,
            IMediator mediator,
            IOptions<TemplateOptions> options,
            ILogger<VMDeleteResponseCommandHandler> logger)
        {
            this.unitOfWork = unitOfWork;
            this.mediator = mediator;
            this.logger = logger;
            this.templateOptions = options.Value;
        }

        /// <summary>
        /// Repositories are fetched from the unit of work on every access.
        /// </summary>
        private GamingRigRepository gamingRigRepository =>
            unitOfWork.GetRepository<GamingRigRepository>();

        private GamingPCRepository gamingPCRepository =>
            unitOfWork.GetRepository<GamingPCRepository>();

        private EventLogRepository eventLogRepository =>
            unitOfWork.GetRepository<EventLogRepository>();

        public async Task Handle(VMDeleteResponseCommand request, CancellationToken cancellationToken)
        {
            // A missing rig or PC is only logged; the handler returns without throwing and without
            // touching the rig.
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
                // No price means the rig is released: its VM name and password are cleared and it
                // returns to AVAILABLE, so later lookups by that VM name no longer find it.
                if (!gamingRig.CreditPricePerHour.HasValue)
                {
                    await unitOfWork.ExecuteInTransactionAsync(async () =>
                        {
                            gamingRig.VmName = null;
                            gamingRig.VmPassword = null;
                            gamingRig.State = GamingRigState.AVAILABLE;
                            gamingRig.LastUpdate = DateTime.UtcNow;

                            var log = new EventLog
                            {
                                Severity = EventLogSeverity.INFO,
                                GamingRigId = gamingRig.Id,
                                GamingPCId = gamingPc.Id,
                                Description = $"The VM was successfully deleted.",
                                Created = DateTime.UtcNow
                            };

                            await eventLogRepository.AddAsync(log, cancellationToken);
                        },
                        cancellationToken);
                }
                else
                {
                    // If CreditPricePerHour is present, the gaming rig is kept and a new virtual machine
                    // is requested with a new password; the state is set to pending creation.

                    var newPassword = GamingRigPasswordGenerator.GenerateRandomPassword();

                    // The password is generated before the transaction, so the value stored on the
                    // rig and the value sent to the agent are the same.
                    await unitOfWork.ExecuteInTransactionAsync(async () =>
                        {
                            var eventLog = new EventLog
                            {
                                Severity = EventLogSeverity.INFO,
                                GamingRigId = gamingRig.Id,
                                GamingPCId = gamingPc.Id,
                                Description = $"The reactivation of the gaming rig was requested. The create VM operation is pending.",
                                Created = DateTime.UtcNow
                            };

                            gamingRig.VmPassword = newPassword;
                            // INITIALIZING marks the rig as waiting for its new VM. The VM name is
                            // kept because the create command below reuses it.
                            gamingRig.State = GamingRigState.INITIALIZING;
                            gamingRig.LastUpdate = DateTime.UtcNow;

                            await eventLogRepository.AddAsync(eventLog, cancellationToken);

                            // The create request is sent from inside the transaction callback,
                            // after the log is added. It passes the rig's memory, cores and GPU
                            // identifiers, the template password from options and the new
                            // password.
                            await mediator.Send(new CreateVMAgentCommand(gamingPc.Id, new CreateVMInputDto
                            {
                                VMName = gamingRig.VmName!,
                                TemplatePassword = templateOptions.TemplatePassword,
                                NewPassword = newPassword,
                                RamSizeGB = gamingRig.MemoryGB,
                                CPUCores = gamingRig.CpuCores,
                                GPUInstanceId = gamingRig.GpuInstanceId,
                                GPULocationPath = gamingRig.GpuLocationPath
                            }), cancellationToken);
                        },
                        cancellationToken);
                }
            }
            else
            {
                // If the VM cannot be deleted, VMDeleteResponseCommand.Result.Success == false.
                // Clear the gaming rig's characteristics, mark the deletion as failed
                // and log the error.
                await unitOfWork.ExecuteInTransactionAsync(async () =>
                    {
                        // VmName and VmPassword are not cleared, so the rig can still be found by
                        // its VM name. Because CreditPricePerHour is now null, a later successful
                        // delete of this rig would take the release branch instead of a rebuild.
                        gamingRig.CreditPricePerHour = null;
                        gamingRig.GpuType = null;
                        gamingRig.CpuType = null;
                        gamingRig.MemoryGB = null;
                        gamingRig.CpuCores = null;
                        gamingRig.ALLAVIABenchmarkScore = null;
                        gamingRig.State = GamingRigState.VM_DELETE_FAILED;
                        gamingRig.LastUpdate = DateTime.UtcNow;

                        var log = new EventLog
                        {
                            Severity = EventLogSeverity.INFO,
                            GamingRigId = gamingRig.Id,
                            GamingPCId = gamingPc.Id,
                            Description = $"The deletion of the VM failed.",
                            Created = DateTime.UtcNow
                        };

                        // A non-empty error, whitespace included, becomes a single "error"
                        // metadata entry; otherwise Metadata is not set.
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
