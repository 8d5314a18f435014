/*
 * Handles a reported terms-of-service violation on a gaming PC. It finds the rig, decides whether
 * a session is active, and otherwise only writes an event log. For an active session it raises the
 * reported severity by the gamer's score and, unless it is Record, terminates the session through
 * a mediator command. It then applies a score change or a ban, logs the event and sends a hard
 * reset for the rig. Each path that adds an event log ends with one SaveChangesAsync on the unit
 * of work, whose repositories the properties fetch on each access.
 */
using JalnoNia._Common.Extensions;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using Microsoft.Extensions.Logging;
using JalnoNia._Common.Constants;

namespace JalnoNia.Web.Service.Commands;

public class ReportTosViolationCommand : IRequest {
    public required string GamingPCId { get; init; }
    public required ViolationDetector Detector { get; init; }
    public required ViolationSeverity Severity { get; init; }
    public string? Detail { get; init; }
    /// <summary>
    /// Defaults to the UTC time at which the command object is built when the sender sets nothing.
    /// </summary>
    public DateTime DetectedAt { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// Defaults to empty; these entries are appended after the handler's own detector, severity and
    /// enforced keys in the event log.
    /// </summary>
    public List<Metadata> Metadata { get; init; } = [];
}

public class ReportTosViolationCommandHandler : IRequestHandler<ReportTosViolationCommand> {
    private readonly IUnitOfWork     _unitOfWork;
    private readonly IMediator       _mediator;
    private readonly ILogger<ReportTosViolationCommandHandler> _logger;

    private GamingRigRepository     gamingRigRepository     => _unitOfWork.GetRepository<GamingRigRepository>();
    private GamingSessionRepository gamingSessionRepository => _unitOfWork.GetRepository<GamingSessionRepository>();
    private GamerRepository         gamerRepository         => _unitOfWork.GetRepository<GamerRepository>();

    public ReportTosViolationCommandHandler(IUnitOfWork unitOfWork, IMediator mediator, ILogger<ReportTosViolationCommandHandler> logger) {
        _unitOfWork = unitOfWork;
        _mediator   = mediator;
        _logger     = logger;
    }

