/*
 * Records an unban. GamerUnbannedEvent holds the gamer id and the acting manager's name, and its
 * handler writes one INFO EventLog entry with that name and saves it.
 * RestoreHosterGamingPCsOnGamerUnbannedHandler also handles this notification to return the
 * gamer's banned PCs to their earlier state.
 */
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;

namespace JalnoNia.Web.Service.Events;

public class GamerUnbannedEvent : INotification
{
    public GamerUnbannedEvent(string gamerId, string managerFullName)
    {
        GamerId = gamerId;
        ManagerFullName = managerFullName;
    }

    public string GamerId { get; }
    public string ManagerFullName { get; }
}

public class GamerUnbannedEventHandler : INotificationHandler<GamerUnbannedEvent>
{
    private IUnitOfWork unitOfWork;

    public GamerUnbannedEventHandler(IUnitOfWork unitOfWork)
    {
        this.unitOfWork = unitOfWork;
    }

    public async Task Handle(GamerUnbannedEvent request, CancellationToken cancellationToken)
    {
        // Unlike the ban entry, no reason is recorded, and the manager name is a required
        // constructor argument here.
        var eventLog = new Domain.EventLog
        {
            Severity = EventLogSeverity.INFO,
            GamerId = request.GamerId,
            Description = "Gamer was unbanned.",
            Created = DateTime.UtcNow,
            ManagerFullName = request.ManagerFullName
        };

        await unitOfWork.GetRepository<EventLogRepository>().AddAsync(eventLog, cancellationToken);

        await unitOfWork.SaveChangesAsync(cancellationToken);
    }
}
