/*
 * Disables a gaming rig and ends any gaming session running on it, inside one transaction. The
 * handler loads the rig for update before the transaction opens, so a missing rig throws
 * GamingRigNotFoundException before any transaction starts. Inside the transaction it marks the
 * rig INACTIVE and writes an event log signed with the current user's name. When the rig has a
 * session, it logs that too and hands the session to TerminateGamingSessionCommand through the
 * mediator. Changes are saved only after termination returns, and then the rig is returned.
 */
using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia._Common;
using JalnoNia._Common.Exceptions;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

public class DisableGamingRigCommand(string id) : IRequest<GamingRig>
{
    public string GamingRigId { get; } = id;
}

public class DisableGamingRigCommandHandler : IRequestHandler<DisableGamingRigCommand, GamingRig>
{
    private IUnitOfWork UnitOfWork { get; }
    private CurrentUser User { get; }
    private IMediator Mediator { get; }

    /// <summary>
    /// Both repositories are resolved on each access from the injected unit of work, the same one
    /// whose SaveChangesAsync persists the edits below.
    /// </summary>
    private GamingRigRepository gamingRigRepository => UnitOfWork.GetRepository<GamingRigRepository>();
    private GamingSessionRepository gamingSessionRepository => UnitOfWork.GetRepository<GamingSessionRepository>();

    public DisableGamingRigCommandHandler(IUnitOfWork unitOfWork,
        CurrentUser user,
        IMediator mediator)
    {
        UnitOfWork = unitOfWork;
        User = user;
        Mediator = mediator;
    }

    public async Task<GamingRig> Handle(DisableGamingRigCommand request, CancellationToken cancellationToken)
    {
        GamingRig gamingRig = await gamingRigRepository.GetForUpdateAsync(request.GamingRigId, cancellationToken) ??
                              throw new GamingRigNotFoundException();

        return await UnitOfWork.ExecuteInTransactionAsync(async () =>
        {
            gamingRig.State = Domain.Enums.GamingRigState.INACTIVE;

            await gamingRigRepository.AddEventLogAsync(new EventLog
            {
                Severity = Domain.Enums.EventLogSeverity.INFO,
                Description = "The gaming rig was disabled.",
                GamingRigId = gamingRig.Id,
                GamingPCId = gamingRig.GamingPCId,
                Created = DateTime.UtcNow,
                ManagerFullName = User.Name
            }, cancellationToken);

            // A running gaming session on the disabled rig is terminated as well.
            GamingSession? gamingSession = await gamingSessionRepository.GetForUpdateByGamingRigIdAsync(gamingRig.Id, cancellationToken);
            // With no session, only the disable entry is written. Otherwise the session entry,
            // carrying the session id, is added before the terminate command runs.
            if (gamingSession != null)
            {
                await gamingRigRepository.AddEventLogAsync(new EventLog
                {
                    Severity = Domain.Enums.EventLogSeverity.INFO,
                    Created = DateTime.UtcNow,
                    Description = "The gaming session was terminated because the gaming rig was disabled.",
                    GamingRigId = gamingRig.Id,
                    GamingPCId = gamingRig.GamingPCId,
                    GamingSessionId = gamingSession.Id,
                    ManagerFullName = User.Name
                }, cancellationToken);

                gamingSession = await Mediator.Send(new TerminateGamingSessionCommand(gamingSession), cancellationToken);
            }

            // This runs after the nested terminate command, so the state change and both log
            // entries are saved in one call at the end.
            await UnitOfWork.SaveChangesAsync(cancellationToken);
            return gamingRig;
        }, cancellationToken);
    }
}
