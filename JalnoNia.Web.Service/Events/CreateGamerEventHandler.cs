/*
 * Logs a gamer's registration as an event log entry tied only to the gamer id. The entry is
 * stamped with the UTC time and saved through the injected unit of work.
 */
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;

namespace JalnoNia.Web.Service.Events
{
    public class CreateGamerEventHandler : INotificationHandler<CreateGamerEvent>
    {
        private IUnitOfWork _unitOfWork;

        public CreateGamerEventHandler(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public async Task Handle(CreateGamerEvent request, CancellationToken cancellationToken)
        {
            // Of the handlers here, this is the only one that writes its entry at DEBUG severity
            // rather than INFO.
            var eventLog = new Domain.EventLog
            {
                Severity = EventLogSeverity.DEBUG,
                GamerId = request.GamerId,
                Description = "The gamer has been registered.",
                Created = DateTime.UtcNow
            };
            await _unitOfWork.GetRepository<EventLogRepository>().AddAsync(eventLog, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }

    }
}
