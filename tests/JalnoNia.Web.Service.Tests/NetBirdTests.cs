/*
 * Tests the NetBird commands against the fixture's NetBird, reading its groups, setup keys,
 * policies and peers directly to see what each command created or removed. Gamers, rigs and
 * sessions are seeded through AddAsync, and every lookup or change runs in a fresh scope, with
 * reads untracked. RegisteredGamerAndRigAsync prepares a gamer and a rig that both have NetBird
 * groups and keys, and the session, IP and cleanup tests build on it.
 */
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Service.Clients.NetBird;
using JalnoNia.Web.Service.Commands;
using Microsoft.EntityFrameworkCore;

namespace JalnoNia.Web.Service.Tests;

[Collection("Program")]
public class NetBirdTests(ProgramFixture program)
{
    [Fact]
    public async Task RegisterGamerMakesGroupAndKeyOnceAndReplacesKeyWhenGroupIsUnknown()
    {
        var gamer = await AddAsync(NewGamer());

        // Registration stores the group and key Ids on the gamer, so the stored row is read back
        // to get them.
        var first = await program.SendAsync(new RegisterNetBirdGamerCommand(gamer.Id));
        var stored = await FindAsync<Gamer>(gamer.Id);
        Assert.Equal($"Gamer-{gamer.Id}", program.NetBird.FindGroup(stored.NetBirdGroupId!)!.Name);
        var key = program.NetBird.FindSetupKey(stored.NetBirdSetupKeyId!)!;
        Assert.Equal(first.SetupKey, key.Key);
        // The key auto-assigns the shared gamers group first, then the gamer's own group, and the
        // order is part of the check.
        Assert.Equal([program.NetBirdGamersGroupId, stored.NetBirdGroupId!], key.AutoGroups);

        // Registered already: the same key, nothing new in NetBird.
        Assert.Equal(first.SetupKey, (await program.SendAsync(new RegisterNetBirdGamerCommand(gamer.Id))).SetupKey);
        // The unchanged group Id shows the second call made no new group.
        Assert.Equal(stored.NetBirdGroupId, (await FindAsync<Gamer>(gamer.Id)).NetBirdGroupId);

        // A gamer whose group NetBird doesn't know (any more): a new group and key, the old key deleted.
        var oldKey = await program.InScopeAsync(services => services.GetRequiredService<NetBirdClient>()
            .CreateSetupKeyAsync("old", [program.NetBirdGamersGroupId], "reusable", 0, 0, true, default));
        var lost = await AddAsync(NewGamer(g => (g.NetBirdGroupId, g.NetBirdSetupKeyId, g.NetBirdSetupKey) = ("gone", oldKey.Id, oldKey.Key)));
        var renewed = await program.SendAsync(new RegisterNetBirdGamerCommand(lost.Id));
        lost = await FindAsync<Gamer>(lost.Id);
        Assert.NotEqual(oldKey.Key, renewed.SetupKey);
        // Renewal deletes the old key from NetBird itself, not only from the gamer row.
        Assert.Null(program.NetBird.FindSetupKey(oldKey.Id));
        Assert.Equal($"Gamer-{lost.Id}", program.NetBird.FindGroup(lost.NetBirdGroupId!)!.Name);
        Assert.Equal(renewed.SetupKey, program.NetBird.FindSetupKey(lost.NetBirdSetupKeyId!)!.Key);
    }

