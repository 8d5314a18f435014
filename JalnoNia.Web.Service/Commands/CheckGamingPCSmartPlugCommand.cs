/*
 * Looks up the smart plug stored for a machine, runs the tracker's config check on it, asks the
 * offer gate to release any rig it held back for that machine, and then saves once. A machine with
 * no stored plug returns null before the tracker, the gate or the save is reached.
 */
using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.SmartPlugs;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

/// <summary>
/// Checks the stored config of the machine's smart plug and releases a rig held back for it.
/// </summary>
public record CheckGamingPCSmartPlugCommand(string GamingPCId) : IRequest<SmartPlug?>;

public class CheckGamingPCSmartPlugCommandHandler(IUnitOfWork unitOfWork, SmartPlugStateTracker tracker, SmartPlugOfferGate gate)
    : IRequestHandler<CheckGamingPCSmartPlugCommand, SmartPlug?>
{
    public async Task<SmartPlug?> Handle(CheckGamingPCSmartPlugCommand request, CancellationToken cancellationToken)
    {
        var plug = await unitOfWork.GetRepository<SmartPlugRepository>().FindPlugAsync(request.GamingPCId, cancellationToken);
        if (plug == null) return null;

        await tracker.CheckConfigAsync(plug, cancellationToken);
        await gate.ReleaseHeldRigAsync(request.GamingPCId, cancellationToken);
        await unitOfWork.SaveChangesAsync(cancellationToken);

        return plug;
    }
}
