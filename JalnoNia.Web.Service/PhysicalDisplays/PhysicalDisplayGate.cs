using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Commands;
using JalnoNia.Web.Service.Services.BareMetalReports;
using JalnoNia.Web.Service.Health;
using JalnoNia._Common.Exceptions;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Npgsql;

namespace JalnoNia.Web.Service.PhysicalDisplays;

/// <summary>
/// Takes a gaming rig that has a display other than Parsec's connected out of the offer, and
/// restarts it once the display is gone. A session is ended only when the operator turned that on.
/// </summary>
public class PhysicalDisplayGate
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMediator _mediator;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IOptions<PhysicalDisplayOptions> _options;
    private readonly ILogger<PhysicalDisplayGate> _logger;

    /// <summary>
    /// How many times the transaction is tried when the rig's row lock is not available.
    /// </summary>
    private const int LockAttempts = 5;

    /// <summary>
    /// How far back a restart or WDAC request for the rig is taken to still be in flight.
    /// </summary>
    private static readonly TimeSpan InFlightWindow = TimeSpan.FromMinutes(15);

    /// <summary>
    /// How long to wait before the transaction is tried again.
    /// </summary>
    private static readonly TimeSpan LockRetryDelay = TimeSpan.FromMilliseconds(300);

    public PhysicalDisplayGate(
        IUnitOfWork unitOfWork,
        IMediator mediator,
        IServiceScopeFactory scopeFactory,
        IOptions<PhysicalDisplayOptions> options,
        ILogger<PhysicalDisplayGate> logger)
    {
        _unitOfWork = unitOfWork;
        _mediator = mediator;
        _scopeFactory = scopeFactory;
        _options = options;
        _logger = logger;
    }

    private GamingRigRepository gamingRigRepository => _unitOfWork.GetRepository<GamingRigRepository>();

    /// <summary>
    /// Every public method returns without acting while DelistRigs is off.
    /// </summary>
    private bool Enforced => _options.Value.DelistRigs;

    /// <summary>
    /// Why a physical display makes the rig not offerable, or null when none does.
    /// </summary>
    public string? WhyNotOfferable(GamingPC gamingPC)
    {
        if (!Enforced)
            return null;

        // Compared with false, so a check with no verdict never holds the rig back; only a
        // reported failure does.
        if (RigCheckResults.ReadResult(gamingPC, "PhysicalDisplayAbsent") == false)
            return "a monitor or a virtual display other than Parsec's is connected";

        // Checked second, so a display that is still connected gives the more specific reason.
        if (RigCheckResults.ReadResult(gamingPC, "NoPhysicalDisplaySinceBoot") == false)
            return "a monitor or a virtual display other than Parsec's was connected since the machine last started, so it has to restart first";

        return null;
    }

    /// <summary>
    /// Logs and records in the rig's event log that the rig is not offered, and why.
    /// </summary>
    public async Task RecordHeldAsync(GamingRig gamingRig, string why, CancellationToken cancellationToken)
    {
        _logger.LogWarning(
            "Gaming rig {GamingRigId} finished maintenance but is not offered: {Why}",
            gamingRig.Id, why);

        await AddEventLogAsync(
            gamingRig,
            EventLogSeverity.WARNING,
            $"The machine is not offered to gamers: {why}. It restarts and is offered again once the display is gone.",
            cancellationToken);
    }

    /// <summary>
    /// Acts on a display other than Parsec's found on the rig: takes an available rig off the
    /// offer, or ends the session when the monitor is physical and ending sessions is on. Returns
    /// what was done, or null when the rig is not acted on at all.
    /// </summary>
    public async Task<PhysicalDisplayAction?> TakeOutOfPlayAsync(
        GamingRig gamingRig, bool physical, CancellationToken cancellationToken)
    {
        if (!Enforced)
            return null;

        // A row lock that is not available is retried a few times.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // Each attempt builds its own scope, so a failed transaction leaves nothing in the
                // next attempt's unit of work.
                return await TakeOutOfPlayUnderLockAsync(gamingRig.Id, physical, cancellationToken);
            }
            catch (Exception ex) when (attempt < LockAttempts && IsLockNotAvailable(ex))
            {
                // Cancellation during the delay throws instead of retrying.
                await Task.Delay(LockRetryDelay, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Restarts a taken-down rig whose display is gone but was seen since the machine started,
    /// unless a restart or WDAC request is already in flight for it. Returns whether it did.
    /// </summary>
    public async Task<bool> ReleaseHeldRigAsync(GamingRig gamingRig, CancellationToken cancellationToken)
    {
        // Only INACTIVE rigs are released; that is the state TakeOutOfPlayAsync puts an available
        // rig in.
        if (!Enforced || gamingRig.State != GamingRigState.INACTIVE)
            return false;

        // Restarts only when the display is gone now (true) and the since-boot check failed
        // (false). A missing verdict on either leaves the rig as it is.
        if (RigCheckResults.ReadResult(gamingRig.GamingPC, "PhysicalDisplayAbsent") != true ||
            RigCheckResults.ReadResult(gamingRig.GamingPC, "NoPhysicalDisplaySinceBoot") != false)
        {
            return false;
        }

        var requestRepository = _unitOfWork.GetRepository<RequestRepository>();
        var since = DateTime.UtcNow - InFlightWindow;

        // A request of either kind newer than 15 minutes means a restart is already coming, so no
        // second one is sent.
        if (await requestRepository.HasActiveRequestAsync(gamingRig.GamingPCId, "MaintenanceAndRestartSession", since, cancellationToken) ||
            await requestRepository.HasActiveRequestAsync(gamingRig.GamingPCId, "EnableWdac", since, cancellationToken))
        {
            return false;
        }

        _logger.LogInformation(
            "Display other than Parsec's gone from gaming rig {GamingRigId}; restarting it before it is offered again.",
            gamingRig.Id);

        // Sent before the event log entry, so if Send throws, no entry claims a restart.
        await _mediator.Send(
            new InitialResetGamingRigCommand(gamingRig, RigRecovery.AgentReset), cancellationToken);

        await AddEventLogAsync(
            gamingRig, EventLogSeverity.INFO,
            "The display is gone; the machine restarts and is offered again after its maintenance.",
            cancellationToken);

        return true;
    }

    /// <summary>
    /// One attempt, in its own scope and transaction, with the rig locked for update.
    /// </summary>
    private async Task<PhysicalDisplayAction?> TakeOutOfPlayUnderLockAsync(
        string gamingRigId, bool physical, CancellationToken cancellationToken)
    {
        // A separate scope keeps the transaction and the row lock out of the injected unit of
        // work.
        using var scope = _scopeFactory.CreateScope();
        var scopedUnitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
        var scopedMediator = scope.ServiceProvider.GetRequiredService<IMediator>();

        GamingRig? sessionEndedOn = null;

        var action = await scopedUnitOfWork.ExecuteInTransactionAsync(async () =>
        {
            // Locks the rig's row for the rest of the transaction.
            var rig = await scopedUnitOfWork.GetRepository<GamingRigRepository>()
                .GetForUpdateAsync(gamingRigId, cancellationToken) ?? throw new GamingRigNotFoundException();

            switch (rig.State)
            {
                // The rig becomes INACTIVE, and only ReleaseHeldRigAsync brings it back, after a
                // restart.
                case GamingRigState.AVAILABLE:
                    rig.State = GamingRigState.INACTIVE;
                    rig.LastUpdate = DateTime.UtcNow;

                    _logger.LogWarning(
                        "Display other than Parsec's on gaming rig {GamingRigId} (physical: {Physical}): taken off the offer.",
                        rig.Id, physical);

                    return new PhysicalDisplayAction(
                        "Taken off the offer until the display is gone and the machine has restarted.",
                        DuringSession: false);

                // A physical monitor during a session is the only case that can end the session.
                case GamingRigState.GAMING_SESSION when physical:
                    // With EndSessions off, the state stays GAMING_SESSION and nothing is changed.
                    if (!_options.Value.EndSessions)
                    {
                        _logger.LogWarning(
                            "Physical monitor on gaming rig {GamingRigId} during a session; ending sessions is off, so the session keeps running.",
                            rig.Id);

                        return new PhysicalDisplayAction(
                            "Recorded only: ending sessions is off, so the session keeps running. The machine is not offered again until the monitor is unplugged and it has restarted.",
                            DuringSession: true);
                    }

                    await EndSessionAsync(rig, scopedUnitOfWork, scopedMediator, cancellationToken);
                    // The restart is sent only after the transaction commits; see below.
                    sessionEndedOn = rig;

                    return new PhysicalDisplayAction(
                        "The gaming session was ended so the player cannot be watched, and the machine restarts. It is offered again once the monitor is unplugged.",
                        DuringSession: true);

                // A virtual display during a session never ends it.
                case GamingRigState.GAMING_SESSION:
                    _logger.LogInformation(
                        "Virtual display on gaming rig {GamingRigId} during a session; the player's own tool, so the session keeps running.",
                        rig.Id);

                    return new PhysicalDisplayAction(
                        "Recorded only: a virtual display started during the session is the player's own tool, so the session keeps running; the restart at its end removes it.",
                        DuringSession: true);

                // Any other state changes nothing and returns null.
                default:
                    return null;
            }
        }, cancellationToken);

        if (sessionEndedOn is not null)
        {
            // After the transaction, so a failure here does not undo the ended session.
            await scopedMediator.Send(new InitialResetGamingRigCommand(sessionEndedOn, RigRecovery.AgentReset), cancellationToken);
            // Saves what the restart command left pending in the scoped unit of work, since the
            // transaction has already committed.
            await scopedUnitOfWork.SaveChangesAsync(cancellationToken);
        }

        return action;
    }

    /// <summary>
    /// Whether the exception, or the one inside it, is PostgreSQL's lock_not_available.
    /// </summary>
    internal static bool IsLockNotAvailable(Exception ex) =>
        (ex as PostgresException)?.SqlState == PostgresErrorCodes.LockNotAvailable ||
        (ex.InnerException as PostgresException)?.SqlState == PostgresErrorCodes.LockNotAvailable;

    /// <summary>
    /// Runs inside the transaction, and the session is fetched for update like the rig.
    /// </summary>
    private async Task EndSessionAsync(
        GamingRig rig, IUnitOfWork scopedUnitOfWork, IMediator scopedMediator, CancellationToken cancellationToken)
    {
        var session = await scopedUnitOfWork.GetRepository<GamingSessionRepository>()
            .GetForUpdateByGamingRigIdAsync(rig.Id, cancellationToken);

        // With no open session nothing is terminated, but the caller still marks the rig for the
        // restart.
        if (session is not null)
        {
            _logger.LogWarning(
                "Physical monitor on gaming rig {GamingRigId} during session {SessionId}: ending the session.",
                rig.Id, session.Id);

            await scopedMediator.Send(
                new TerminateGamingSessionCommand(session, reason: TerminationReason.PHYSICAL_DISPLAY_CONNECTED), cancellationToken);
        }
        else
        {
            // No open session: the rig is still restarted.
            _logger.LogWarning(
                "Physical monitor on gaming rig {GamingRigId} in GAMING_SESSION, but no open session was found; restarting the rig.",
                rig.Id);
        }
    }

    /// <summary>
    /// Goes through the injected unit of work, not the scope of TakeOutOfPlayUnderLockAsync.
    /// Nothing in this class saves it.
    /// </summary>
    private Task<EventLog> AddEventLogAsync(
        GamingRig gamingRig, EventLogSeverity severity, string description, CancellationToken cancellationToken) =>
        gamingRigRepository.AddEventLogAsync(new EventLog
        {
            Severity = severity,
            Created = DateTime.UtcNow,
            Description = description,
            GamingRigId = gamingRig.Id,
            GamingPCId = gamingRig.GamingPCId
        }, cancellationToken);
}
