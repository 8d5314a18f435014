/*
 * Logs a manager's change to a gaming rig. UpdateGamingRigEvent carries the rig and PC ids. The
 * handler writes one INFO EventLog entry with both ids, a fixed description and the name from the
 * injected CurrentUser, then adds it through EventLogRepository and saves.
 */
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using JalnoNia._Common;

namespace JalnoNia.Web.Service.Events;


public class UpdateGamingRigEvent : INotification
{
    public UpdateGamingRigEvent(string gamingRigId, string gamingPCId)
    {
        GamingRigId = gamingRigId;
        GamingPCId = gamingPCId;
    }

    public string GamingRigId { get; }
    public string GamingPCId { get; }
}

public class UpdateGamingRigEventHandler : INotificationHandler<UpdateGamingRigEvent>
{
    private CurrentUser user;
    private IUnitOfWork unitOfWork;

    public UpdateGamingRigEventHandler(CurrentUser user, IUnitOfWork unitOfWork)
    {
        this.unitOfWork = unitOfWork;
        this.user = user;
    }

    public async Task Handle(UpdateGamingRigEvent request, CancellationToken cancellationToken)
    {
        // As in the gaming PC handler, the manager name is read from CurrentUser rather than
        // passed in the event, and which parameters changed is not recorded.
        var eventLog = new Domain.EventLog
        {
            Severity = EventLogSeverity.INFO,
            GamingRigId = request.GamingRigId,
            GamingPCId = request.GamingPCId,
            Description = "The manager updated the gaming rig parameters.",
            Created = DateTime.UtcNow,
            ManagerFullName = user.Name
        };

        await unitOfWork.GetRepository<EventLogRepository>().AddAsync(eventLog, cancellationToken);

        await unitOfWork.SaveChangesAsync(cancellationToken);
    }
}
