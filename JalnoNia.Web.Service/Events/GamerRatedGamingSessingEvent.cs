/*
 * Logs a gamer's rating of a gaming session. The notification holds the gamer, session, rig and PC
 * ids plus an integer rating. The handler copies all four ids onto one INFO EventLog entry and
 * writes the rating both into the description and as a "Rating" metadata pair. It then adds the
 * entry and saves through the unit of work.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JalnoNia._Common;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;

using MediatR;


using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;

namespace JalnoNia.Web.Service.Events;

public class GamerRatedGamingSessingEvent : INotification
{
    public GamerRatedGamingSessingEvent(string gamerId, string gamingSessionId, string gamingRigId, string gamingPCId, int rating)
    {
        GamerId = gamerId;
        GamingSessionId = gamingSessionId;
        GamingRigId = gamingRigId;
        GamingPCId = gamingPCId;
        Rating = rating;
    }

    public string GamerId { get; }
    public string GamingSessionId { get; }
    public string GamingRigId { get; }
    public string GamingPCId { get; }
    public int Rating { get; }
}

public class GamerRatedGamingSessingEventHandler : INotificationHandler<GamerRatedGamingSessingEvent>
{
    private IUnitOfWork unitOfWork;

    public GamerRatedGamingSessingEventHandler(IUnitOfWork unitOfWork)
    {
        this.unitOfWork = unitOfWork;
    }

    public async Task Handle(GamerRatedGamingSessingEvent request, CancellationToken cancellationToken)
    {
        // A rating of 4 becomes the description "The gamer rated the gaming session: 4/5." and
        // metadata Value "4"; the rating is not range-checked here, so any int is written as
        // given.
        var eventLog = new Domain.EventLog
        {
            Severity = Domain.Enums.EventLogSeverity.INFO,
            Created = DateTime.UtcNow,
            Description = $"The gamer rated the gaming session: {request.Rating}/5.",
            GamerId = request.GamerId,
            GamingSessionId = request.GamingSessionId,
            GamingRigId = request.GamingRigId,
            GamingPCId = request.GamingPCId,
            Metadata = new List<Metadata>
            {
                new Metadata {Key = "Rating", Value = request.Rating.ToString()}
            }
        };

        await unitOfWork.GetRepository<EventLogRepository>().AddAsync(eventLog, cancellationToken);

        await unitOfWork.SaveChangesAsync(cancellationToken);
    }
}
