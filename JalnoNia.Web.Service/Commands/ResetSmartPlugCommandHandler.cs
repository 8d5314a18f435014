/*
 * Power-cycles a gaming rig's smart plug when its agent is judged unresponsive or stuck. The
 * handler loads the rig, its last session and the plug's consecutive-reset count, then decides up
 * front whether the gamer should be penalized. It ends a still-open session through
 * TerminateGamingSessionCommand, logs the reset attempt and sends RequestSmartPlugResetCommand.
 * Only after that does it apply any penalty, through ChangeGamerScoreCommand and an update of the
 * session's termination reason. An unknown rig id makes it return quietly instead of throwing.
 */
using JalnoNia._Bus.Model;
using JalnoNia._Common.Constants;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.SmartPlugs;
using MediatR;

namespace JalnoNia.Web.Service.Commands
{
    public class ResetSmartPlugCommandHandler : IRequestHandler<ResetSmartPlugCommand>
    {
        #region Attributes

        private readonly IUnitOfWork _unitOfWork;
        private readonly IMediator _mediator;

        /// <summary>
        /// Recorded as the requester of every plug reset this handler issues.
        /// </summary>
        private const string RequestedBy = "system/agent-online-check";

        #region Repositories

        private GamingRigRepository gamingRigRepository => _unitOfWork.GetRepository<GamingRigRepository>();

        private GamingSessionRepository gamingSessionRepository => _unitOfWork.GetRepository<GamingSessionRepository>();

        private GamerRepository gamerRepository => _unitOfWork.GetRepository<GamerRepository>();

        private RequestRepository requestRepository => _unitOfWork.GetRepository<RequestRepository>();

        private SmartPlugRepository smartPlugRepository => _unitOfWork.GetRepository<SmartPlugRepository>();

        #endregion

        #endregion

        #region Constructors

        public ResetSmartPlugCommandHandler(IUnitOfWork unitOfWork, IMediator mediator)
        {
            _unitOfWork = unitOfWork;
            _mediator = mediator;
        }

        #endregion

        #region Methods

        public async Task Handle(ResetSmartPlugCommand request, CancellationToken cancellationToken)
        {
            var gamingRig = await gamingRigRepository.FindAsync(request.Id, false, cancellationToken);

            if (gamingRig is null)
                return;

            var lastGamingSession = await gamingSessionRepository.GetLastGamingSessionByGamingRigIdAsync(gamingRig.Id, cancellationToken);

            var smartPlug = await smartPlugRepository.FindPlugAsync(gamingRig.GamingPCId, cancellationToken);

            // A rig with no plug found counts as zero previous resets.
            int consecutiveResets = smartPlug?.ConsecutiveResets ?? 0;

            // The penalty decision is fixed before anything is terminated in this call. It applies
            // only to a session that was already TERMINATED with a timestamp, and only on the
            // first reset in a row. ShouldPenalizeAsync is awaited only when both earlier checks
            // pass.
            var penalize = lastGamingSession is { State: GamingSessionState.TERMINATED, Terminated: not null }
                && consecutiveResets == 0
                && await ShouldPenalizeAsync(request.Type, gamingRig.GamingPCId, lastGamingSession.Terminated.Value, cancellationToken);

            // A session that is still open is ended here instead; it cannot trigger a penalty in
            // this call because penalize was already decided above.
            if (lastGamingSession is not null && lastGamingSession.State != GamingSessionState.TERMINATED)
            {
                await gamingSessionRepository.AddEventLogAsync(new()
                {
                    Severity = EventLogSeverity.CRITICAL,
                    Created = DateTime.UtcNow,
                    Description = request.Type.TerminateSessionDescription,
                    GamingSessionId = lastGamingSession.Id,
                    GamerId = lastGamingSession.GamerId,
                    GamingRigId = gamingRig.Id,
                    GamingPCId = gamingRig.GamingPCId
                }, cancellationToken);

                var terminateGamingSession = await gamingSessionRepository.GetForUpdateAsync(lastGamingSession.Id, cancellationToken);

                if (terminateGamingSession is not null)
                {
                    var command = new TerminateGamingSessionCommand(terminateGamingSession, request.Type.TerminationReason);

                    terminateGamingSession = await _mediator.Send(command, cancellationToken);
                }
            }

            // With no last session, the session and gamer ids are null and the log entry is tied
            // only to the rig and PC. The attempt number is the stored count plus one, out of a
            // fixed 3: with ConsecutiveResets = 1 the text ends "(Attempt 2/3)". This handler does
            // not change the count.
            await gamingSessionRepository.AddEventLogAsync(new()
            {
                Severity = penalize ? EventLogSeverity.CRITICAL : EventLogSeverity.INFO,
                Created = DateTime.UtcNow,
                Description = request.Type.ResetDescription(consecutiveResets + 1, 3),
                GamingSessionId = lastGamingSession?.Id,
                GamerId = lastGamingSession?.GamerId,
                GamingRigId = gamingRig.Id,
                GamingPCId = gamingRig.GamingPCId
            }, cancellationToken);

            // The reset is requested before the penalty, so an error while applying the penalty
            // happens after the plug reset has already been sent.
            await _mediator.Send(new SmartPlugs.RequestSmartPlugResetCommand(
                gamingRigId: gamingRig.GamingPCId,
                reason: request.Type.ResetReason,
                requestedBy: RequestedBy,
                gamingSessionId: lastGamingSession?.Id),
                cancellationToken);

            if (penalize)
                await ApplyPenaltyAsync(lastGamingSession!, request.Type, cancellationToken);
        }

