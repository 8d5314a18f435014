/*
 * Gives a gaming rig a NetBird setup key tied to a personal NetBird group, with the same steps as
 * the gamer registration. The rig's group is checked and recreated when its stored id is null or
 * NetBird no longer returns it. A stored key is returned unchanged only if the group survived.
 * Otherwise a stale key is deleted when the group was replaced, and a new key is created and
 * persisted. The result reuses the gamer command's result type.
 */
using JalnoNia._Common.CommandResults.NetBird;
using JalnoNia._Common.Exceptions;
using JalnoNia._Common.Options;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Clients.NetBird;
using JalnoNia.Web.Service.Clients.NetBird.Models;
using Microsoft.Extensions.Options;

namespace JalnoNia.Web.Service.Commands;

public class RegisterNetBirdRigCommand : IRequest<RegisterNetBirdGamerCommandResult>
{
    public RegisterNetBirdRigCommand(string rigId)
    {
        RigId = rigId;
    }

    public string RigId { get; set; }
}

public class RegisterNetBirdRigCommandHandler : IRequestHandler<RegisterNetBirdRigCommand, RegisterNetBirdGamerCommandResult>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly NetBirdClient _netBird;
    private readonly IOptions<NetBirdOptions> _netBirdOptions;

    public RegisterNetBirdRigCommandHandler(IUnitOfWork unitOfWork, NetBirdClient netBird, IOptions<NetBirdOptions> netBirdOptions)
    {
        _unitOfWork = unitOfWork;
        _netBird = netBird;
        _netBirdOptions = netBirdOptions;
    }

    private GamingRigRepository gamingRigRepository => _unitOfWork.GetRepository<GamingRigRepository>();
    private NetBirdOptions options => _netBirdOptions.Value;

    public async Task<RegisterNetBirdGamerCommandResult> Handle(RegisterNetBirdRigCommand request, CancellationToken cancellationToken)
    {
        var dbGamingRig = await gamingRigRepository.FindAsync(request.RigId, false, cancellationToken)
                          ?? throw new GamingRigNotFoundException();

        var groupRecreated = false;

        // A missing stored id and a group that NetBird no longer returns both lead to creating a
        // new group named after the rig.
        if (dbGamingRig.NetBirdGroupId is null
            || await _netBird.GetGroupAsync(dbGamingRig.NetBirdGroupId, cancellationToken) is null)
        {
            var group = await _netBird.CreateGroupAsync($"Rig-{dbGamingRig.Id}", null, cancellationToken);
            dbGamingRig.NetBirdGroupId = group.Id;
            groupRecreated = true;
        }

        // Example: the group still exists and a key is stored, so that key is returned and nothing
        // is saved. The same stored key with a recreated group skips this branch.
        if (!groupRecreated && dbGamingRig.NetBirdSetupKey is not null)
        {
            return new RegisterNetBirdGamerCommandResult { SetupKey = dbGamingRig.NetBirdSetupKey };
        }

        if (groupRecreated && dbGamingRig.NetBirdSetupKeyId is not null)
        {
            // A 404 is ignored so that a key already gone from NetBird does not stop the
            // replacement.
            try { await _netBird.DeleteSetupKeyAsync(dbGamingRig.NetBirdSetupKeyId, cancellationToken); }
            catch (NetBirdApiException ex) when (ex.StatusCode == 404) { }
        }

        // The key lists the shared rigs group from options and the rig's own group.
        // CreateNetBirdGamingSessionCommand uses the rig's own group as the policy destination.
        var setupKey = await _netBird.CreateSetupKeyAsync(
            $"Rig-{dbGamingRig.Id}",
            [options.RigsGroupId, dbGamingRig.NetBirdGroupId!],
            "reusable",
            0,
            0,
            true,
            cancellationToken);

        dbGamingRig.NetBirdSetupKeyId = setupKey.Id;
        dbGamingRig.NetBirdSetupKey = setupKey.Key;
        dbGamingRig.LastUpdate = DateTime.UtcNow;

        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return new RegisterNetBirdGamerCommandResult { SetupKey = setupKey.Key };
    }
}