    [Fact]
    public async Task SessionPolicyIsCreatedForActiveSessionAndDeletedWhenTerminated()
    {
        var (gamer, rig) = await RegisteredGamerAndRigAsync();
        var session = await AddAsync(new GamingSession
        {
            GamerId = gamer.Id, GamingRigId = rig.Id, State = GamingSessionState.ACTIVE,
            Created = DateTime.UtcNow, LastUpdate = DateTime.UtcNow
        });

        await program.SendAsync(new CreateNetBirdGamingSessionCommand(session.Id));
        // The policy Id is read from the stored session, where the command saves it.
        var policyId = (await FindAsync<GamingSession>(session.Id)).NetBirdPolicyId!;
        var policy = program.NetBird.FindPolicy(policyId)!;
        // NetBird refuses a one-way rule for all protocols, so the session gets one-way tcp and udp rules.
        Assert.Equal(["tcp", "udp"], policy.Rules.Select(r => r.Protocol));
        // Each rule runs from the gamer's group to the rig's group only.
        Assert.All(policy.Rules, r =>
        {
            Assert.Equal([gamer.NetBirdGroupId!], r.Sources);
            Assert.Equal([rig.NetBirdGroupId!], r.Destinations);
        });

        // Only a terminated session's policy is deleted.
        await Assert.ThrowsAsync<GamingSessionNotTerminatedException>(() =>
            program.SendAsync(new TerminateNetBirdGamingSessionCommand(session.Id)));
        // Terminating succeeds and clears the policy only after the state is set to TERMINATED.
        await UpdateAsync<GamingSession>(session.Id, s => s.State = GamingSessionState.TERMINATED);
        await program.SendAsync(new TerminateNetBirdGamingSessionCommand(session.Id));
        Assert.Null(program.NetBird.FindPolicy(policyId));
        Assert.Null((await FindAsync<GamingSession>(session.Id)).NetBirdPolicyId);

        // A terminated session is no longer ACTIVE, so a new policy for it is refused.
        await Assert.ThrowsAsync<GamingSessionNotActiveException>(() =>
            program.SendAsync(new CreateNetBirdGamingSessionCommand(session.Id)));
    }

    [Fact]
    public async Task SessionPolicyNeedsTheGamersGroup()
    {
        var (_, rig) = await RegisteredGamerAndRigAsync();
        // This gamer is never registered, so it has no NetBird group, and NetBird answers the
        // policy request with 400.
        var gamer = await AddAsync(NewGamer());
        var session = await AddAsync(new GamingSession
        {
            GamerId = gamer.Id, GamingRigId = rig.Id, State = GamingSessionState.ACTIVE,
            Created = DateTime.UtcNow, LastUpdate = DateTime.UtcNow
        });

        var error = await Assert.ThrowsAsync<NetBirdApiException>(() =>
            program.SendAsync(new CreateNetBirdGamingSessionCommand(session.Id)));
        Assert.Equal(400, error.StatusCode);
    }

    [Fact]
    public async Task RigIpAndLocationComeFromTheLatestPeerOfItsGroup()
    {
        var (_, rig) = await RegisteredGamerAndRigAsync();

        // EnrollPeer joins a peer through the rig's setup key, whose auto groups put it in the
        // rig's group.
        var peer = program.NetBird.EnrollPeer(rig.NetBirdSetupKey!, "203.0.113.7");
        await program.SendAsync(new UpdateNetBirdIpAddressCommand(rig.Id));
        var stored = await FindAsync<GamingRig>(rig.Id);
        Assert.Equal(peer.Ip, stored.NetBirdIp);
        // The location comes from geolocating the peer's address, which gives (52.52, 13.405)
        // here.
        Assert.Equal((52.52, 13.405), (stored.Latitude, stored.Longitude));

        // The rig re-joined from an address the geolocation API doesn't know: the newer peer's IP, the old location.
        await Task.Delay(10);
        // The 10 ms pause before this call gives the newer peer a later timestamp, so it is the
        // latest peer of the group.
        var newer = program.NetBird.EnrollPeer(rig.NetBirdSetupKey!, "198.51.100.20");
        await program.SendAsync(new UpdateNetBirdIpAddressCommand(rig.Id));
        stored = await FindAsync<GamingRig>(rig.Id);
        Assert.Equal(newer.Ip, stored.NetBirdIp);
        // The unknown address gives no location, so the rig keeps its earlier latitude instead of
        // losing it.
        Assert.Equal(52.52, stored.Latitude);
    }

