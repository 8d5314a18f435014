/*
 * Writes an INFO event log entry for a started gaming session, linked to the session, gamer, rig
 * and PC. The requested length is kept as a single key-value metadata item, and the entry is saved
 * through the unit of work.
 */
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;

namespace JalnoNia.Web.Service.Events
{
    public class CreateGameSessionEventHandler : INotificationHandler<CreateGameSessionEvent>
    {
        private IUnitOfWork _unitOfWork;

        public CreateGameSessionEventHandler(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public async Task Handle(CreateGameSessionEvent request, CancellationToken cancellationToken)
        {
            var eventLog = new EventLog
            {
                Severity = EventLogSeverity.INFO,
                Description = "The gamer stared a gaming session.",
                GamingSessionId = request.GameSessionId,
                GamerId = request.GamerId,
                GamingRigId = request.GamingRigId,
                GamingPCId = request.GamingPCId,
                Metadata =
                [
                    new Metadata
                    {
                        // Anything that reads this metadata must use this exact key. The value is
                        // a string: a length of 90 is stored as "90", and a null length is stored
                        // as an empty string rather than left out.
                        Key = "requestedLenghtMinutes",
                        Value = request.LengthMinutes?.ToString() ?? ""
                    },
                ],
                Created = DateTime.UtcNow
            };
            await _unitOfWork.GetRepository<EventLogRepository>().AddAsync(eventLog, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }
    }
}
