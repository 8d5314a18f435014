/*
 * Records a manager's deletion of a gaming rig as an INFO event log entry. The entry holds the rig
 * id, its PC id and the current user's name, is stamped in UTC, and is saved through the unit of
 * work.
 */
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using JalnoNia._Common;

namespace JalnoNia.Web.Service.Events
{
    public class DeleteGamingRigEventHandler : INotificationHandler<DeleteGamingRigEvent>
    {
        CurrentUser _user;
        IUnitOfWork _unitOfWork;
        public DeleteGamingRigEventHandler(CurrentUser user, IUnitOfWork unitOfWork)
        {
            _user = user;
            _unitOfWork = unitOfWork;
        }

        public async Task Handle(DeleteGamingRigEvent request, CancellationToken cancellationToken)
        {
            // The notification's GamingPcId goes into the entry's GamingPCId, so the entry is
            // linked to the PC as well as to the deleted rig.
            var eventLog = new Domain.EventLog
            {
                Severity = EventLogSeverity.INFO,
                GamingRigId = request.GamingRigId,
                Description = "The manager deleted the gaming rig.",
                Created = DateTime.UtcNow,
                ManagerFullName = _user.Name,
                GamingPCId = request.GamingPcId
            };
            await _unitOfWork.GetRepository<EventLogRepository>().AddAsync(eventLog, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }
    }
}