    [Fact]
    public async Task StaleGamersLoseKeyAndGroupUnlessNetBirdRefuses()
    {
        var (stale, rig) = await RegisteredGamerAndRigAsync();
        var busy = await AddAsync(NewGamer());
        await program.SendAsync(new RegisterNetBirdGamerCommand(busy.Id));
        busy = await FindAsync<Gamer>(busy.Id);
        var fresh = await AddAsync(NewGamer());
        // The fresh gamer is registered but keeps a recent LastUpdate, so the cleanup must leave
        // it alone.
        await program.SendAsync(new RegisterNetBirdGamerCommand(fresh.Id));
        // The busy gamer's group is in a session policy, which NetBird won't let go of.
        var session = await AddAsync(new GamingSession
        {
            GamerId = busy.Id, GamingRigId = rig.Id, State = GamingSessionState.ACTIVE,
            Created = DateTime.UtcNow, LastUpdate = DateTime.UtcNow
        });
        await program.SendAsync(new CreateNetBirdGamingSessionCommand(session.Id));
        foreach (var id in new[] { stale.Id, busy.Id })
            await UpdateAsync<Gamer>(id, g => g.LastUpdate = DateTime.UtcNow.AddDays(-31));

        await program.SendAsync(new CleanupStaleNetBirdGamersCommand());

        var cleaned = await FindAsync<Gamer>(stale.Id);
        Assert.Equal((null, null, null), (cleaned.NetBirdGroupId, cleaned.NetBirdSetupKeyId, cleaned.NetBirdSetupKey));
        // This stale value is the copy read before cleanup, so it still holds the Ids to look up
        // in NetBird.
        Assert.Null(program.NetBird.FindGroup(stale.NetBirdGroupId!));
        Assert.Null(program.NetBird.FindSetupKey(stale.NetBirdSetupKeyId!));
        // The busy gamer's key went, the group stays (and is tried again next time).
        var kept = await FindAsync<Gamer>(busy.Id);
        Assert.Null(kept.NetBirdSetupKeyId);
        Assert.Equal(busy.NetBirdGroupId, kept.NetBirdGroupId);
        Assert.NotNull(program.NetBird.FindGroup(busy.NetBirdGroupId!));
        Assert.NotNull((await FindAsync<Gamer>(fresh.Id)).NetBirdSetupKeyId);
    }

    /// <summary>
    /// A random email and FirebaseId keep gamers distinct in the shared database, and change
    /// adjusts fields before the gamer is added.
    /// </summary>
    private static Gamer NewGamer(Action<Gamer>? change = null)
    {
        var gamer = new Gamer
        {
            Email = $"{Guid.NewGuid():N}@netbird.test", FirebaseId = Guid.NewGuid().ToString(),
            Created = DateTime.UtcNow, LastUpdate = DateTime.UtcNow
        };
        change?.Invoke(gamer);
        return gamer;
    }

    private async Task<(Gamer Gamer, GamingRig Rig)> RegisteredGamerAndRigAsync()
    {
        var gamer = await AddAsync(NewGamer());
        // The rig is added first and registered afterwards, which gives it a group and a key, then
        // read back to get their Ids.
        var rig = await AddAsync(new GamingRig { InternalName = "Rig-1", Created = DateTime.UtcNow, LastUpdate = DateTime.UtcNow });
        await program.SendAsync(new RegisterNetBirdGamerCommand(gamer.Id));
        var rigKey = await program.SendAsync(new RegisterNetBirdRigCommand(rig.Id));
        rig = await FindAsync<GamingRig>(rig.Id);
        Assert.Equal(rigKey.SetupKey, rig.NetBirdSetupKey);
        // The rig's key auto-assigns the shared rigs group and then the rig's own group.
        Assert.Equal([program.NetBirdRigsGroupId, rig.NetBirdGroupId!], program.NetBird.FindSetupKey(rig.NetBirdSetupKeyId!)!.AutoGroups);
        return (await FindAsync<Gamer>(gamer.Id), rig);
    }

    /// <summary>
    /// Saves the entity in its own scope and returns the same instance, whose Id the caller then
    /// uses.
    /// </summary>
    private Task<T> AddAsync<T>(T entity) where T : BaseEntity => program.InScopeAsync(async services =>
    {
        var context = services.GetRequiredService<TorrariaWebDbContext>();
        context.Add(entity);
        await context.SaveChangesAsync();
        return entity;
    });

    private Task<T> FindAsync<T>(string id) where T : BaseEntity => program.InScopeAsync(services =>
        services.GetRequiredService<TorrariaWebDbContext>().Set<T>().AsNoTracking().SingleAsync(e => e.Id == id));

    /// <summary>
    /// Loads the entity tracked so the change is saved. The returned count only satisfies
    /// InScopeAsync's result type.
    /// </summary>
    private Task UpdateAsync<T>(string id, Action<T> change) where T : BaseEntity => program.InScopeAsync(async services =>
    {
        var context = services.GetRequiredService<TorrariaWebDbContext>();
        change(await context.Set<T>().SingleAsync(e => e.Id == id));
        return await context.SaveChangesAsync();
    });
}
