/*
 * Reacts to an agent's report of whether its Unified Write Filter is on. It first records that
 * flag on the PC's status and then drives the matching rig through its lifecycle. The rig's
 * current state and the reported flag pick one private handler. Each handler either changes the
 * rig's State directly or sends a MediatR command for WDAC deployment, maintenance, a reset chain
 * or session termination. Every path through HandleAsync ends with SaveChangesAsync on the shared
 * unit of work, so the recorded status and any rig changes made here are committed when the
 * message is done.
 */
using JalnoNia._Bus.Model;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Commands;
using JalnoNia.Web.Service.Commands.BareMetal;
using MediatR;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Web.Service.Services.BareMetalReports;

/// <summary>
/// Consumes UwfStatusMessage used to orchestrate the rig lifecycle from the UWF state and rig state.
/// </summary>
public class UwfStatusHandler : BareMetalReportHandler<UwfStatusMessage> {
    private readonly IUnitOfWork unitOfWork;
    private readonly IMediator mediator;
    private readonly ILogger<UwfStatusHandler> logger;

    public UwfStatusHandler(IUnitOfWork unitOfWork, IMediator mediator, ILogger<UwfStatusHandler> logger) {
        this.unitOfWork = unitOfWork;
        this.mediator   = mediator;
        this.logger     = logger;
    }


