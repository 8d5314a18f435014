/*
 * Handles a manager's reset request for a rig. It loads the rig for update and decides from its
 * state whether to go on. It finds the rig's gaming session before the transaction opens. Inside
 * one transaction it logs and terminates that session if there is one, logs the request, hands off
 * to InitialResetRigCommand and saves.
 */
using JalnoNia._Common;
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;

namespace JalnoNia.Web.Service.Commands
{
    /// <summary>
    /// Resets a rig at the manager's request. Any in-flight gaming session is terminated as part of it;
    /// a rig already on its way through a reset is returned as it is.
    /// </summary>
    public class ResetRigCommand : IRequest<GamingPC>
    {
        public ResetRigCommand(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    public class ResetRigCommandHandler : IRequestHandler<ResetRigCommand, GamingPC>
    {
        public ResetRigCommandHandler(CurrentUser user, IUnitOfWork unitOfWork, IMediator mediator)
        {
            _user = user;
            _unitOfWork = unitOfWork;
            _mediator = mediator;
        }

        private CurrentUser _user { get; set; }
        private IUnitOfWork _unitOfWork { get; set; }
        private IMediator _mediator { get; set; }
        private GamingPCRepository gamingPCRepository => _unitOfWork.GetRepository<GamingPCRepository>();
        private GamingSessionRepository gamingSessionRepository => _unitOfWork.GetRepository<GamingSessionRepository>();

        public async Task<GamingPC> Handle(ResetRigCommand request, CancellationToken cancellationToken)
        {
            GamingPC gamingPC = await gamingPCRepository.GetForUpdateAsync(request.Id, cancellationToken)
                ?? throw new RigNotFoundException();

            if (gamingPC.IsDeleted)
                throw new RigIsDeletedException();
            // Only AVAILABLE and GAMING_SESSION go on. RESETTING returns early with no event log
            // and no second reset command, so a repeated request changes nothing. Every other
            // state throws AnotherActionInProgressException.
            switch (gamingPC.State)
            {
                case GamingPCState.AVAILABLE:
                case GamingPCState.GAMING_SESSION:
                    break;
                case GamingPCState.RESETTING:
                    return gamingPC;
                default:
                    throw new AnotherActionInProgressException();
            }

            // The session is only looked up here. Inside the transaction it is loaded again by id
            // through GetForUpdateAsync before it is logged and terminated.
            GamingSession? gs = await gamingSessionRepository.GetGamingSessionByGamingPCIdAsync(gamingPC.Id, cancellationToken);

            return await _unitOfWork.ExecuteInTransactionAsync(async () =>
            {
                if (gs is not null)
                {
                    GamingSession gamingSession = await gamingSessionRepository.GetForUpdateAsync(gs.Id, cancellationToken);
                    // The termination entry names both the session and the rig, and it is added
                    // before TerminateGamingSessionCommand is sent.
                    await gamingPCRepository.AddEventLogAsync(new()
                    {
                        Severity = EventLogSeverity.INFO,
                        Created = DateTime.UtcNow,
                        Description = "The gaming session was terminated because the manager reset the rig.",
                        GamingSessionId = gamingSession.Id,
                        GamingPCId = gamingPC.Id,
                        ManagerFullName = _user.Name
                    }, cancellationToken);

                    await _mediator.Send(new TerminateGamingSessionCommand(gamingSession), cancellationToken);
                }

                await gamingPCRepository.AddEventLogAsync(new()
                {
                    Severity = EventLogSeverity.INFO,
                    Created = DateTime.UtcNow,
                    Description = "The manager requested a rig reset.",
                    GamingPCId = gamingPC.Id,
                    ManagerFullName = _user.Name
                }, cancellationToken);

                // The default recovery is AgentReset, so the plug is not power-cycled. The handler
                // sets State to RESETTING, sends DisableUWFCommand and returns the same rig.
                gamingPC = await _mediator.Send(new InitialResetRigCommand(gamingPC), cancellationToken);

                // A single save runs after both event logs and the nested commands, still inside
                // the transaction.
                await _unitOfWork.SaveChangesAsync(cancellationToken);

                return gamingPC;
            }, cancellationToken);
        }
    }
}
