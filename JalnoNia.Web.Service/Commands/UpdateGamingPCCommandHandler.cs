/*
 * Changes a gaming PC's internal name and internal note. The handler loads the PC, or throws
 * GamingPCNotFoundException when it is absent, copies both fields, and stamps LastUpdate in UTC.
 * Inside a unit-of-work transaction it then marks the entity updated, saves, and publishes
 * UpdateGamingPCEvent with the PC id.
 */
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Events;
using MediatR;

namespace JalnoNia.Web.Service.Commands
{
    public class UpdateGamingPCCommandHandler : IRequestHandler<UpdateGamingPCCommand, GamingPC>
    {
        private IUnitOfWork _unitOfWork;
        private IMediator _mediator;

        public UpdateGamingPCCommandHandler(IUnitOfWork unitOfWork, IMediator mediator)
        {
            _unitOfWork = unitOfWork;
            _mediator = mediator;
        }

        /// <summary>
        /// Resolved from the unit of work on every access instead of being stored in a field.
        /// </summary>
        private GamingPCRepository gamingPcRepository => _unitOfWork.GetRepository<GamingPCRepository>();

        public async Task<GamingPC> Handle(UpdateGamingPCCommand request, CancellationToken cancellationToken)
        {
            var dbGamingPc = await gamingPcRepository.FindAsync(request.Id, false, cancellationToken)
                            ?? throw new GamingPCNotFoundException();
            dbGamingPc.InternalName = request.InternalName;
            dbGamingPc.InternalNote = request.InternalNote;

            dbGamingPc.LastUpdate = DateTime.UtcNow;

            return await _unitOfWork.ExecuteInTransactionAsync(async () =>
            {
                gamingPcRepository.Update(dbGamingPc, cancellationToken);
                await _unitOfWork.SaveChangesAsync(cancellationToken);

                // Publishing comes after SaveChangesAsync, so handlers of the event run once the
                // changes have been saved.
                await _mediator.Publish(
                    new UpdateGamingPCEvent(gamingPCId: dbGamingPc.Id),
                    cancellationToken
                );

                return dbGamingPc;
            }, cancellationToken);
        }
    }
}
