/*
 * Logs a manual credit update as an INFO event log entry on the gamer. The amount is kept as a
 * creditAmount metadata item and the current user's name as ManagerFullName, then the entry is
 * saved through the unit of work.
 */
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using JalnoNia._Common;

namespace JalnoNia.Web.Service.Events
{
    public class CreditTransactionCreatedEventHandler : INotificationHandler<CreditTransactionCreatedEvent>
    {
        CurrentUser _user;
        IUnitOfWork _unitOfWork;

        public CreditTransactionCreatedEventHandler(CurrentUser user, IUnitOfWork unitOfWork)
        {
            _user = user;
            _unitOfWork = unitOfWork;
        }

        public async Task Handle(CreditTransactionCreatedEvent request, CancellationToken cancellationToken)
        {
            var eventLog = new Domain.EventLog
            {
                Severity = EventLogSeverity.INFO,
                Description = "The manager manually updated the gamer's credit.",
                GamerId = request.GamerId,
                Metadata = [
                    new Domain.Metadata{
                        // decimal.ToString() follows the current culture, so 12.5 is stored as
                        // "12.5" or "12,5" depending on the server. Anyone parsing this value must
                        // allow for that.
                        Key = "creditAmount",
                        Value = request.CreditAmount.ToString()
                    },
                ],
                Created = DateTime.UtcNow,
                ManagerFullName = _user.Name
            };
            await _unitOfWork.GetRepository<EventLogRepository>().AddAsync(eventLog, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }
    }
}
