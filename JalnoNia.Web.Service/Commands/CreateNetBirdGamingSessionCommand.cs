/*
 * Links a gamer to a rig for one gaming session by creating a NetBird access policy between their
 * two groups. The handler loads the session and its rig, and requires that both the gamer and the
 * rig already have a NetBird group. It then creates a policy named after the session, stores the
 * policy id on the session and saves. Policy creation first tries one rule with no protocol set.
 * If NetBird rejects that with 400 or 422, it retries with separate tcp and udp rules.
 */
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Clients.NetBird;
using JalnoNia.Web.Service.Clients.NetBird.Models;
using System.Net;

namespace JalnoNia.Web.Service.Commands;

public class CreateNetBirdGamingSessionCommand : IRequest
{
    public CreateNetBirdGamingSessionCommand(string gamingSessionId)
    {
        GamingSessionId = gamingSessionId;
    }

    public string GamingSessionId { get; set; }
}

public class CreateNetBirdGamingSessionCommandHandler : IRequestHandler<CreateNetBirdGamingSessionCommand>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly NetBirdClient _netBird;

    public CreateNetBirdGamingSessionCommandHandler(IUnitOfWork unitOfWork, NetBirdClient netbird)
    {
        _unitOfWork = unitOfWork;
        _netBird = netbird;
    }

    private GamingSessionRepository gamingSessionRepository => _unitOfWork.GetRepository<GamingSessionRepository>();

    public async Task Handle(CreateNetBirdGamingSessionCommand request, CancellationToken cancellationToken)
    {
        var dbGamingSession = await gamingSessionRepository.FindAsync(request.GamingSessionId, false, cancellationToken)
                              ?? throw new GamingSessionNotFoundException();

        // Only TERMINATED is rejected; a session in any other state goes on to get a policy.
        if (dbGamingSession.State is GamingSessionState.TERMINATED)
            throw new GamingSessionNotActiveException();

        var gamer = dbGamingSession.Gamer;
        // The rig comes from the session's loaded navigation when present, else from the rig
        // repository by GamingRigId; the ! assumes that id is set whenever the navigation is null.
        var rig = dbGamingSession.GamingRig
                  ?? await _unitOfWork.GetRepository<GamingRigRepository>().FindAsync(dbGamingSession.GamingRigId!, false, cancellationToken)
                  ?? throw new GamingRigNotFoundException();

        // These 400 errors are thrown before any NetBird call, so the 400/422 fallback in
        // CreateSessionPolicyAsync never sees them; that fallback only wraps CreatePolicyAsync.
        if (gamer.NetBirdGroupId is null)
            throw new NetBirdApiException((int)HttpStatusCode.BadRequest,
                $"Gamer {gamer.Id} has no NetBird group. Run RegisterNetBirdGamer first.");

        if (rig.NetBirdGroupId is null)
            throw new NetBirdApiException((int)HttpStatusCode.BadRequest,
                $"Rig {rig.Id} has no NetBird group. Run RegisterNetBirdRig first.");

        var policy = await CreateSessionPolicyAsync(dbGamingSession.Id, gamer.NetBirdGroupId, rig.NetBirdGroupId, cancellationToken);

        // TerminateNetBirdGamingSessionCommand reads this policy id later to delete the policy.
        dbGamingSession.NetBirdPolicyId = policy.Id;
        dbGamingSession.LastUpdate = DateTime.UtcNow;

        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    // Tries a single allow-all rule first; falls back to separate tcp and udp rules on rejection (400/422).
    private async Task<NetBirdPolicy> CreateSessionPolicyAsync(
        string sessionId, string gamerGroupId, string rigGroupId, CancellationToken ct)
    {
        var request = new NetBirdPolicyCreateRequest
        {
            Name = $"Session-{sessionId}",
            Enabled = true,
            Rules =
            [
                new NetBirdPolicyRuleRequest
                {
                    Name = "allow-all",
                    Bidirectional = false,
                    Sources = [gamerGroupId],
                    Destinations = [rigGroupId],
                }
            ]
        };

        // Trace: the first call answers 422, so the catch swaps in the two rules and calls again.
        // A 500 or any other code is not matched by the filter and propagates from the first call.
        try
        {
            return await _netBird.CreatePolicyAsync(request, ct);
        }
        catch (NetBirdApiException ex) when (ex.StatusCode is 400 or 422)
        {
            // The same request object is reused with only Rules replaced, so Name and Enabled stay
            // as set above; if this second call also fails, its exception propagates unchanged.
            request.Rules =
            [
                new NetBirdPolicyRuleRequest
                {
                    Name = "allow-tcp", Protocol = "tcp", Bidirectional = false,
                    Sources = [gamerGroupId], Destinations = [rigGroupId],
                },
                new NetBirdPolicyRuleRequest
                {
                    Name = "allow-udp", Protocol = "udp", Bidirectional = false,
                    Sources = [gamerGroupId], Destinations = [rigGroupId],
                }
            ];

            return await _netBird.CreatePolicyAsync(request, ct);
        }
    }
}
