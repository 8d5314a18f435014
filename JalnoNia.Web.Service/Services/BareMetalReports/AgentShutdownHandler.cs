/*
 * Handles an agent's report that it is shutting down. It looks up the rig by the agent id and
 * stops, logging only, when the rig is unknown or when the shutdown came with a system shutdown.
 * Otherwise the agent service was stopped by hand while the system stayed up. The handler then
 * loads the rig's last gaming session, logs how long ago that session ended, and sends a ToS
 * violation command through the mediator. Nothing is saved through the unit of work here.
 */
using JalnoNia._Bus.Model;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Commands;
using MediatR;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Web.Service.Services.BareMetalReports;

public class AgentShutdownHandler :
    BareMetalReportHandler<AgentShutdownStatusMessage>
{
    private readonly IUnitOfWork unitOfWork;
    private readonly IMediator mediator;
    private readonly ILogger<AgentShutdownHandler> logger;

    public AgentShutdownHandler(
        IUnitOfWork unitOfWork,
        IMediator mediator,
        ILogger<AgentShutdownHandler> logger)
    {
        this.unitOfWork = unitOfWork;
        this.mediator = mediator;
        this.logger = logger;
    }

    protected override async Task HandleAsync(
        AgentShutdownStatusMessage statusMessage,
        CancellationToken cancellationToken)
    {
        var gamingRigRepository =
            this.unitOfWork.GetRepository<GamingRigRepository>();
        var gamingRig = await gamingRigRepository.FindByGamingPcIdAsync(
            statusMessage.AgentId,
            cancellationToken);
        // An unknown agent is logged as an error and dropped, so no violation is reported for it.
        if (gamingRig == null)
        {
            this.logger.LogError(
                "Gaming rig with AgentId = {AgentId} not found in database",
                statusMessage.AgentId);
            return;
        }

        // A shutdown flagged as a system shutdown is only logged at information level. It returns
        // before the session lookup and the violation command.
        if (statusMessage.SystemShutdown)
        {
            this.logger.LogInformation(
                "Agent shutdown reported - system. AgentId = {AgentId}, GamingRigId = {GamingRigId}, GamingRigState = {GamingRigState}",
                statusMessage.AgentId,
                gamingRig.Id,
                gamingRig.State);
            return;
        }

        var sessionRepository =
            this.unitOfWork.GetRepository<GamingSessionRepository>();
        // The result can be null when the rig has no session. Every later use goes through ?. and
        // handles that case.
        var lastSession =
            await sessionRepository.GetLastGamingSessionByGamingRigIdAsync(
                gamingRig.Id,
                cancellationToken);

        // This is the number of seconds since the last session's Terminated time. It is null when
        // there is no session or Terminated has no value. For example, a session terminated 90
        // seconds before UtcNow gives 90.0.
        var terminatedBeforeSeconds = lastSession?.Terminated is DateTime terminated
            ? (DateTime.UtcNow - terminated).TotalSeconds
            : (double?)null;

        // The gamer id and session state are logged as null when no session exists.
        this.logger.LogWarning(
            "Agent shutdown reported - manual. AgentId = {AgentId}, GamingRigId = {GamingRigId}, GamerId = {GamerId}, TerminatedBeforeSeconds = {TerminatedBeforeSeconds}, GamingRigState = {GamingRigState}, LastSessionState = {LastSessionState}",
            statusMessage.AgentId,
            gamingRig.Id,
            lastSession?.GamerId,
            terminatedBeforeSeconds,
            gamingRig.State,
            lastSession?.State);

        // Service stopped while the rig is up.
        await this.mediator.Send(new ReportTosViolationCommand
        {
            GamingPCId = statusMessage.AgentId,
            Detector = ViolationDetector.AgentServiceStopped,
            Severity = ViolationSeverity.DisplayWarning
        }, cancellationToken);
    }
}
