/*
 * Applies an UpdateGamingRigCommand. It loads the rig for update, throwing
 * GamingRigNotFoundException if the rig is missing, copies the editable fields and stamps the
 * gaming PC's LastUpdate. After a successful save it publishes UpdateGamingRigEvent with the rig
 * and PC ids.
 */
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Events;
using MediatR;

namespace JalnoNia.Web.Service.Commands
{
    public class UpdateGamingRigCommandHandler : IRequestHandler<UpdateGamingRigCommand, GamingRig>
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly IMediator _mediator;

        #region Repositories

        private GamingRigRepository gamingRigRepository => _unitOfWork.GetRepository<GamingRigRepository>();

        #endregion

        public UpdateGamingRigCommandHandler(IUnitOfWork unitOfWork, IMediator mediator)
        {
            _unitOfWork = unitOfWork;
            _mediator = mediator;
        }

        public async Task<GamingRig> Handle(UpdateGamingRigCommand request, CancellationToken cancellationToken)
        {
            var gamingRig = await gamingRigRepository.GetForUpdateAsync(request.Id, cancellationToken);

            if (gamingRig is null)
                throw new GamingRigNotFoundException();

            var gamingPc = gamingRig.GamingPC!;

            gamingRig.InternalName = request.InternalName;
            gamingRig.CreditPricePerHour = request.CreditPricePerHour;
            gamingRig.ALLAVIABenchmarkScore = request.ALLAVIABenchmarkScore;

            // The timestamp goes on the linked gaming PC; the rig itself gets no LastUpdate here.
            gamingPc.LastUpdate = DateTime.UtcNow;

            // Null skips the update, while an empty array is still passed to SetInstalledGames.
            if (request.InstalledGames is not null)
                gamingRig.SetInstalledGames(request.InstalledGames);

            await _unitOfWork.SaveChangesAsync(cancellationToken);

            // Publishing after the save means listeners are only notified of committed changes; a
            // failed save throws before any event goes out.
            await _mediator.Publish(new UpdateGamingRigEvent(gamingRig.Id, gamingRig.GamingPCId), cancellationToken);

            return gamingRig;
        }
    }
}
