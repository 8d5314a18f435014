/*
 * Brings a gaming PC's gaming rigs into line with the GPUs its agent reports. The handler needs
 * the PC to be ACTIVE and not in maintenance. It asks for a GPU report through the mediator, with
 * a 30-second limit, and rejects failed reports or reports for another host. In one transaction it
 * logs rigs whose GPU is missing from the report. Each reported GPU is then matched to an existing
 * rig by instance id and location path. Unmatched GPUs are assigned to a rig with no GPU yet, or
 * get a new rig; rigs that were deleted are restored. The rigs are read again after the save and
 * returned.
 */
using JalnoNia._Common.CommandResults;
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using MediatR;
using JalnoNia.Web.Domain.Extensions;
using JalnoNia.Web.Infrastructure.Repositories;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Web.Service.Commands
{
    /// <summary>
    /// Carries only the id of the gaming PC whose rigs are synchronised.
    /// </summary>
    public class UpdateGamingRigsGamingPCCommand : IRequest<List<GamingRig>>
    {
        public UpdateGamingRigsGamingPCCommand(string gamingPcId)
        {
            GamingPcId = gamingPcId;
        }

        public string GamingPcId { get; }
    }

    public class UpdateGamingRigsGamingPCCommandHandler : IRequestHandler<UpdateGamingRigsGamingPCCommand, List<GamingRig>>
    {
        private ILogger<UpdateGamingRigsGamingPCCommandHandler> _logger;
        private CurrentUser _currentUser;
        private IUnitOfWork _unitOfWork;
        private IMediator _mediator;

        public UpdateGamingRigsGamingPCCommandHandler(ILogger<UpdateGamingRigsGamingPCCommandHandler> logger, CurrentUser user, IUnitOfWork unitOfWork, IMediator mediator)
        {
            _logger = logger;
            _currentUser = user;
            _unitOfWork = unitOfWork;
            _mediator = mediator;
        }

        private GamingPCRepository gamingPcRepository => _unitOfWork.GetRepository<GamingPCRepository>();
        private GamingRigRepository gamingRigRepository => _unitOfWork.GetRepository<GamingRigRepository>();

        public async Task<List<GamingRig>> Handle(UpdateGamingRigsGamingPCCommand request, CancellationToken cancellationToken)
        {
            // Loaded through GetForUpdateAsync, unlike the other handlers, which use FindAsync.
            var gamingPc = await gamingPcRepository.GetForUpdateAsync(request.GamingPcId, cancellationToken) ?? throw new GamingPCNotFoundException();

            // The maintenance check runs first, so a PC in maintenance gets
            // GamingPCInMaintenanceException rather than the more general
            // ActiveGamingPCRequiredException.
            if (gamingPc.State.IsInMaintenance())
            {
                throw new GamingPCInMaintenanceException();
            }

            if (gamingPc.State != GamingPCState.ACTIVE)
            {
                throw new ActiveGamingPCRequiredException();
            }

            ReportGPUsAgentCommandResult? result;
            // The agent call uses only this 30-second token; the request's cancellationToken is
            // not passed to it.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            {
                try
                {
                    // FirstOrDefault with an "as" cast gives null when the reply is empty or its
                    // first item is not a ReportGPUsAgentCommandResult.
                    result = (await _mediator.Send(new ReportGPUsAgentCommand(gamingPc.Id, new JalnoNia._Common.Dto.ReportGPUsInputDto()), cts.Token)).FirstOrDefault() as ReportGPUsAgentCommandResult;
                }
                catch (OperationCanceledException)
                {
                    // A timeout becomes ServiceTimeoutException. Any other failure falls to the
                    // general catch and becomes ServiceUnavailableException.
                    throw new ServiceTimeoutException();
                }
                catch
                {
                    throw new ServiceUnavailableException();
                }
            }

            // A null result has no error text, so it throws without logging. An unsuccessful
            // result logs its Error, or "unknown", first.
            if (result is null || !result.Success)
            {
                if (result is not null)
                {
                    _logger.LogError(
                         "Failed to update gaming rigs for gaming pc [{GamingPcId}]. Error: {Error}",
                         gamingPc.Id,
                         result.Error ?? "unknown");
                }

                throw new GamingRigsUpdateFailedException();
            }

            // Guards against a report that came from a different host than the PC asked for.
            if (result.HostId != gamingPc.Id)
            {
                _logger.LogError(
                     "HostId does not match gaming pc id [{GamingPcId}]. Error: {Error}",
                     gamingPc.Id,
                     result.Error ?? "unknown");
                throw new GamingRigsUpdateFailedException();
            }

             return await _unitOfWork.ExecuteInTransactionAsync(async () =>
             {
                // Deleted rigs are included so that a GPU reported again can restore its old rig
                // instead of creating a duplicate.
                var gamingRigs = await gamingPcRepository.GetGamingRigsAsync(gamingPc.Id, cancellationToken, includeDeleted: true);

                // Non-deleted rigs whose GPU is missing from the report are only logged; their
                // state is left unchanged.
                foreach (var gamingRig in gamingRigs.Where(w => w.State != GamingRigState.DELETED))
                {
                    var exists = result.Data.Any(x => x.InstanceId == gamingRig.GpuInstanceId && x.LocationPath == gamingRig.GpuLocationPath);
                    if (!exists)
                    {
                        await gamingRigRepository.AddEventLogAsync(new EventLog()
                        {
                            Severity = EventLogSeverity.INFO,
                            GamingRigId = gamingRig!.Id,
                            GamingPCId = gamingPc.Id,
                            Description = "The related GPU of the gaming rig is missing in the ALLAVIA agent report.",
                            ManagerFullName = _currentUser.Name,
                            Created = DateTime.UtcNow
                        }, cancellationToken);
                    }

                }

                // The next Seq counts deleted rigs too. For example, with rigs at Seq 1, 2 and 5,
                // new rigs start at 6; with no rigs they start at 1.
                var existingMax = gamingRigs.OrderByDescending(e => e.Seq).FirstOrDefault();
                int seq = existingMax is null ? 1 : existingMax.Seq + 1;
                // Read once and then increased for each new rig. If it returns 7, two new rigs are
                // named PC-7 and PC-8.
                int rigNumber = await gamingRigRepository.GetNextRigNumberAsync(cancellationToken);

                foreach (var gpu in result.Data)
                {
                    // One GPU with a blank id aborts the whole operation from inside the
                    // transaction callback, so SaveChangesAsync is never reached.
                    if (string.IsNullOrWhiteSpace(gpu.InstanceId) || string.IsNullOrWhiteSpace(gpu.LocationPath))
                    {
                        throw new GamingRigsUpdateFailedException();
                    }

                    // A rig matches only when both the instance id and the location path are
                    // equal, whatever its state.
                    var rig = gamingRigs.FirstOrDefault(x =>
                        x.GpuInstanceId == gpu.InstanceId &&
                        x.GpuLocationPath == gpu.LocationPath
                    );

                    if (rig is null)
                    {
                        // A non-deleted rig with no GPU ids takes the GPU before a new rig is
                        // created.
                        var unassigned = gamingRigs.FirstOrDefault(x =>
                        x.State != GamingRigState.DELETED &&
                        string.IsNullOrWhiteSpace(x.GpuInstanceId) &&
                        string.IsNullOrWhiteSpace(x.GpuLocationPath));

                        if (unassigned is not null)
                        {
                            var entity = await gamingRigRepository.GetForUpdateAsync(unassigned.Id, cancellationToken) ?? throw new GamingRigNotFoundException();

                            entity.GpuInstanceId = gpu.InstanceId;
                            entity.GpuLocationPath = gpu.LocationPath;
                            entity.LastUpdate = DateTime.UtcNow;

                            await gamingRigRepository.AddEventLogAsync(new EventLog()
                            {
                                Severity = EventLogSeverity.INFO,
                                GamingRigId = entity.Id,
                                GamingPCId = gamingPc.Id,
                                Description = $"The gaming rig was matched to the GPU detected by the ALLAVIA agent.",
                                ManagerFullName = _currentUser.Name,
                                Created = DateTime.UtcNow
                            }, cancellationToken);

                            // Removing the reused rig from the local list stops a later GPU from
                            // picking the same unassigned rig.
                            gamingRigs.Remove(unassigned);
                            continue;
                        }
                    }

                    // Reached when the GPU matched no rig and no unassigned rig was available.
                    if (rig is null)
                    {
                        var gamingRig = new GamingRig()
                        {
                            Seq = seq,
                            InternalName = $"PC-{rigNumber++}",
                            GamingPCId = gamingPc.Id,
                            State = GamingRigState.INITIALIZING,
                            GpuInstanceId = gpu.InstanceId,
                            GpuLocationPath = gpu.LocationPath,
                            Created = DateTime.UtcNow,
                            LastUpdate = DateTime.UtcNow
                        };

                        await gamingRigRepository.AddEventLogAsync(new EventLog()
                        {
                            Severity = EventLogSeverity.INFO,
                            GamingRigId = gamingRig.Id,
                            GamingPCId = gamingPc.Id,
                            Description = "The gaming rig was created based on the detected GPU.",
                            ManagerFullName = _currentUser.Name,
                            Created = DateTime.UtcNow
                        }, cancellationToken);

                        await gamingRigRepository.AddAsync(gamingRig, cancellationToken);

                        // Seq only advances for newly created rigs; reused and restored rigs keep
                        // their own.
                        seq++;
                        continue;
                    }

                    // restore Deleted => Created
                    if (rig.State == GamingRigState.DELETED)
                    {
                        // A matched rig that is not deleted falls through with no change; only a
                        // deleted match is reset here.
                        var gamingRig = await gamingRigRepository.GetForUpdateAsync(rig.Id, cancellationToken) ?? throw new GamingRigNotFoundException();

                        // A restored rig goes back to INITIALIZING with its price, GPU and CPU
                        // types and benchmark score cleared.
                        gamingRig.State = GamingRigState.INITIALIZING;
                        gamingRig.CreditPricePerHour = null;
                        gamingRig.GpuType = null;
                        gamingRig.CpuType = null;
                        gamingRig.ALLAVIABenchmarkScore = null;
                        gamingRig.LastUpdate = DateTime.UtcNow;

                        await gamingRigRepository.AddEventLogAsync(new EventLog()
                        {
                            Severity = EventLogSeverity.INFO,
                            GamingRigId = rig.Id,
                            GamingPCId = gamingPc.Id,
                            Description = "The gaming rig was restored because the GPU with the combination of instanceId and locationPath was reported by ALLAVIA agent.",
                            ManagerFullName = _currentUser.Name,
                            Created = DateTime.UtcNow
                        }, cancellationToken);
                    }
                }

                await _unitOfWork.SaveChangesAsync(cancellationToken);

                // The rigs are read again after saving, without passing includeDeleted, so the
                // list includes rigs created in this run.
                return await gamingPcRepository.GetGamingRigsAsync(request.GamingPcId, cancellationToken);
             }, cancellationToken);
        }
    }
}
