/*
 * Handles UpdateGamingSessionLengthEvent by writing an INFO event log for the gamer, session, rig
 * and PC. The requested length is stored as a single metadata entry. The log is then saved through
 * the unit of work.
 */
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;

namespace JalnoNia.Web.Service.Events
{
    public class UpdateGamingSessionLengthEventHandler : INotificationHandler<UpdateGamingSessionLengthEvent>
    {
        private readonly IUnitOfWork _unitOfWork;

        public UpdateGamingSessionLengthEventHandler(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public async Task Handle(UpdateGamingSessionLengthEvent request, CancellationToken cancellationToken)
        {
            var eventLog = new EventLog
            {
                Severity = EventLogSeverity.INFO,
                Created = DateTime.UtcNow,
                Description = "The gamer updated the gaming session length.",
                GamerId = request.GamerId,
                GamingSessionId = request.GamingSessionId,
                GamingRigId = request.GamingRigId,
                GamingPCId = request.GamingPCId,
                Metadata =
                [
                    new Metadata
                    {
                        // The key is the literal property name "RequestedLengthMinutes". A null
                        // length gives an empty string, because ToString on an empty int? returns
                        // "".
                        Key = nameof(request.RequestedLengthMinutes),
                        Value = request.RequestedLengthMinutes.ToString() ?? ""
                    }
                ]
            };

            await _unitOfWork.GetRepository<EventLogRepository>().AddAsync(eventLog, cancellationToken);
            // Saves right away. The publishing handler has already saved the session changes
            // before it publishes this event.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }
    }
}
