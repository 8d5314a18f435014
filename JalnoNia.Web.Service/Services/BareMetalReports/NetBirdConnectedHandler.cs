/*
 * Stores the NetBird address an agent reports and passes the update on to the PC's rigs. The
 * gaming PC is found by the report's AgentId and its NetBirdIp is saved. Then one
 * UpdateNetBirdIpAddressCommand is sent per rig, carrying the rig's id.
 */
using JalnoNia._Bus.Model;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Commands;
using MediatR;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Web.Service.Services.BareMetalReports;

/// <summary>
/// Consumes AgentNetBirdConnectedMessage: stores the NetBird IP the agent connected with on its gaming PC, and
/// refreshes each rig's IP and location from NetBird's peers.
/// </summary>
public class NetBirdConnectedHandler : BareMetalReportHandler<AgentNetBirdConnectedMessage>
{
    private readonly IUnitOfWork unitOfWork;
    private readonly IMediator mediator;
    private readonly ILogger<NetBirdConnectedHandler> logger;

    public NetBirdConnectedHandler(IUnitOfWork unitOfWork, IMediator mediator, ILogger<NetBirdConnectedHandler> logger)
    {
        this.unitOfWork = unitOfWork;
        this.mediator = mediator;
        this.logger = logger;
    }

    protected override async Task HandleAsync(AgentNetBirdConnectedMessage statusMessage, CancellationToken cancellationToken)
    {
        var gamingPCRepository = unitOfWork.GetRepository<GamingPCRepository>();
        var gamingPC = await gamingPCRepository.GetTrackedAsync(statusMessage.AgentId, cancellationToken);
        // A blank or whitespace IP is rejected together with an unknown agent, so this handler
        // never overwrites a stored NetBirdIp with an empty value.
        if (gamingPC is null || string.IsNullOrWhiteSpace(statusMessage.NetBirdIp))
        {
            logger.LogWarning("NetBird connection report without a known gaming PC or IP. AgentId = {AgentId}, NetBirdIp = {NetBirdIp}",
                statusMessage.AgentId, statusMessage.NetBirdIp);
            return;
        }

        gamingPC.NetBirdIp = statusMessage.NetBirdIp;
        // The save comes before the rig commands, so the PC's new address is already written when
        // each command runs.
        await unitOfWork.SaveChangesAsync(cancellationToken);
        // Rigs are refreshed one at a time. An exception from one command stops the loop, leaving
        // later rigs unrefreshed while the PC's new IP stays saved.
        foreach (var gamingRig in await gamingPCRepository.GetGamingRigsAsync(gamingPC.Id, cancellationToken))
        {
            await mediator.Send(new UpdateNetBirdIpAddressCommand(gamingRig.Id), cancellationToken);
        }

        logger.LogInformation("Agent {AgentId} connected to NetBird with IP {NetBirdIp}", statusMessage.AgentId, statusMessage.NetBirdIp);
    }
}
