/*
 * Records a gaming PC deletion as an INFO event log entry holding the PC id and the current user's
 * name. The entry is stamped in UTC and saved through the unit of work.
 */
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using JalnoNia._Common;

namespace JalnoNia.Web.Service.Events
{
    public class DeleteGamingPCEventHandler : INotificationHandler<DeleteGamingPCEvent>
    {
        CurrentUser _user;
        IUnitOfWork _unitOfWork;

        public DeleteGamingPCEventHandler(CurrentUser user, IUnitOfWork unitOfWork)
        {
            _user = user;
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// The PC id is copied as given; it is not looked up, so the entry is written whether or
        /// not the PC still exists.
        /// </summary>
        public async Task Handle(DeleteGamingPCEvent request, CancellationToken cancellationToken)
        {
            var eventLog = new Domain.EventLog
            {
                Severity = EventLogSeverity.INFO,
                GamingPCId = request.GamingPCId,
                Description = "The gaming PC was deleted.",
                Created = DateTime.UtcNow,
                ManagerFullName = _user.Name
            };
            await _unitOfWork.GetRepository<EventLogRepository>().AddAsync(eventLog, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }
    }
}
