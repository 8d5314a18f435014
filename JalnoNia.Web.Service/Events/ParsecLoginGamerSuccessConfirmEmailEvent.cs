/*
 * Logs, at DEBUG severity, that a gamer's Parsec credentials were accepted while email
 * confirmation is still pending. The notification carries the gamer, session, rig and PC ids. The
 * handler copies them onto one EventLog entry with a fixed description, adds it through
 * EventLogRepository and saves through the unit of work.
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

public class ParsecLoginGamerSuccessConfirmEmailEvent : INotification
{
    public ParsecLoginGamerSuccessConfirmEmailEvent(string gamerId, string gamingSessionId, string gamingRigId, string gamingPCId)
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

public class ParsecLoginGamerSuccessConfirmEmailEventHandler : INotificationHandler<ParsecLoginGamerSuccessConfirmEmailEvent>
{
    private IUnitOfWork unitOfWork;

    public ParsecLoginGamerSuccessConfirmEmailEventHandler(IUnitOfWork unitOfWork)
    {
        this.unitOfWork = unitOfWork;
    }

    public async Task Handle(ParsecLoginGamerSuccessConfirmEmailEvent request, CancellationToken cancellationToken)
    {
        // No credential or email detail is stored; the entry holds only the four ids, the UTC time
        // and the fixed text.
        var eventLog = new Domain.EventLog
        {
            Severity = Domain.Enums.EventLogSeverity.DEBUG,
            Created = DateTime.UtcNow,
            Description = "The gamer entered correct Parsec credentials. The email confirmation is pending.",
            GamerId = request.GamerId,
            GamingSessionId = request.GamingSessionId,
            GamingRigId = request.GamingRigId,
            GamingPCId = request.GamingPCId,
        };

        await unitOfWork.GetRepository<EventLogRepository>().AddAsync(eventLog, cancellationToken);

        await unitOfWork.SaveChangesAsync(cancellationToken);
    }
}
