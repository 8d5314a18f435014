/*
 * Reports a terms-of-service violation for each rig whose Wazuh agent stopped during the rig's
 * current gaming session. The repository query, given StoppedFor and HeartbeatFreshness, picks the
 * candidate rigs. Each rig is then matched to its session, and a stop recorded before the session
 * was created is only logged. Reports go through a mediator taken from a fresh DI scope for each
 * rig, and a failed report is logged so the loop moves on to the next rig.
 */
using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Web.Service.Commands;

public class WazuhRunningCheckCommandHandler : IRequestHandler<WazuhRunningCheckCommand>
{
    private readonly ILogger<WazuhRunningCheckCommandHandler> _logger;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private static readonly TimeSpan StoppedFor = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan HeartbeatFreshness = TimeSpan.FromSeconds(90);

    private GamingRigRepository gamingRigRepository => _unitOfWork.GetRepository<GamingRigRepository>();
    private GamingSessionRepository gamingSessionRepository => _unitOfWork.GetRepository<GamingSessionRepository>();

    public WazuhRunningCheckCommandHandler(ILogger<WazuhRunningCheckCommandHandler> logger,
        IUnitOfWork unitOfWork,
        IServiceScopeFactory serviceScopeFactory)
    {
        _logger = logger;
        _unitOfWork = unitOfWork;
        _serviceScopeFactory = serviceScopeFactory;
    }

    public async Task Handle(WazuhRunningCheckCommand request, CancellationToken cancellationToken)
    {
        IReadOnlyList<GamingRig> stoppedRigsInSession =
            await gamingRigRepository.GetWazuhStoppedInGamingSession(StoppedFor, HeartbeatFreshness, cancellationToken);

        foreach (GamingRig rig in stoppedRigsInSession)
        {
            // The null-forgiving .Value relies on the query returning only agents that have a
            // running report; a null here throws InvalidOperationException. stoppedSeconds is used
            // only in the logs: a report 150.4 seconds old logs 150.
            DateTime lastRunning = rig.GamingPC.Agent.LastWazuhRunningReport!.Value;
            double stoppedSeconds = Math.Round((DateTime.UtcNow - lastRunning).TotalSeconds);

            GamingSession? gamingSession = await gamingSessionRepository.GetGamingSessionByGamingRigIdAsync(
                rig.Id, cancellationToken);

            // A missing session also takes this path and logs a null session id.
            if (gamingSession == null || lastRunning < gamingSession.Created)
            {
                // An agent that stopped before the current session began is not held against the player.
                _logger.LogWarning(
                    "Wazuh not running on Rig {RigId} (Agent {AgentId}) for {Seconds}s, but it stopped before the current session {SessionId} began; not held against the player",
                    rig.Id, rig.GamingPCId, stoppedSeconds, gamingSession?.Id);
                continue;
            }

            _logger.LogWarning(
                "Wazuh stopped during session {SessionId} on Rig {RigId} (Agent {AgentId}), down for {Seconds}s; reporting a TOS violation",
                gamingSession.Id, rig.Id, rig.GamingPCId, stoppedSeconds);
            // Each report resolves the mediator from a new scope, so the scoped services it uses
            // are separate from this handler's and are disposed when the iteration ends.
            try
            {
                using IServiceScope scope = _serviceScopeFactory.CreateScope();
                IMediator mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
                await mediator.Send(new ReportTosViolationCommand
                {
                    GamingPCId = rig.GamingPCId,
                    Detector = ViolationDetector.WazuhStopped,
                    Severity = ViolationSeverity.Record,
                    Detail = $"Wazuh was last seen running at {lastRunning:u}",
                    Metadata =
                    [
                        new Metadata { Key = "wazuhLastRunning", Value = lastRunning.ToString("O") }
                    ]
                }, cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Any failure other than cancellation is logged and swallowed, so the remaining
                // rigs are still checked. Cancellation propagates and ends the loop.
                _logger.LogError(exception,
                    "Failed to report the Wazuh stop on Rig {RigId} (Agent {AgentId})",
                    rig.Id, rig.GamingPCId);
            }
        }
    }
}
