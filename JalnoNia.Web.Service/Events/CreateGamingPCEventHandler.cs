/*
 * Records the creation of a gaming PC as an INFO event log entry. It credits the current user by
 * copying their name into ManagerFullName, then saves through the unit of work.
 */
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using JalnoNia._Common;

namespace JalnoNia.Web.Service.Events
{
    public class CreateGamingPCEventHandler : INotificationHandler<CreateGamingPCEvent>
    {
        /// <summary>
        /// The acting user, supplied by injection; its Name is read when the event is handled.
        /// </summary>
        CurrentUser _user;
        IUnitOfWork _unitOfWork;

        public CreateGamingPCEventHandler(CurrentUser user, IUnitOfWork unitOfWork)
        {
            _user = user;
            _unitOfWork = unitOfWork;
        }

        public async Task Handle(CreateGamingPCEvent request, CancellationToken cancellationToken)
        {
            var eventLog = new Domain.EventLog
            {
                Severity = EventLogSeverity.INFO,
                Description = "A new gaming PC was created.",
                GamingPCId = request.GamingPCId,
                Created = DateTime.UtcNow,
                ManagerFullName = _user.Name
            };

            await _unitOfWork.GetRepository<EventLogRepository>().AddAsync(eventLog, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }
    }
}
