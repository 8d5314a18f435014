/*
 * Starts automatic repair of every gaming rig the repository reports as failed to reset. For each
 * one it reloads the rig for update and, in its own transaction, marks it DELETING_VM and logs the
 * start of the repair. It then sends a DeleteVMAgentCommand for the rig's VM on its PC and saves.
 * An error for one rig is logged and skipped, so the remaining rigs are still processed.
 */
using System;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain;
using MediatR;
using JalnoNia.Web.Infrastructure.Repositories;
using Microsoft.Extensions.Logging;
using JalnoNia._Common.Dto;

namespace JalnoNia.Web.Service.Commands;

/// <summary>
/// The command carries no data; the set of rigs comes from the repository query at handling time.
/// </summary>
public class RepairFailedResetGamingRigCommand : IRequest
{
    public RepairFailedResetGamingRigCommand()
    {
        
    }
}

public class RepairFailedResetGamingRigCommandHandler
    : IRequestHandler<RepairFailedResetGamingRigCommand>
{

    private IUnitOfWork _unitOfWork;
    private IMediator _mediator;
    private ILogger<RepairFailedResetGamingRigCommandHandler> _logger;

    public RepairFailedResetGamingRigCommandHandler(
    IUnitOfWork unitOfWork,
    IMediator mediator,
    ILogger<RepairFailedResetGamingRigCommandHandler> logger)
    {
        _unitOfWork = unitOfWork;
        _mediator = mediator;
        _logger = logger;
    }

    private GamingRigRepository gamingRigRepository
        => _unitOfWork.GetRepository<GamingRigRepository>();

    public async Task Handle(RepairFailedResetGamingRigCommand request, CancellationToken cancellationToken)
    {
        var gamingRigs = await gamingRigRepository.GetResetFailedAsync(cancellationToken);

        foreach (var gamingRig in gamingRigs)
        {
            try
            {
                await ProcessGamingRig(gamingRig.Id, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occured while trying to update gaming rig");
            }

        }
    }

    private async Task ProcessGamingRig(string gamingRigId, CancellationToken cancellationToken)
    {
        // The rig is fetched again by id for update instead of reusing the listed instance. A rig
        // that is gone since the listing throws GamingRigNotFoundException, which the loop in
        // Handle logs.
        var gamingRig = await gamingRigRepository.GetForUpdateAsync(gamingRigId, cancellationToken)
            ?? throw new GamingRigNotFoundException();

        await _unitOfWork.ExecuteInTransactionAsync(async () =>
        {

            gamingRig.State = GamingRigState.DELETING_VM;
            gamingRig.LastUpdate = DateTime.UtcNow;

            await gamingRigRepository.AddEventLogAsync(new EventLog
            {
                Severity = EventLogSeverity.INFO,
                Created = DateTime.UtcNow,
                Description = "The automatic repair of the gaming rig has been initiated. The VM will be deleted and recreated again. The delete VM operation is pending.",
                GamingPCId = gamingRig.GamingPCId,
                GamingRigId = gamingRig.Id
            }, cancellationToken);
            
            // The delete command is sent before SaveChangesAsync, so if sending throws, the save
            // is not reached and the exception leaves the transaction delegate.
            await _mediator.Send(
                new DeleteVMAgentCommand(gamingRig.GamingPCId, new DeleteVMInputDto() { VMName = gamingRig.VmName }),
            cancellationToken);

            await _unitOfWork.SaveChangesAsync(cancellationToken);

        }, cancellationToken);
    }
}
