/*
 * Disables a gaming PC. It loads the PC for update and rejects a missing or deleted one before any
 * transaction starts, so a rejected request writes nothing. Inside one transaction it sets the PC
 * state and queues an info event log. If the session lookup returns a session for that PC, it logs
 * that the session was ended and sends a TerminateGamingSessionCommand through the mediator. All
 * of this is saved by a single SaveChangesAsync at the end.
 */
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using JalnoNia._Common;
using JalnoNia._Common.Exceptions;

namespace JalnoNia.Web.Service.Commands;

public class DisableRigCommand(string? id) : IRequest<GamingPC>
{
    public string? GamingPCId { get; } = id;
}

public class DisableRigCommandHandler(IUnitOfWork unitOfWork, CurrentUser user, IMediator mediator) 
    : IRequestHandler<DisableRigCommand, GamingPC>
{
    /// <summary>
    /// Expression-bodied, so GetRepository is called again on every access rather than the
    /// repository being cached in a field.
    /// </summary>
    private GamingPCRepository gamingPCRepository => unitOfWork.GetRepository<GamingPCRepository>();
    private GamingSessionRepository gamingSessionRepository => unitOfWork.GetRepository<GamingSessionRepository>();
    
    public async Task<GamingPC> Handle(DisableRigCommand request, CancellationToken cancellationToken)
    {
        // An id with no matching PC throws RigNotFoundException here, outside the transaction.
        var gamingPC = await gamingPCRepository.GetForUpdateAsync(request.GamingPCId!, cancellationToken) ?? throw new RigNotFoundException();

        if (gamingPC.IsDeleted) throw new RigIsDeletedException();

        return await unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            gamingPC.State = GamingPCState.ACTIVE;
            
            var eventLog = new EventLog()
            {
                Severity = EventLogSeverity.INFO,
                Description = "The gaming PC was disabled.",
                GamingPCId = gamingPC.Id,
                Created = DateTime.UtcNow,
                ManagerFullName = user.Name!
            };
            await gamingPCRepository.AddEventLogAsync(eventLog, cancellationToken);
            
            // Looked up only after the PC's own log entry is queued, so a PC with no session still
            // gets exactly one log entry.
            var gamingSession = await gamingSessionRepository
                .GetForUpdateByGamingPCIdAsync(gamingPC.Id, cancellationToken);
            
            if (gamingSession != null)
            {
                var eventLog2 = new EventLog()
                {
                    Severity = EventLogSeverity.INFO,
                    Created = DateTime.UtcNow,
                    Description = "The gaming session was terminated because the gaming PC was disabled.",
                    GamingPCId = gamingPC.Id,
                    GamingSessionId = gamingSession.Id,
                    ManagerFullName = user.Name!
                };
                await gamingPCRepository.AddEventLogAsync(eventLog2, cancellationToken);

                // The termination runs inside the same transaction callback, before the save
                // below, so its effects commit or fail together with the PC change.
                gamingSession = await mediator.Send(new TerminateGamingSessionCommand(gamingSession), cancellationToken);
            }
            
            await unitOfWork.SaveChangesAsync(cancellationToken);

            return gamingPC;
        }, cancellationToken);
    }
}