    public async Task Handle(ReportTosViolationCommand request, CancellationToken cancellationToken) {
        // An unknown PC id ends handling after a warning, with no event log and no save.
        GamingRig? gamingRig = await gamingRigRepository.FindByGamingPcIdAsync(request.GamingPCId, cancellationToken);
        if (gamingRig is null) {
            _logger.LogWarning("TosViolation from unknown AgentId = {AgentId}, Detector = {Detector}", request.GamingPCId, request.Detector);
            return;
        }

        GamingSession? session = await gamingSessionRepository.GetGamingSessionByGamingRigIdAsync(gamingRig.Id, cancellationToken);
        // A session only counts when the rig's state is also GAMING_SESSION; a found session on a
        // rig in any other state is handled like no session.
        bool           duringSession = session is not null && gamingRig.State == GamingRigState.GAMING_SESSION;

        _logger.LogWarning(
            "TosViolation Detector={Detector} Severity={Severity} GamingRigId={GamingRigId} AgentId={AgentId} " +
            "RigState={RigState} DuringGamingSession={DuringGamingSession} Detail={Detail} DetectedAt={DetectedAt}",
            request.Detector, request.Severity, gamingRig.Id, request.GamingPCId,
            gamingRig.State, duringSession, request.Detail, request.DetectedAt);

        string reason = BuildReason(request);

        if (!duringSession) {
            // Without an active session there is nobody to act against: only leave an audit trail.
            await AddEventLogAsync(request, gamingRig, null, "Rule violation detected with no active gaming session: " + reason, request.Severity, false, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            return;
        }

        // The null-forgiving operator holds because duringSession is true only when session is not
        // null.
        Gamer? gamer = await gamerRepository.FindAsync(session!.GamerId, cancellationToken: cancellationToken);
        if (gamer is null) {
            _logger.LogError("TosViolation on GamingRigId={GamingRigId} but GamerId={GamerId} was not found", gamingRig.Id, session.GamerId);
            await AddEventLogAsync(request, gamingRig, session, "Rule violation detected but the gamer was not found: " + reason, request.Severity, false, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            return;
        }

        // A warning turns into a ban once the gamer's score is below -10.
        ViolationSeverity severity = Escalate(request.Severity, gamer.Score);

        // Record never ends the session: it is logged with enforced set to true, which gives a
        // WARNING event log.
        if (severity == ViolationSeverity.Record) {
            await AddEventLogAsync(request, gamingRig, session, "Rule violation recorded: " + reason, severity, true, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            return;
        }

        // Lock the session before ending it.
        GamingSession? gamingSession = await gamingSessionRepository.GetForUpdateAsync(session.Id, cancellationToken);
        // If the locked reload finds nothing, the handler returns without an event log and without
        // saving.
        if (gamingSession is null) {
            _logger.LogWarning("TosViolation on GamingRigId={GamingRigId}: session {SessionId} vanished before it could be terminated", gamingRig.Id, session.Id);
            return;
        }

        // The session returned by the termination command replaces the locked one and supplies the
        // GamerId and Id used below.
        gamingSession = await _mediator.Send(new TerminateGamingSessionCommand(gamingSession, TerminationReason.TOS_VIOLATION), cancellationToken);

        // TerminateSession, and any other severity not tested here, skips both branches: the
        // session ends and the rig is reset, but the score is unchanged and no ban is set.
        if (severity == ViolationSeverity.DisplayWarning) {
            await _mediator.Send(new ChangeGamerScoreCommand(gamer, gamingSession, GamerScoreType.TosViolation), cancellationToken);
        }
        else if (severity == ViolationSeverity.Ban) {
            // BannedBy is "system/" plus the lowercased detector name, so the Wazuh detector gives
            // "system/wazuh"; the reset's RequestedBy uses the same form.
            await _mediator.Send(new SetGamerBanCommand() {
                GamerId  = gamingSession.GamerId,
                IsBanned = true,
                Reason   = reason,
                BannedBy = "system/" + request.Detector.ToString().ToLowerInvariant()
            }, cancellationToken);
        }

        await AddEventLogAsync(request, gamingRig, gamingSession, DescribeAction(severity) + ": " + reason, severity, true, cancellationToken);

        // Hard reset the rig so that its image is restored.
        await _mediator.Send(new InitialResetGamingRigCommand(gamingRig, RigRecovery.HardReset) {
            ResetReason     = SmartPlugResetReason.TOS_VIOLATION,
            RequestedBy     = "system/" + request.Detector.ToString().ToLowerInvariant(),
            GamingSessionId = gamingSession.Id
        }, cancellationToken);

        // The enforced event log added above is only persisted by this save, after the reset
        // command has been sent.
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Only DisplayWarning can change: a score of -11 turns it into Ban, while -10 keeps it a
    /// warning; every other severity passes through unchanged.
    /// </summary>
    private static ViolationSeverity Escalate(ViolationSeverity severity, int gamerScore) {
        if (severity == ViolationSeverity.DisplayWarning && gamerScore < -10)
            return ViolationSeverity.Ban;
        return severity;
    }

    private Task<EventLog> AddEventLogAsync(ReportTosViolationCommand request, GamingRig gamingRig, GamingSession? session, string description, ViolationSeverity severity, bool enforced, CancellationToken cancellationToken) {
        // Only an enforced Record gives WARNING; an unenforced entry, even one with Record
        // severity, and any enforced termination, warning or ban get CRITICAL.
        EventLogSeverity logSeverity = enforced && severity == ViolationSeverity.Record ? EventLogSeverity.WARNING : EventLogSeverity.CRITICAL;

        // The fixed keys come first, with severity stored as the enum's integer value; caller
        // metadata follows, so a caller key equal to one of these appears as a second entry.
        List<Metadata> metadata = [
            new Metadata() { Key = "detector", Value = request.Detector.ToString() },
            new Metadata() { Key = "severity", Value = ((int)severity).ToString()   },
            new Metadata() { Key = "enforced", Value = enforced.ToString()          },
            ..request.Metadata
        ];

        // The description is cut to the shared free-text limit, and the session and gamer ids stay
        // null when no session is passed.
        return gamingSessionRepository.AddEventLogAsync(new EventLog() {
            Severity        = logSeverity,
            Description     = description.Truncate(Constants.MaxFreeTextLength),

            GamingSessionId = session?.Id,
            GamerId         = session?.GamerId,
            GamingRigId     = gamingRig.Id,
            GamingPCId      = gamingRig.GamingPCId,
            Metadata        = metadata,
            Created         = DateTime.UtcNow
        }, cancellationToken);
    }

    private static string BuildReason(ReportTosViolationCommand request) {
        string what = request.Detector switch {
            ViolationDetector.Wdac     => "UWF write filter tampering blocked by Application Control",
            ViolationDetector.Wazuh    => "Security monitoring rule triggered on the rig",
            ViolationDetector.AgentServiceStopped => "The management agent service was stopped by hand during the session",
            ViolationDetector.WazuhStopped        => "The security monitoring service was stopped during the session",
            _                          => "Terms of service violation detected on the rig"
        };

        // A null, empty or whitespace Detail leaves the detector text alone; otherwise it is
        // joined with a colon, so Wazuh with Detail "rule 5" gives "Security monitoring rule
        // triggered on the rig: rule 5".
        return string.IsNullOrWhiteSpace(request.Detail) ? what : what + ": " + request.Detail;
    }

    /// <summary>
    /// Gives the prefix of the enforced event log's description; any unlisted severity gets a
    /// generic text.
    /// </summary>
    private static string DescribeAction(ViolationSeverity severity) => severity switch {
        ViolationSeverity.Record           => "Rule violation recorded",
        ViolationSeverity.TerminateSession => "Session terminated and the machine ordered to power down",
        ViolationSeverity.DisplayWarning   => "Session terminated, gamer warned and the machine ordered to power down",
        ViolationSeverity.Ban              => "Session terminated, gamer banned and the machine ordered to power down",
        _                                  => "Rule violation handled"
    };
}
