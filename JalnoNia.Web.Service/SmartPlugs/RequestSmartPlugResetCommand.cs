using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;

namespace JalnoNia.Web.Service.SmartPlugs;

/// <summary>
/// Queues a power-cycle of a gaming PC's smart plug, or returns the one already waiting; null when the PC has no
/// plug. The reset processor delivers it.
/// </summary>
public class RequestSmartPlugResetCommand(
    string gamingRigId,
    SmartPlugResetReason reason,
    string requestedBy,
    string? gamingSessionId) : IRequest<SmartPlugReset?>
{
    /// <summary>The gaming PC whose plug is reset (the callers name it after the rig it carries).</summary>
    public string GamingPCId { get; } = gamingRigId;

    public SmartPlugResetReason Reason { get; } = reason;

    public string RequestedBy { get; } = requestedBy;

    public string? GamingSessionId { get; } = gamingSessionId;
}

public class RequestSmartPlugResetCommandHandler(IUnitOfWork unitOfWork, ILogger<RequestSmartPlugResetCommandHandler> logger)
    : IRequestHandler<RequestSmartPlugResetCommand, SmartPlugReset?>
{
    public async Task<SmartPlugReset?> Handle(RequestSmartPlugResetCommand request, CancellationToken cancellationToken)
    {
        var repository = unitOfWork.GetRepository<SmartPlugRepository>();
        if (await repository.FindPlugAsync(request.GamingPCId, cancellationToken) is null)
        {
            logger.LogInformation("GamingPC {GamingPCId} has no smart plug; no reset requested ({Reason})", request.GamingPCId, request.Reason);
            return null;
        }

        var reset = await repository.RequestResetAsync(request.GamingPCId, request.Reason, request.RequestedBy,
            request.GamingSessionId, cancellationToken);
        await unitOfWork.SaveChangesAsync(cancellationToken);
        logger.LogInformation("Smart plug reset {ResetId} of GamingPC {GamingPCId} waits for delivery ({Reason}, by {RequestedBy})",
            reset.Id, request.GamingPCId, request.Reason, request.RequestedBy);
        return reset;
    }
}
