/*
 * Updates an agent's health fields from a heartbeat. The gaming PC is found tracked by the
 * heartbeat's AgentId, its agent's last-report time and Wazuh flag are set, and one
 * SaveChangesAsync writes both.
 */
using JalnoNia._Bus.Model;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Web.Service.Services.BareMetalReports;

/// <summary>
/// Consumes AgentHeartbeatMessage: records when the agent last reported and whether Wazuh runs on the rig, and
/// when it was last seen running.
/// </summary>
public class HeartbeatHandler : BareMetalReportHandler<AgentHeartbeatMessage>
{
    private readonly IUnitOfWork unitOfWork;
    private readonly ILogger<HeartbeatHandler> logger;

    public HeartbeatHandler(IUnitOfWork unitOfWork, ILogger<HeartbeatHandler> logger)
    {
        this.unitOfWork = unitOfWork;
        this.logger = logger;
    }

    protected override async Task HandleAsync(AgentHeartbeatMessage statusMessage, CancellationToken cancellationToken)
    {
        var gamingPC = await unitOfWork.GetRepository<GamingPCRepository>()
            .GetTrackedAsync(statusMessage.AgentId, cancellationToken);
        // An unknown agent is only logged. The handler returns without saving or throwing, so the
        // heartbeat is dropped.
        if (gamingPC is null)
        {
            logger.LogWarning("Heartbeat from unknown AgentId = {AgentId}", statusMessage.AgentId);
            return;
        }

        var now = DateTime.UtcNow;
        gamingPC.Agent.LastStatusUpdate = now;
        gamingPC.Agent.WazuhRunning = statusMessage.WazuhRunning;
        // This timestamp moves only on a running report. After Wazuh stops, WazuhRunning turns
        // false while LastWazuhRunningReport keeps the last time it was seen running.
        if (statusMessage.WazuhRunning)
        {
            gamingPC.Agent.LastWazuhRunningReport = now;
        }

        await unitOfWork.SaveChangesAsync(cancellationToken);
    }
}
