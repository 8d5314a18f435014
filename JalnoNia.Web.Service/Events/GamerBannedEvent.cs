/*
 * Records a ban in the event log. GamerBannedEvent carries the gamer id, a reason and an optional
 * manager name. GamerBannedEventHandler turns it into one CRITICAL EventLog entry, adds it through
 * EventLogRepository and commits through the unit of work. BanHosterGamingPCsOnGamerBannedHandler
 * also handles this notification.
 */
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;

namespace JalnoNia.Web.Service.Events;

public class GamerBannedEvent : INotification
{
    public GamerBannedEvent(string gamerId, string reason, string? managerFullName = null)
    {
        GamerId = gamerId;
        Reason = reason;
        ManagerFullName = managerFullName;
    }

    public string GamerId { get; }
    public string Reason { get; }
    public string? ManagerFullName { get; }
}

public class GamerBannedEventHandler : INotificationHandler<GamerBannedEvent>
{
    private IUnitOfWork unitOfWork;

    public GamerBannedEventHandler(IUnitOfWork unitOfWork)
    {
        this.unitOfWork = unitOfWork;
    }

    public async Task Handle(GamerBannedEvent request, CancellationToken cancellationToken)
    {
        // A null, empty or whitespace reason gives just "Gamer was banned."; a reason of "spam"
        // gives "Gamer was banned. Reason: spam".
        var eventLog = new Domain.EventLog
        {
            Severity = EventLogSeverity.CRITICAL,
            GamerId = request.GamerId,
            Description = string.IsNullOrWhiteSpace(request.Reason)
                ? "Gamer was banned."
                : $"Gamer was banned. Reason: {request.Reason}",

            Created = DateTime.UtcNow,
            ManagerFullName = request.ManagerFullName
        };

        await unitOfWork.GetRepository<EventLogRepository>().AddAsync(eventLog, cancellationToken);

        await unitOfWork.SaveChangesAsync(cancellationToken);
    }
}
