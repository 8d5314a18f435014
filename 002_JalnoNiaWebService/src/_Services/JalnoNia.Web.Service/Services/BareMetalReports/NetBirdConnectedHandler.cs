using JalnoNia._Bus.Model;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Web.Service.Services.BareMetalReports;

/// <summary>
/// Consumes AgentNetBirdConnectedMessage: stores the NetBird IP the agent connected with on its gaming PC and rigs.
/// </summary>
public class NetBirdConnectedHandler : BareMetalReportHandler<AgentNetBirdConnectedMessage>
{
    private readonly IUnitOfWork unitOfWork;
    private readonly ILogger<NetBirdConnectedHandler> logger;

    public NetBirdConnectedHandler(IUnitOfWork unitOfWork, ILogger<NetBirdConnectedHandler> logger)
    {
        this.unitOfWork = unitOfWork;
        this.logger = logger;
    }

    protected override async Task HandleAsync(AgentNetBirdConnectedMessage statusMessage, CancellationToken cancellationToken)
    {
        var gamingPCRepository = unitOfWork.GetRepository<GamingPCRepository>();
        var gamingPC = await gamingPCRepository.GetTrackedAsync(statusMessage.AgentId, cancellationToken);
        if (gamingPC is null || string.IsNullOrWhiteSpace(statusMessage.NetBirdIp))
        {
            logger.LogWarning("NetBird connection report without a known gaming PC or IP. AgentId = {AgentId}, NetBirdIp = {NetBirdIp}",
                statusMessage.AgentId, statusMessage.NetBirdIp);
            return;
        }

        gamingPC.NetBirdIp = statusMessage.NetBirdIp;
        foreach (var gamingRig in await gamingPCRepository.GetGamingRigsAsync(gamingPC.Id, cancellationToken))
        {
            gamingRig.NetBirdIp = statusMessage.NetBirdIp;
        }

        await unitOfWork.SaveChangesAsync(cancellationToken);
        logger.LogInformation("Agent {AgentId} connected to NetBird with IP {NetBirdIp}", statusMessage.AgentId, statusMessage.NetBirdIp);
    }
}