    /// <inheritdoc/>
    protected override async Task HandleAsync(UwfStatusMessage statusMessage, CancellationToken cancellationToken) {
        // The filter state is recorded before the rig lookup, so it is stored even when no rig is
        // found or no action follows.
        await RecordFilterStateAsync(statusMessage, cancellationToken);

        GamingRigRepository gamingRigRepository = unitOfWork.GetRepository<GamingRigRepository>();
        GamingRig? gamingRig = await gamingRigRepository.FindByGamingPcIdAsync(statusMessage.AgentId, cancellationToken);

        // The save still runs on each early return so that pending changes from the status merge
        // are committed.
        if (gamingRig is null) {
            logger.LogWarning("Gaming rig with AgentId = {AgentId} not found in database", statusMessage.AgentId);
            await unitOfWork.SaveChangesAsync(cancellationToken);
            return;
        }

        // An INACTIVE rig is left untouched, but the report's status is still stored.
        if (gamingRig.State is GamingRigState.INACTIVE) {
            logger.LogInformation("Gaming rig state is INACTIVE, no action taken. GamingRigId = {GamingRigId}", gamingRig.Id);
            await unitOfWork.SaveChangesAsync(cancellationToken);
            return;
        }

        // A rig awaiting approval takes no action until the machine is approved.
        if (gamingRig.State is GamingRigState.INITIALIZING or GamingRigState.SETUP_SESSION) {
            logger.LogInformation(
                "Gaming rig is in {State}, UWF stays off until the machine is approved. GamingRigId = {GamingRigId}",
                gamingRig.State, gamingRig.Id);
            await unitOfWork.SaveChangesAsync(cancellationToken);
            return;
        }

        // Each arm calls its method at once, so the work starts here and is awaited below before
        // saving. GAMING_SESSION matches either flag; any other state reaches
        // ReportUnexpectedState. Example: UWF on with AVAILABLE moves the rig to RESETTING and
        // deploys WDAC. The next report, UWF on with RESETTING, goes to FinishMaintenanceAsync,
        // which deploys WDAC again unless a maintenance hold is set.
        Task task = (statusMessage.UWFEnabled, gamingRig.State) switch {
            (true, GamingRigState.AVAILABLE)           => RedeployWdacToRestartedRigAsync(gamingRig, cancellationToken),
            (true, GamingRigState.RESETTING)           => FinishMaintenanceAsync(gamingRig, cancellationToken),
            (true, GamingRigState.STOPPING_SESSION)    => RestartResetChainAsync(gamingRig, cancellationToken),
            (false, GamingRigState.AVAILABLE)          => RecoverUnfrozenAvailableRigAsync(gamingRig, cancellationToken),
            (false, GamingRigState.RESETTING)          => ResumeInterruptedResetAsync(gamingRig, cancellationToken),
            (false, GamingRigState.STOPPING_SESSION)   => RunSessionEndMaintenanceAsync(gamingRig, cancellationToken),
            (_, GamingRigState.GAMING_SESSION)      => AbandonInterruptedGamingSessionAsync(gamingRig, cancellationToken),
            _ => ReportUnexpectedState(gamingRig, statusMessage.UWFEnabled)
        };

        // The handler must finish before the save, since handlers such as
        // RedeployWdacToRestartedRigAsync change the rig's State in memory.
        await task;
        await unitOfWork.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Records the reported UWF state on the PC's status under UwfEnabled.ps1.
    /// </summary>
    private async Task RecordFilterStateAsync(UwfStatusMessage statusMessage, CancellationToken cancellationToken) {
        GamingPCRepository gamingPCRepository = unitOfWork.GetRepository<GamingPCRepository>();
        GamingPC? gamingPC = await gamingPCRepository.GetForUpdateAsync(statusMessage.AgentId, cancellationToken);

        // A missing PC is only logged, and the caller goes on to handle the rig regardless.
        if (gamingPC is null) {
            logger.LogWarning("GamingPC with AgentId = {AgentId} not found in database", statusMessage.AgentId);
            return;
        }

        // Only the UwfEnabled.ps1 entry is supplied, keyed by that script name, with the reported
        // flag as its value.
        await gamingPCRepository.MergeStatusAsync(
            gamingPC,
            new Dictionary<string, bool> {
                ["UwfEnabled.ps1"] = statusMessage.UWFEnabled
            },
            cancellationToken
        );
    }

    /// <summary>
    /// The rig is AVAILABLE and frozen but has restarted. Its State is set to RESETTING first,
    /// keeping it out of AVAILABLE while WDAC is handled, and then EnableWdacCommand is sent for
    /// its PC.
    /// </summary>
    private async Task RedeployWdacToRestartedRigAsync(GamingRig gamingRig, CancellationToken cancellationToken) {
        gamingRig.State = GamingRigState.RESETTING;
        logger.LogInformation(
            "Gaming rig UWF enabled but restarted, state set to RESETTING while WDAC is deployed. GamingRigId = {GamingRigId}",
            gamingRig.Id);
        await mediator.Send(new EnableWdacCommand(gamingRig.GamingPCId), cancellationToken);
    }

    /// <summary>
    /// With UWF off, an AVAILABLE rig is not in its expected frozen state, so maintenance and
    /// restart are requested; the State is left AVAILABLE here.
    /// </summary>
    private async Task RecoverUnfrozenAvailableRigAsync(GamingRig gamingRig, CancellationToken cancellationToken) {
        logger.LogWarning(
            "Gaming rig UWF disabled but state is AVAILABLE (spontaneous reboot?). Sending maintenance to recover. GamingRigId = {GamingRigId}",
            gamingRig.Id);
        await mediator.Send(new MaintenanceAndRestartSessionCommand(gamingRig.GamingPCId), cancellationToken);
    }

    /// <summary>
    /// A frozen rig that is still ending a session restarts the reset chain through
    /// InitialResetGamingRigCommand with AgentReset recovery.
    /// </summary>
    private async Task RestartResetChainAsync(GamingRig gamingRig, CancellationToken cancellationToken) {
        logger.LogInformation(
            "Gaming rig UWF enabled while STOPPING_SESSION; restarting the reset chain. GamingRigId = {GamingRigId}",
            gamingRig.Id);
        await mediator.Send(
            new InitialResetGamingRigCommand(gamingRig, RigRecovery.AgentReset),
            cancellationToken
        );
    }

    /// <summary>
    /// UWF off while stopping a session leads to the same maintenance command as the other unfrozen
    /// cases, and the State is not changed here.
    /// </summary>
    private async Task RunSessionEndMaintenanceAsync(GamingRig gamingRig, CancellationToken cancellationToken) {
        logger.LogInformation(
            "Gaming rig UWF disabled while STOPPING_SESSION; running maintenance. GamingRigId = {GamingRigId}",
            gamingRig.Id);
        await mediator.Send(new MaintenanceAndRestartSessionCommand(gamingRig.GamingPCId), cancellationToken);
    }

    private async Task ResumeInterruptedResetAsync(GamingRig gamingRig, CancellationToken cancellationToken) {
        logger.LogInformation(
            "Gaming rig UWF disabled, state kept to RESETTING. Continuing with maintenance. GamingRigId = {GamingRigId}",
            gamingRig.Id);
        await mediator.Send(new MaintenanceAndRestartSessionCommand(gamingRig.GamingPCId), cancellationToken);
    }

    private async Task FinishMaintenanceAsync(GamingRig gamingRig, CancellationToken cancellationToken) {
        // A maintenance hold on the PC sends the rig back through the reset chain instead of
        // deploying WDAC.
        if (gamingRig.GamingPC.MaintenanceHold) {
            logger.LogInformation(
                "Gaming rig UWF enabled after maintenance but the maintenance hold is set; restarting the reset chain. GamingRigId = {GamingRigId}",
                gamingRig.Id);
            await mediator.Send(
                new InitialResetGamingRigCommand(gamingRig, RigRecovery.AgentReset),
                cancellationToken
            );
            return;
        }

        logger.LogInformation(
            "Gaming rig UWF enabled, deploying WDAC; staying RESETTING until the policy is active. GamingRigId = {GamingRigId}",
            gamingRig.Id);
        // The State is not changed, so the rig stays RESETTING after this report.
        await mediator.Send(new EnableWdacCommand(gamingRig.GamingPCId), cancellationToken);
    }

    /// <summary>
    /// The agent reported while the server believes a session is running: the rig was
    /// restarted, so the latest session is ended with the INTERRUPTED TERMINATION_REASON
    /// before the reset chain restarts.
    /// </summary>
    private async Task AbandonInterruptedGamingSessionAsync(GamingRig gamingRig, CancellationToken cancellationToken) {
        logger.LogInformation(
            "Gaming rig in gaming session but was restarted. GamingRigId = {GamingRigId}",
            gamingRig.Id);

        GamingSessionRepository gamingSessionRepository = unitOfWork.GetRepository<GamingSessionRepository>();
        GamingSession? latestGamingSession =
            await gamingSessionRepository.GetGamingSessionByGamingRigIdAsync(gamingRig.Id, cancellationToken);

        // If no session is found, the reset chain below still starts.
        if (latestGamingSession is not null) {
            // The latest session is fetched again with GetForUpdateAsync before it is passed to
            // TerminateGamingSessionCommand with RIG_RESTARTED.
            GamingSession? gamingSession = await gamingSessionRepository.GetForUpdateAsync(latestGamingSession.Id, cancellationToken);

            if (gamingSession is not null) {
                await mediator.Send(
                    new TerminateGamingSessionCommand(gamingSession, TerminationReason.RIG_RESTARTED),
                    cancellationToken
                );
            }
        }

        await mediator.Send(
            new InitialResetGamingRigCommand(gamingRig, RigRecovery.AgentReset),
            cancellationToken
        );
    }

    /// <summary>
    /// Logs at error level and completes at once, so the caller still saves the recorded status.
    /// </summary>
    private Task ReportUnexpectedState(GamingRig gamingRig, bool uwfEnabled) {
        logger.LogError(
            "Unexpected state, no action taken. GamingRigId = {GamingRigId}, UWFEnabled = {UWFEnabled}, State = {State}",
            gamingRig.Id, uwfEnabled, gamingRig.State);
        return Task.CompletedTask;
    }
}
