/*
 * Logs a failed reset of a gaming rig. The notification holds the rig id, the PC id and an error
 * text. The handler writes one INFO EventLog entry, with no gamer or session id, and keeps the
 * error as an "error" metadata pair. It then adds the entry and saves through the unit of work.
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

public class ResetFailedGamingRigEvent : INotification
{
    public ResetFailedGamingRigEvent(string gamingRigId, string gamingPCId, string error)
    {
        GamingRigId = gamingRigId;
        GamingPCId = gamingPCId;
        Error = error;
    }

    public string GamingRigId { get; }
    public string GamingPCId { get; }
    public string Error { get; }
}

public class ResetFailedGamingRigEventHandler : INotificationHandler<ResetFailedGamingRigEvent>
{
    private IUnitOfWork unitOfWork;

    public ResetFailedGamingRigEventHandler(IUnitOfWork unitOfWork)
    {
        this.unitOfWork = unitOfWork;
    }

    public async Task Handle(ResetFailedGamingRigEvent request, CancellationToken cancellationToken)
    {
        // The ?? operator replaces only null: a null Error is stored as the fixed fallback text,
        // while an empty string is stored as empty.
        var eventLog = new Domain.EventLog
        {
            Severity = Domain.Enums.EventLogSeverity.INFO,
            Created = DateTime.UtcNow,
            Description = "The reset of the gaming rig failed.",
            GamingRigId = request.GamingRigId,
            GamingPCId = request.GamingPCId,
            Metadata = new List<Metadata>
            {
                new Metadata {Key = "error", Value = request.Error ?? "Uknown error"}
            }
        };

        await unitOfWork.GetRepository<EventLogRepository>().AddAsync(eventLog, cancellationToken);

        await unitOfWork.SaveChangesAsync(cancellationToken);
    }
}
