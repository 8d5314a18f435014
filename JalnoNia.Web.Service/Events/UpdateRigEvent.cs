/*
 * Records an info event log saying that the manager updated a gaming PC's parameters.
 * UpdateRigCommandHandler publishes the notification after saving the PC. The handler takes the
 * manager's name from CurrentUser, adds the log through EventLogRepository and saves immediately.
 */
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using JalnoNia._Common;

namespace JalnoNia.Web.Service.Events;

public class UpdateRigEvent(string gamingPCId) : INotification
{
    public string GamingPCId { get; } = gamingPCId;
}

public class UpdateRigEventHandler(CurrentUser user, IUnitOfWork unitOfWork) : INotificationHandler<UpdateRigEvent>
{
    
    public async Task Handle(UpdateRigEvent request, CancellationToken cancellationToken)
    {
        var eventLog = new EventLog()
        {
            Severity = EventLogSeverity.INFO,
            GamingPCId = request.GamingPCId,
            Description = $"The manager updated the gaming PC parameters.",
            Created = DateTime.UtcNow,
            ManagerFullName = user.Name!
        };
        
        await unitOfWork.GetRepository<EventLogRepository>().AddAsync(eventLog, cancellationToken);
        // Saves on its own, because the publisher's save has already run by the time this handler
        // is called.
        await unitOfWork.SaveChangesAsync(cancellationToken);
    }
}
