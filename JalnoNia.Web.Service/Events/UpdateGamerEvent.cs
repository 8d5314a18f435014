/*
 * Logs a gamer's profile update. UpdateGamerEvent carries only the gamer id, and the handler
 * writes one DEBUG EventLog entry with a fixed description and UTC time, then adds and saves it
 * through the unit of work.
 */
using System;
using System.Threading.Tasks;
using JalnoNia._Common;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;

using MediatR;


using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;

namespace JalnoNia.Web.Service.Events;

public class UpdateGamerEvent : INotification
{
    public UpdateGamerEvent(string gamerId)
    {
        GamerId = gamerId;
    }

    public string GamerId { get; }
}

public class UpdateGamerEventHandler : INotificationHandler<UpdateGamerEvent>
{
    private IUnitOfWork unitOfWork;

    public UpdateGamerEventHandler(IUnitOfWork unitOfWork)
    {
        this.unitOfWork = unitOfWork;
    }

    public async Task Handle(UpdateGamerEvent request, CancellationToken cancellationToken)
    {
        // No manager name or changed fields are recorded, so the entry says only that an update
        // happened, not what changed.
        var eventLog = new Domain.EventLog
        {
            Severity = Domain.Enums.EventLogSeverity.DEBUG,
            GamerId = request.GamerId,
            Description = "Gamer updated his/her profile.",
            Created = DateTime.UtcNow
        };

        await unitOfWork.GetRepository<EventLogRepository>().AddAsync(eventLog, cancellationToken);

        await unitOfWork.SaveChangesAsync(cancellationToken);
    }
}
