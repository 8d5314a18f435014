/*
 * Refreshes the stored online flag of each listed gaming PC's agent by asking the mediator for
 * each agent's status. The list is read before the transaction opens, and the status calls and
 * flag updates run inside it. Only PCs whose flag actually changes get new timestamps.
 */
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using JalnoNia.Web.Domain.Enums;
using JalnoNia._Common.Enums;

namespace JalnoNia.Web.Service.Commands;

public class GamingPCOnlineCheckCommand : IRequest;

public class GamingPCOnlineCheckCommandHandler : IRequestHandler<GamingPCOnlineCheckCommand>
{
    private IUnitOfWork _unitOfWork;
    private IMediator _mediator;

    public GamingPCOnlineCheckCommandHandler(IUnitOfWork unitOfWork, IMediator mediator)
    {
        _unitOfWork = unitOfWork;
        _mediator = mediator;
    }

    private GamingPCRepository gamingPcRepository => _unitOfWork.GetRepository<GamingPCRepository>();

    public async Task Handle(GamingPCOnlineCheckCommand request, CancellationToken cancellationToken)
    {
        var gamingPCs = await gamingPcRepository.ListAsync(false, cancellationToken);

        await _unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            foreach (var gamingPc in gamingPCs)
            {
                // Because && short-circuits, a DELETED PC counts as offline and no status request
                // is sent for it.
                var isOnline = gamingPc.State != GamingPCState.DELETED &&
                               await _mediator.Send(new GetStatusAgentCommand(gamingPc.Id), cancellationToken) ==
                               AgentStatus.ONLINE;

                // Writing only on a change keeps OnlineChangedAt at the last real transition; both
                // timestamps get the same value.
                if (gamingPc.Agent.Online != isOnline)
                {
                    gamingPc.Agent.Online = isOnline;
                    gamingPc.LastUpdate = DateTime.UtcNow;
                    gamingPc.Agent.OnlineChangedAt = gamingPc.LastUpdate;
                }
            }
        }, cancellationToken);
    }
}
