/*
 * Soft-deletes a gaming rig. Inside ExecuteInTransactionAsync, the rig is loaded for update,
 * checked, marked DELETED and saved, then DeleteGamingRigEvent is published with the rig id and
 * its gaming PC id. The row stays in the database; only State and LastUpdate change.
 */
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Service.Events;

namespace JalnoNia.Web.Service.Commands;

public partial class DeleteGamingRigCommandHandler
{
    /// <summary>
    /// Marks a deactivated rig deleted; an active rig (anything but INACTIVE) must be deactivated first.
    /// </summary>
    public async Task<GamingRig> Handle(DeleteGamingRigCommand request, CancellationToken cancellationToken)
    {
        return await UnitOfWork.ExecuteInTransactionAsync(async () =>
        {
            var gamingRig = await gamingRigRepository.GetForUpdateAsync(request.Id!, cancellationToken)
                            ?? throw new GamingRigNotFoundException();

            // This check comes first, so a second delete of the same rig throws
            // GamingRigIsDeletedException rather than asking for deactivation.
            if (gamingRig.State == GamingRigState.DELETED)
            {
                throw new GamingRigIsDeletedException();
            }

            if (gamingRig.State != GamingRigState.INACTIVE)
            {
                throw new DeactivateGamingRigFirstException();
            }

            gamingRig.State = GamingRigState.DELETED;
            gamingRig.LastUpdate = DateTime.UtcNow;

            await UnitOfWork.SaveChangesAsync(cancellationToken);

            await Mediator.Publish(new DeleteGamingRigEvent(gamingRig.Id, gamingRig.GamingPCId!), cancellationToken);

            return gamingRig;
        }, cancellationToken);
    }
}
