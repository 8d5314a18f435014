using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalnoNia._Common.Exceptions;
using JalnoNia._Common.Options;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Service.Commands;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace JalnoNia.Web.Service.Tests;

/// <summary>Gaming sessions: start, Parsec login, length, end and rating, settlement, checks, violations, VNC link.</summary>
[Collection("Program")]
public class SessionTests(ProgramFixture program)
{
    [Fact]
    public async Task PlannedLengthWithinCreditIsSetAndOutOfRangeRefused()
    {
        var (gamer, rig) = await SeedRigAsync(credit: 100m, price: 60);
        var started = DateTime.UtcNow.AddMinutes(-3);
        var session = await SeedSessionAsync(gamer, rig, GamingSessionState.ACTIVE, started);

        var updated = await program.SendAsync(new OpenPlannedTerminationGamingSessionCommand { LengthMinutes = 30 }, gamer.FirebaseId);

        // 30 requested + 5 free minutes paid, the free minutes on top of the planned end.
        Assert.Equal(TerminationReason.LIMIT_SET_BY_GAMER, updated.TerminationReason);
        Assert.Equal(35, updated.MaximumLengthPaidMinutes);
        Assert.True(Math.Abs((updated.PlannedTermination!.Value - started.AddMinutes(40)).TotalSeconds) <= 30);
        Assert.Contains(await EventLogsAsync(session.Id), l => l.Description == "The gamer updated the gaming session length.");

        // More than the credit pays for: the credit limits the session.
        updated = await program.SendAsync(new OpenPlannedTerminationGamingSessionCommand { LengthMinutes = 500 }, gamer.FirebaseId);
        Assert.Equal(TerminationReason.NOT_ENOUGH_CREDIT, updated.TerminationReason);
        Assert.Equal(100, updated.MaximumLengthPaidMinutes);

        await Assert.ThrowsAsync<MaximumGamingSessionLengthExceededException>(() =>
            program.SendAsync(new OpenPlannedTerminationGamingSessionCommand { LengthMinutes = 1441 }, gamer.FirebaseId));
        await Assert.ThrowsAsync<MinimumGamingSessionLengthExceededException>(() =>
            program.SendAsync(new OpenPlannedTerminationGamingSessionCommand { LengthMinutes = 5 }, gamer.FirebaseId));
    }

    [Fact]
    public async Task TerminatedSessionIsRatedOnceByItsGamer()
    {
        var (gamer, rig) = await SeedRigAsync();
        var open = await SeedSessionAsync(gamer, rig, GamingSessionState.ACTIVE, DateTime.UtcNow);
        await Assert.ThrowsAsync<TerminatedGamingSessionRequiredException>(() =>
            program.SendAsync(new RateGamingSessionCommand(open.Id, 4, "good"), gamer.FirebaseId));

        var session = await SeedSessionAsync(gamer, rig, GamingSessionState.TERMINATED, DateTime.UtcNow.AddHours(-1));
        await Assert.ThrowsAsync<InvalidRatingValueException>(() =>
            program.SendAsync(new RateGamingSessionCommand(session.Id, 6, "too good"), gamer.FirebaseId));
        await Assert.ThrowsAsync<GamingSessionNotFoundException>(() =>
            program.SendAsync(new RateGamingSessionCommand(session.Id, 4, "not mine"), "someone-else"));

        var rated = await program.SendAsync(new RateGamingSessionCommand(session.Id, 4, "good"), gamer.FirebaseId);
        Assert.Equal(4, rated.Rating);
        Assert.Contains(await EventLogsAsync(session.Id), l => l.Description == "The gamer rated the gaming session: 4/5.");

        await Assert.ThrowsAsync<GamingSessionAlreadyRatedException>(() =>
            program.SendAsync(new RateGamingSessionCommand(session.Id, 2, "changed my mind"), gamer.FirebaseId));
    }

