/*
 * Moves gaming PCs from waiting for maintenance into maintenance once none of their rigs is busy.
 * The handler lists every PC in WAITING_FOR_MAINTENANCE_START and processes each one separately,
 * logging a failure and continuing with the next. For each PC it reloads the PC and its rigs for
 * update and returns early if any rig reports IsInProcess. Otherwise, in one transaction, it sets
 * the PC to IN_MAINTENANCE and every rig to RESETTING_VM with event logs, sends
 * InitialMaintenanceGamingPCCommand, and saves. A PC that is skipped stays waiting and is checked
 * again the next time this command runs.
 */
using JalnoNia.Web.Domain.Extensions;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia._Common.Exceptions;
using MediatR;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JalnoNia.Web.Service.Commands
{
    public class WaitingForMaintenanceGamingPCCommand : IRequest
    {
        public WaitingForMaintenanceGamingPCCommand()
        {
        }
    }

    public class WaitingForMaintenanceGamingPCCommandHandler : IRequestHandler<WaitingForMaintenanceGamingPCCommand>
    {
        #region Member Variables
        private ILogger _logger;
        IUnitOfWork unitOfWork;
        IMediator mediator;
        #endregion

        public WaitingForMaintenanceGamingPCCommandHandler(ILogger<WaitingForMaintenanceGamingPCCommandHandler> logger, IUnitOfWork unitOfWork, IMediator mediator)
        {
            _logger = logger;
            this.unitOfWork = unitOfWork;
            this.mediator = mediator;
        }

        private GamingPCRepository gamingPcRepository => unitOfWork.GetRepository<GamingPCRepository>();
        private GamingRigRepository gamingRigRepository => unitOfWork.GetRepository<GamingRigRepository>();

        public async Task Handle(WaitingForMaintenanceGamingPCCommand request, CancellationToken cancellationToken)
        {
            // Only the ids from this list are used; ProcessGamingPc reloads each PC through
            // GetForUpdateAsync, so the changes are based on a fresh read rather than on this list
            // entry.
            IReadOnlyList<Domain.GamingPC> gamingPcs = await gamingPcRepository.GetGamingPCsInStateAsync(GamingPCState.WAITING_FOR_MAINTENANCE_START, cancellationToken);

            foreach (var gamingPc in gamingPcs)
            {
                try
                {
                    await ProcessGamingPc(gamingPc.Id, cancellationToken);
                }
                catch (Exception ex)
                {
                    // Catching per PC keeps one failing PC, for example one whose agent is
                    // unreachable, from stopping the processing of the remaining PCs.
                    _logger.LogError(ex, "An error occured while processing the request.");
                }
            }
        }

        /// <summary>
        /// Returning early without an exception when rigs are busy means the caller cannot tell a
        /// skipped PC from a started one.
        /// </summary>
        private async Task ProcessGamingPc(string gamingPcId, CancellationToken cancellationToken)
        {
            Domain.GamingPC gamingPc = await gamingPcRepository
                .GetForUpdateAsync(gamingPcId, cancellationToken) ?? throw new GamingPCNotFoundException();

            List<Domain.GamingRig> gamingRigs = await gamingRigRepository.GetForUpdateByGamingPcIdAsync(gamingPcId, cancellationToken);

            // One busy rig holds back the whole PC: with three rigs of which one is in process,
            // nothing changes and the PC keeps waiting.
            if (gamingRigs.Any(r => r.IsInProcess()))
            {
                return; // Wait until the running method is finished.
            }

            // Start the maintenance of the gaming PC.
            await unitOfWork.ExecuteInTransactionAsync(async () =>
            {
                gamingPc.State = GamingPCState.IN_MAINTENANCE;
                gamingPc.LastUpdate = DateTime.UtcNow;

                // Log event.
                await gamingPcRepository.AddEventLogAsync(new Domain.EventLog
                {
                    Severity = EventLogSeverity.INFO,
                    Created = DateTime.UtcNow,
                    Description = "The maintenance on the gaming PC started.",
                    GamingPCId = gamingPc.Id
                }, cancellationToken);

                foreach (Domain.GamingRig gamingRig in gamingRigs)
                {
                    // Every rig goes to RESETTING_VM, including rigs without a VM name, which
                    // InitialMaintenanceGamingPCCommand leaves out of the reset list.
                    gamingRig.State = GamingRigState.RESETTING_VM;
                    gamingRig.LastUpdate = DateTime.UtcNow;

                    // Log event.
                    await gamingRigRepository.AddEventLogAsync(new Domain.EventLog
                    {
                        Severity = EventLogSeverity.INFO,
                        Created = DateTime.UtcNow,
                        Description = "The maintenance on the gaming PC started. The VM for the gaming rig will be deleted and created again.",
                        GamingRigId = gamingRig.Id,
                        GamingPCId = gamingPc.Id
                    }, cancellationToken);
                }

                // The agent command is sent before SaveChangesAsync, so the passwords that handler
                // sets on the rigs are included in this save. If sending throws, the save is never
                // reached and the error goes to the catch in Handle.
                await mediator.Send(new InitialMaintenanceGamingPCCommand(gamingPc, gamingRigs), cancellationToken);
                await unitOfWork.SaveChangesAsync(cancellationToken);
            }, cancellationToken);
        }
    }
}
