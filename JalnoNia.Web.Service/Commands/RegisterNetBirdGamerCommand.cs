/*
 * Gives a gamer a NetBird setup key tied to a personal NetBird group, reusing what already exists
 * where it can. The handler first makes sure the gamer's group exists, creating it if the stored
 * id is null or NetBird no longer returns it. If the group was kept and a key is stored, that key
 * is returned without any write. Otherwise any old key is deleted when the group was replaced, and
 * a new key is created and saved on the gamer.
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

public class RegisterNetBirdGamerCommand : IRequest<RegisterNetBirdGamerCommandResult>
{
    public RegisterNetBirdGamerCommand(string gamerId)
    {
        GamerId = gamerId;
    }

    public string GamerId { get; set; }
}

public class RegisterNetBirdGamerCommandHandler : IRequestHandler<RegisterNetBirdGamerCommand, RegisterNetBirdGamerCommandResult>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly NetBirdClient _netBird;
    private readonly IOptions<NetBirdOptions> _netBirdOptions;

    public RegisterNetBirdGamerCommandHandler(IUnitOfWork unitOfWork, NetBirdClient netBird, IOptions<NetBirdOptions> netBirdOptions)
    {
        _unitOfWork = unitOfWork;
        _netBird = netBird;
        _netBirdOptions = netBirdOptions;
    }

    private GamerRepository gamerRepository => _unitOfWork.GetRepository<GamerRepository>();
    private NetBirdOptions options => _netBirdOptions.Value;

    public async Task<RegisterNetBirdGamerCommandResult> Handle(RegisterNetBirdGamerCommand request, CancellationToken cancellationToken)
    {
        var dbGamer = await gamerRepository.FindAsync(request.GamerId, false, cancellationToken)
                      ?? throw new GamerNotFoundException();

        var groupRecreated = false;

        // A null result from GetGroupAsync is taken to mean the stored group no longer exists in
        // NetBird, so a fresh one is made and its id replaces the old one.
        if (dbGamer.NetBirdGroupId is null
            || await _netBird.GetGroupAsync(dbGamer.NetBirdGroupId, cancellationToken) is null)
        {
            var group = await _netBird.CreateGroupAsync($"Gamer-{dbGamer.Id}", null, cancellationToken);
            dbGamer.NetBirdGroupId = group.Id;
            groupRecreated = true;
        }

        // A stored key is reused only when the group was kept. A recreated group forces a new key,
        // since the old key still lists the old group.
        if (!groupRecreated && dbGamer.NetBirdSetupKey is not null)
        {
            return new RegisterNetBirdGamerCommandResult { SetupKey = dbGamer.NetBirdSetupKey };
        }

        if (groupRecreated && dbGamer.NetBirdSetupKeyId is not null)
        {
            // A 404 is ignored so that an already-removed key does not block issuing the new one.
            try { await _netBird.DeleteSetupKeyAsync(dbGamer.NetBirdSetupKeyId, cancellationToken); }
            catch (NetBirdApiException ex) when (ex.StatusCode == 404) { }
        }

        // The key lists two groups: the shared gamers group from options and the gamer's own
        // group. CreateNetBirdGamingSessionCommand uses the gamer's own group as the policy
        // source.
        var setupKey = await _netBird.CreateSetupKeyAsync(
            $"Gamer-{dbGamer.Id}",
            [options.GamersGroupId, dbGamer.NetBirdGroupId!],
            "reusable",
            0,
            0,
            true,
            cancellationToken);

        dbGamer.NetBirdSetupKeyId = setupKey.Id;
        dbGamer.NetBirdSetupKey = setupKey.Key;
        dbGamer.LastUpdate = DateTime.UtcNow;

        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return new RegisterNetBirdGamerCommandResult { SetupKey = setupKey.Key };
    }
}