        /// <summary>
        /// A session terminated longer ago than the inactivity reset interval plus five minutes is
        /// never penalized. Inside that window, Stuck always penalizes. Inactive penalizes only if
        /// the agent, identified by the rig's GamingPCId, has a pending
        /// CheckGamerLaunchedApplication request since the termination time. AgentStateStuck never
        /// penalizes.
        /// </summary>
        private async Task<bool> ShouldPenalizeAsync(
            ResetSmartPlugType type,
            string agentId,
            DateTime terminatedSince,
            CancellationToken cancellationToken)
        {
            var offlineThreshold = Constants.SmartPlug.AgentInactivityResetInterval + TimeSpan.FromMinutes(5);

            if (DateTime.UtcNow - terminatedSince > offlineThreshold)
                return false;

            if (type == ResetSmartPlugType.Stuck)
                return true;

            return type == ResetSmartPlugType.Inactive
                && await requestRepository.HasPendingRequestAsync(
                    agentId,
                    AgentCommandType.CheckGamerLaunchedApplication.ToString(),
                    terminatedSince,
                    cancellationToken);
        }

        /// <summary>
        /// The session is reloaded for update; if either it or its gamer cannot be found, the
        /// penalty is skipped without error. Since only Stuck or Inactive can reach here, the score
        /// type maps Stuck to Stuck and Inactive to InactiveAgentDown.
        /// </summary>
        private async Task ApplyPenaltyAsync(
            GamingSession lastGamingSession,
            ResetSmartPlugType type,
            CancellationToken cancellationToken)
        {
            var gamingSession = await gamingSessionRepository.GetForUpdateAsync(lastGamingSession.Id, cancellationToken);

            if (gamingSession is null)
                return;

            var gamer = await gamerRepository.FindAsync(gamingSession.GamerId, false, cancellationToken);

            if (gamer is null)
                return;

            var scoreType = type == ResetSmartPlugType.Stuck
                ? GamerScoreType.Stuck
                : GamerScoreType.InactiveAgentDown;

            await _mediator.Send(new ChangeGamerScoreCommand(gamer, gamingSession, scoreType), cancellationToken);

            // A MAX_SESSION_LENGTH reason is kept; any other reason is replaced by the reset
            // type's reason. The single save below commits that change together with LastUpdate.
            if (gamingSession.TerminationReason != TerminationReason.MAX_SESSION_LENGTH)
            {
                gamingSession.TerminationReason = type.TerminationReason;
                gamingSession.LastUpdate = DateTime.UtcNow;
            }

            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }

        #endregion
    }
}
