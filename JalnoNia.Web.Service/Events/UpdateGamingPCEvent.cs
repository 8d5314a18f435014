/*
 * Logs an edit to a gaming PC. The event carries only the PC id. The handler adds one INFO
 * EventLog entry with a fixed description and the manager name from the injected CurrentUser, then
 * saves through the unit of work.
 */
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using JalnoNia._Common;

namespace JalnoNia.Web.Service.Events;

public class UpdateGamingPCEvent : INotification
{
    public UpdateGamingPCEvent(string gamingPCId)
    {
        GamingPCId = gamingPCId;
    }

    public string GamingPCId { get; }
}

public class UpdateGamingPCEventHandler : INotificationHandler<UpdateGamingPCEvent>
{
    private CurrentUser user;
    private IUnitOfWork unitOfWork;

    public UpdateGamingPCEventHandler(CurrentUser user, IUnitOfWork unitOfWork)
    {
        this.unitOfWork = unitOfWork;
        this.user = user;
    }

    public async Task Handle(UpdateGamingPCEvent request, CancellationToken cancellationToken)
    {
        // ManagerFullName comes from CurrentUser.Name at handling time, not from the event itself,
        // so publishers cannot set it.
        var eventLog = new Domain.EventLog
        {
            Severity = EventLogSeverity.INFO,
            Description = "The gaming PC was updated (internal name or description).",
            GamingPCId = request.GamingPCId,
            Created = DateTime.UtcNow,
            ManagerFullName = user.Name
        };

        await unitOfWork.GetRepository<EventLogRepository>().AddAsync(eventLog, cancellationToken);

        await unitOfWork.SaveChangesAsync(cancellationToken);
    }
}
