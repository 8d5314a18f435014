/*
 * Soft-deletes a gaming PC inside one unit-of-work transaction. It loads the PC for update and
 * refuses while the PC is in maintenance or still has active rigs. It then marks the PC deleted,
 * removes its agent record, sends a command to remove the agent, saves, and finally publishes a
 * delete event.
 */
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Domain.Extensions;
using JalnoNia.Web.Service.Events;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

public class DeleteGamingPCCommandHandler : IRequestHandler<DeleteGamingPCCommand>
{
    private IUnitOfWork _unitOfWork;
    private IMediator _mediator;

    public DeleteGamingPCCommandHandler(IUnitOfWork unitOfWork, IMediator mediator)
    {
        _unitOfWork = unitOfWork;
        _mediator = mediator;
    }

    private GamingPCRepository gamingPcRepository => _unitOfWork.GetRepository<GamingPCRepository>();

    private AgentRepository agentRepository => _unitOfWork.GetRepository<AgentRepository>();

    public async Task Handle(DeleteGamingPCCommand request, CancellationToken cancellationToken)
    {
        await _unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            var gamingPc = await gamingPcRepository.GetForUpdateAsync(request.Id, cancellationToken);

            if (gamingPc == null)
            {
                // An id that finds no PC ends the delete without error, so no exception reaches
                // the caller.
                return;
            }

            if (gamingPc.State.IsInMaintenance())
            {
                throw new GamingPCInMaintenanceException();
            }

            var activeRigs = await gamingPcRepository.GetActiveGamingRigsAsync(request.Id, cancellationToken);

            // Any active rig blocks the delete, so rigs have to be cleared before their PC can go.
            if (activeRigs.Count != 0)
            {
                throw new UndeletedGamingRigFoundException();
            }

            // The PC row is kept and flagged; DeletedAt and LastUpdate each read the clock
            // separately.
            gamingPc.State = GamingPCState.DELETED;
            gamingPc.IsDeleted = true;
            gamingPc.DeletedAt = DateTime.UtcNow;
            gamingPc.LastUpdate = DateTime.UtcNow;

            await agentRepository.RemoveAsync(gamingPc.Id, default);

            await _mediator.Send(new RemoveAgentCommand(gamingPc.Id), default);

            // The event is published only after the save succeeds, so a failing save throws before
            // any event goes out.
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            await _mediator.Publish(new DeleteGamingPCEvent(gamingPc.Id), cancellationToken);
        }, cancellationToken);
    }
}
