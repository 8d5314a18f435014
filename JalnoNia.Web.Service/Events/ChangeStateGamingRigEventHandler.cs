/*
 * Records a gaming rig state change as an INFO event log entry stamped with the UTC time. The
 * entry takes its description and both ids unchanged from the notification, then is saved through
 * the injected unit of work.
 */
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;

namespace JalnoNia.Web.Service.Events
{
    public class ChangeStateGamingRigEventHandler : INotificationHandler<ChangeStateGamingRigEvent>
    {
        IUnitOfWork _unitOfWork;
        public ChangeStateGamingRigEventHandler(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public async Task Handle(ChangeStateGamingRigEvent request, CancellationToken cancellationToken)
        {
            // Nothing is looked up or checked; the ids and the description are copied exactly as
            // the publisher gave them.
            var eventLog = new Domain.EventLog
            {
                Severity = EventLogSeverity.INFO,
                Created = DateTime.UtcNow,
                Description = request.Description,
                GamingRigId = request.GamingRigId,
                GamingPCId = request.GamingPCId
            };

            await _unitOfWork.GetRepository<EventLogRepository>().AddAsync(eventLog, cancellationToken);
            // Awaiting the add first means the save runs only after the entry has been handed to
            // the repository.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }
    }
}