    [Fact]
    public async Task VncLinkTokenDecryptsWithTheKeyToTheRigsAddress()
    {
        var (_, rig) = await SeedRigAsync();

        var url = await program.SendAsync(new GenerateRigLinkCommand(rig.Id), "manager", "manager@test");

        var options = program.Host.Services.GetRequiredService<IOptions<VncSettingsOptions>>().Value;
        Assert.StartsWith(options.VncBaseUrl + "?data=", url);
        var key = Convert.FromHexString(options.SecretKey);
        using var aes = Aes.Create();
        aes.Key = key;
        var combined = aes.DecryptCbc(Convert.FromBase64String(Uri.UnescapeDataString(url.Split("?data=")[1])), new byte[16]);
        var json = combined[32..];
        Assert.Equal(HMACSHA256.HashData(key, json), combined[..32]);

        var parameters = JsonDocument.Parse(json).RootElement.GetProperty("connections").EnumerateObject().Single().Value.GetProperty("parameters");
        Assert.Equal("100.64.0.7", parameters.GetProperty("hostname").GetString());
        Assert.Equal("rig-vnc", parameters.GetProperty("password").GetString());

        // A rig without a network address has no link.
        await program.InScopeAsync(services => services.GetRequiredService<TorrariaWebDbContext>().GamingRigs
            .Where(r => r.Id == rig.Id).ExecuteUpdateAsync(s => s.SetProperty(r => r.NetBirdIp, (string?)null)));
        await Assert.ThrowsAsync<GamingRigNotReadyException>(() =>
            program.SendAsync(new GenerateRigLinkCommand(rig.Id), "manager", "manager@test"));
    }

    /// <summary>A gamer with credit and an offered rig (its hoster, PC and agent) of the given price per hour.</summary>
    private Task<(Gamer Gamer, GamingRig Rig)> SeedRigAsync(decimal credit = 100m, int price = 60,
        GamingRigState state = GamingRigState.AVAILABLE) =>
        program.InScopeAsync(async services =>
        {
            var db = services.GetRequiredService<TorrariaWebDbContext>();
            var now = DateTime.UtcNow;
            var owner = new Gamer { FirebaseId = Guid.NewGuid().ToString(), Email = $"hoster-{Guid.NewGuid()}@test", Created = now, LastUpdate = now };
            var hoster = new Hoster { GamerId = owner.Id, Created = now, LastUpdate = now };
            var pc = new GamingPC
            {
                HosterId = hoster.Id, State = GamingPCState.AVAILABLE, ListingState = GamingPCListingState.APPROVED,
                DefaultVncPassword = "pc-vnc", Created = now, LastUpdate = now
            };
            pc.Agent = new Agent { Id = pc.Id, CreatedAt = now, Online = true, OnlineChangedAt = now };
            var rig = new GamingRig
            {
                GamingPCId = pc.Id, State = state, CreditPricePerHour = price, VmName = "gamer", VmPassword = "vm-password",
                VncPassword = "rig-vnc", NetBirdIp = "100.64.0.7", Created = now, LastUpdate = now
            };
            var gamer = new Gamer { FirebaseId = Guid.NewGuid().ToString(), Email = $"gamer-{Guid.NewGuid()}@test", Credit = credit, Created = now, LastUpdate = now };
            db.AddRange(owner, hoster, pc, rig, gamer);
            await db.SaveChangesAsync();
            return (gamer, rig);
        });

    private Task<GamingSession> SeedSessionAsync(Gamer gamer, GamingRig rig, GamingSessionState state, DateTime? started,
        int maximumLengthPaidMinutes = 100) =>
        program.InScopeAsync(async services =>
        {
            var db = services.GetRequiredService<TorrariaWebDbContext>();
            var session = new GamingSession
            {
                GamerId = gamer.Id, GamingRigId = rig.Id, GamingPCId = rig.GamingPCId, State = state,
                CreditPricePerHour = rig.CreditPricePerHour!.Value, MaximumLengthPaidMinutes = maximumLengthPaidMinutes,
                Started = started, PlannedTermination = started?.AddMinutes(maximumLengthPaidMinutes),
                TerminationReason = TerminationReason.NOT_ENOUGH_CREDIT,
                Created = started ?? DateTime.UtcNow, LastUpdate = DateTime.UtcNow, NextCheck = DateTime.UtcNow
            };
            db.Add(session);
            await db.SaveChangesAsync();
            return session;
        });

    private Task<List<EventLog>> EventLogsAsync(string gamingSessionId) =>
        program.InScopeAsync(services => services.GetRequiredService<TorrariaWebDbContext>().EventLogs.AsNoTracking()
            .Where(l => l.GamingSessionId == gamingSessionId).ToListAsync());
}
