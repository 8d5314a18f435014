/*
 * Logs that a gamer ended a gaming session. The notification carries the gamer, session, rig and
 * PC ids. The handler copies them onto a single INFO EventLog entry with a fixed description, adds
 * it through EventLogRepository and commits with SaveChangesAsync on the unit of work.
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

public class GamerTerminatedGamingSessionEvent : INotification
{
    public GamerTerminatedGamingSessionEvent(string gamerId, string gamingSessionId, string gamingRigId, string gamingPCId)
    {
        GamerId = gamerId;
        GamingSessionId = gamingSessionId;
        GamingRigId = gamingRigId;
        GamingPCId = gamingPCId;
    }

    public string GamerId { get; }
    public string GamingSessionId { get; }
    public string GamingRigId { get; }
    public string GamingPCId { get; }
}

public class GamerTerminatedGamingSessionEventHandler : INotificationHandler<GamerTerminatedGamingSessionEvent>
{
    private IUnitOfWork unitOfWork;

    public GamerTerminatedGamingSessionEventHandler(IUnitOfWork unitOfWork)
    {
        this.unitOfWork = unitOfWork;
    }

    public async Task Handle(GamerTerminatedGamingSessionEvent request, CancellationToken cancellationToken)
    {
        // No reason or metadata is attached; the four ids, stored exactly as received, are the
        // only link from this entry back to the session, rig and PC.
        var eventLog = new Domain.EventLog
        {
            Severity = Domain.Enums.EventLogSeverity.INFO,
            Created = DateTime.UtcNow,
            Description = $"The gamer terminated the gaming session.",
            GamerId = request.GamerId,
            GamingSessionId = request.GamingSessionId,
            GamingRigId = request.GamingRigId,
            GamingPCId = request.GamingPCId,
        };

        await unitOfWork.GetRepository<EventLogRepository>().AddAsync(eventLog, cancellationToken);

        await unitOfWork.SaveChangesAsync(cancellationToken);
    }
}
