using JalnoNia._Common.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;

namespace JalnoNia.Web.Service.Commands;

/// <summary>
/// Takes the agents that are still marked online but whose queue has lost its consumer (the connection went away
/// without the agent saying goodbye) offline.
/// </summary>
public class AgentOnlineCheckCommandHandler(IUnitOfWork unitOfWork, IMediator mediator, ILogger<AgentOnlineCheckCommandHandler> logger)
    : IRequestHandler<AgentOnlineCheckCommand>
{
    private GamingPCRepository gamingPcRepository => unitOfWork.GetRepository<GamingPCRepository>();

    public async Task Handle(AgentOnlineCheckCommand request, CancellationToken cancellationToken)
    {
        var gamingPCs = await gamingPcRepository.ListAsync(false, cancellationToken);

        // Deleted PCs and agents already offline are skipped; only the remaining ones are queried
        // for status.
        foreach (var gamingPc in gamingPCs.Where(pc => !pc.IsDeleted && pc.Agent.Online))
        {
            if (await mediator.Send(new GetStatusAgentCommand(gamingPc.Id), cancellationToken) == AgentStatus.ONLINE)
            {
                continue;
            }

            logger.LogWarning("The agent of gaming PC {GamingPCId} lost its connection; it is taken offline.", gamingPc.Id);
            gamingPc.Agent.Online = false;
            gamingPc.Agent.OnlineChangedAt = DateTime.UtcNow;
        }

        // All changes are saved once, after the loop. If a status query throws, none of the
        // earlier offline markings are saved.
        await unitOfWork.SaveChangesAsync(cancellationToken);
    }
}
