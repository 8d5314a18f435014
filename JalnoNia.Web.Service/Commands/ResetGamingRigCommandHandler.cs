/*
 * Resets a gaming rig's VM at a manager's request. The handler loads the rig for update and ends
 * its most recent gaming session, if there is one, by sending TerminateGamingSessionCommand
 * through the mediator. It writes warning logs that name the current user, marks the rig RESETTING
 * and saves. Only then does it send ResetVMAgentCommand to the agent on the rig's gaming PC.
 * Because the save comes first, a failed agent call leaves the rig in RESETTING while the caller
 * gets ServiceUnavailableException.
 */
using JalnoNia._Common;
using JalnoNia._Common.Dto;
using JalnoNia._Common.Exceptions;
using JalnoNia._Common.Options;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using Microsoft.Extensions.Options;

namespace JalnoNia.Web.Service.Commands
{
    public class ResetGamingRigCommandHandler : IRequestHandler<ResetGamingRigCommand, GamingRig>
    {
        private readonly CurrentUser _user;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IMediator _mediator;
        private readonly IOptions<TemplateOptions> _templateOptions;

        #region Repositories

        /// <summary>
        /// Repositories are resolved from the unit of work on each access, so they share its change
        /// tracking and one SaveChangesAsync commits edits made through any of them.
        /// </summary>
        private GamingRigRepository gamingRigRepository => _unitOfWork.GetRepository<GamingRigRepository>();

        private GamingSessionRepository gamingSessionRepository => _unitOfWork.GetRepository<GamingSessionRepository>();

        #endregion

        public ResetGamingRigCommandHandler(CurrentUser user, IUnitOfWork unitOfWork, IMediator mediator, IOptions<TemplateOptions> templateOptions)
        {
            _user = user;
            _unitOfWork = unitOfWork;
            _mediator = mediator;
            _templateOptions = templateOptions;
        }

        public async Task<GamingRig> Handle(ResetGamingRigCommand request, CancellationToken cancellationToken)
        {
            var gamingRig = await gamingRigRepository.GetForUpdateAsync(request.Id, cancellationToken);

            if (gamingRig is null)
                throw new GamingRigNotFoundException();

            var gamingPc = gamingRig.GamingPC;

            // No state filter is applied here, so the most recent session is passed on for
            // termination whatever its state.
            var lastGamingSession = await gamingSessionRepository.GetLastGamingSessionByGamingRigIdAsync(gamingRig.Id, cancellationToken);

            if (lastGamingSession is not null)
            {
                await gamingSessionRepository.AddEventLogAsync(new()
                {
                    Severity = EventLogSeverity.WARNING,
                    Created = DateTime.UtcNow,
                    Description = $"The gaming session was terminated because the VM reset was requested by the manager.",
                    GamingSessionId = lastGamingSession.Id,
                    GamingPCId = gamingPc.Id,
                    GamingRigId = gamingRig.Id,
                    ManagerFullName = _user.Name
                }, cancellationToken);

                // The session is reloaded through the for-update query before it goes to the
                // terminate command; if it is gone by then, termination is skipped but the warning
                // log added above stays.
                lastGamingSession = await gamingSessionRepository.GetForUpdateAsync(lastGamingSession.Id, cancellationToken);

                if (lastGamingSession is not null)
                {
                    var command = new TerminateGamingSessionCommand(lastGamingSession);

                    lastGamingSession = await _mediator.Send(command, cancellationToken);
                }
            }

            await gamingRigRepository.AddEventLogAsync(new()
            {
                Severity = EventLogSeverity.WARNING,
                Created = DateTime.UtcNow,
                Description = "The manager requested the VM reset.",
                GamingRigId = gamingRig.Id,
                GamingPCId = gamingPc.Id,
                ManagerFullName = _user.Name
            }, cancellationToken);

            gamingRig.State = GamingRigState.RESETTING;

            gamingRig = gamingRigRepository.Update(gamingRig);

            // Saving before contacting the agent keeps the RESETTING state and both log entries
            // even if the agent call below fails.
            await _unitOfWork.SaveChangesAsync(cancellationToken);

            // The bare catch drops the original exception, so any failure while sending the reset,
            // including cancellation, reaches the caller as ServiceUnavailableException.
            try
            {
                var resetCommand = new ResetVMAgentCommand(gamingPc.Id, new()
                {
                    VMName = gamingRig.VmName,
                    TemplatePassword = _templateOptions.Value.TemplatePassword
                });

                await _mediator.Send(resetCommand, cancellationToken);
            }
            catch
            {
                throw new ServiceUnavailableException();
            }

            return gamingRig;
        }
    }
}
