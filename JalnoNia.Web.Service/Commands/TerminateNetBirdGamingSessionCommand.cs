/*
 * Removes the NetBird policy of a gaming session once the session has ended. The handler accepts
 * only sessions in the TERMINATED state, the reverse of the creation command's check. It deletes
 * the stored policy, clears its id and saves. A session with no policy id returns without changes,
 * so calling it again after success does nothing.
 */
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Clients.NetBird;

namespace JalnoNia.Web.Service.Commands;

public class TerminateNetBirdGamingSessionCommand : IRequest
{
    public TerminateNetBirdGamingSessionCommand(string gamingSessionId)
    {
        GamingSessionId = gamingSessionId;
    }

    public string GamingSessionId { get; set; }
}

public class TerminateNetBirdGamingSessionCommandHandler : IRequestHandler<TerminateNetBirdGamingSessionCommand>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly NetBirdClient _netBird;

    public TerminateNetBirdGamingSessionCommandHandler(IUnitOfWork unitOfWork, NetBirdClient netbird)
    {
        _unitOfWork = unitOfWork;
        _netBird = netbird;
    }

    private GamingSessionRepository gamingSessionRepository => _unitOfWork.GetRepository<GamingSessionRepository>();

    public async Task Handle(TerminateNetBirdGamingSessionCommand request, CancellationToken cancellationToken)
    {
        var dbGamingSession = await gamingSessionRepository.FindAsync(request.GamingSessionId, false, cancellationToken)
                              ?? throw new GamingSessionNotFoundException();

        // The session must already be TERMINATED, so access is cut only for sessions that have
        // ended.
        if (dbGamingSession.State is not GamingSessionState.TERMINATED)
            throw new GamingSessionNotTerminatedException();

        var policyId = dbGamingSession.NetBirdPolicyId;

        if (policyId is null)
            return;

        // A 404 counts as already deleted, so a retry after the policy was removed but before the
        // save still clears the id.
        try { await _netBird.DeletePolicyAsync(policyId, cancellationToken); }
        catch (NetBirdApiException ex) when (ex.StatusCode == 404) { }

        dbGamingSession.NetBirdPolicyId = null;
        dbGamingSession.LastUpdate = DateTime.UtcNow;

        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }
}
