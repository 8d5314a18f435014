using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalnoNia._Common.Exceptions;
using JalnoNia._Common.Options;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Commands;
using JalnoNia.Stubs;
using MediatR;
using Microsoft.IdentityModel.Tokens;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace JalnoNia.Web.Service.Tests;

/// <summary>Gaming sessions: start, Parsec login, length, end and rating, settlement, checks, violations, VNC link.</summary>
[Collection("Program")]
public class SessionTests(ProgramFixture program)
{
    [Fact]
    public async Task ParsecLoginAnsweredByTheAgentStartsTheSession()
    {
        var (gamer, rig) = await SeedRigAsync();
        var session = await SeedSessionAsync(gamer, rig, GamingSessionState.PARSEC_LOGIN_PENDING, null);
        using var agent = new AgentStandIn(ProgramFixture.RabbitMq, rig.GamingPCId!).Start();

        var started = await program.SendAsync(new OpenParsecLoginGamingSessionCommand
        {
            ParsecEmail = "player@parsec.test", ParsecPassword = EncryptParsecPassword("secret")
        }, gamer.FirebaseId);

        Assert.Equal(GamingSessionState.ACTIVE, started.State);
        Assert.True(Math.Abs((started.PlannedTermination!.Value - started.Started!.Value.AddMinutes(100)).TotalSeconds) < 1);
        Assert.Equal("player@parsec.test", agent.ParsecLogins.Single().User);
        var login = agent.Received.Single(m => m.Type == "LoginParsecUser");
        Assert.Equal("secret", login.Params["ParsecPassword"]);
        Assert.Equal("vm-password", login.Params["VMPassword"]);
        Assert.Contains(await EventLogsAsync(session.Id), l => l.Description == "The gamer successfully logged into Parsec.");
    }

    [Fact]
    public async Task FailedParsecLoginLeavesTheSessionWaitingAndAnEventLog()
    {
        var (gamer, rig) = await SeedRigAsync();
        var session = await SeedSessionAsync(gamer, rig, GamingSessionState.PARSEC_LOGIN_PENDING, null);
        using var agent = new AgentStandIn(ProgramFixture.RabbitMq, rig.GamingPCId!).Start();

        // The agent refuses empty credentials.
        await Assert.ThrowsAsync<InvalidParsecCredentialsException>(() => program.SendAsync(
            new OpenParsecLoginGamingSessionCommand { ParsecEmail = "", ParsecPassword = EncryptParsecPassword("secret") }, gamer.FirebaseId));
        Assert.Contains(await EventLogsAsync(session.Id), l => l.Description == "The gamer entered incorrect Parsec credentials.");

        agent.Failures["LoginParsecUser"] = "PARSEC_UNREACHABLE";
        await Assert.ThrowsAsync<LoginToParsecFailedException>(() => program.SendAsync(
            new OpenParsecLoginGamingSessionCommand { ParsecEmail = "player@parsec.test", ParsecPassword = EncryptParsecPassword("secret") }, gamer.FirebaseId));
        var failed = (await EventLogsAsync(session.Id)).Single(l => l.Description == "The login to Parsec failed due to an unknown error.");
        Assert.Equal("PARSEC_UNREACHABLE", failed.Metadata.Single(m => m.Key == "parsecErrorMessage").Value);

        agent.Failures["LoginParsecUser"] = "ADDITIONAL_CONFIRMATION_REQUIRED";
        var waiting = await program.SendAsync(new OpenParsecLoginGamingSessionCommand
        {
            ParsecEmail = "player@parsec.test", ParsecPassword = EncryptParsecPassword("secret")
        }, gamer.FirebaseId);
        Assert.Equal(GamingSessionState.PARSEC_LOGIN_CONFIRMATION_PENDING, waiting.State);
    }

    [Fact]
    public async Task SettlementBillsTheStartedMinutesAndCreditsTheHoster()
    {
        var (gamer, rig) = await SeedRigAsync(credit: 100m, price: 60);
        // 40 minutes and a half: 41 started minutes at one credit a minute.
        var session = await SeedSessionAsync(gamer, rig, GamingSessionState.ACTIVE, DateTime.UtcNow.AddMinutes(-40.5));

        var terminated = await program.InScopeAsync(async services =>
        {
            var sessions = services.GetRequiredService<IUnitOfWork>().GetRepository<GamingSessionRepository>();
            return await services.GetRequiredService<IMediator>().Send(new TerminateGamingSessionCommand((await sessions.FindAsync(session.Id))!));
        });

        Assert.Equal(GamingSessionState.TERMINATED, terminated.State);
        Assert.Equal(41, terminated.PaidMinutes);
        Assert.Equal(41m, terminated.CreditSpent);
        var (storedGamer, hoster, stored) = await program.InScopeAsync(async services =>
        {
            var db = services.GetRequiredService<TorrariaWebDbContext>();
            var g = await db.Gamers.AsNoTracking().SingleAsync(x => x.Id == gamer.Id);
            var pc = await db.GamingPCs.AsNoTracking().SingleAsync(x => x.Id == rig.GamingPCId);
            return (g, await db.Hosters.AsNoTracking().SingleAsync(h => h.Id == pc.HosterId),
                await db.GamingSessions.AsNoTracking().SingleAsync(x => x.Id == session.Id));
        });
        Assert.Equal(59m, storedGamer.Credit);
        Assert.Equal(41m, hoster.Credit);
        Assert.Equal(GamingSessionState.TERMINATED, stored.State);
        // Over 30 paid minutes: the session-length bonus.
        Assert.Equal(5, storedGamer.Score);
    }

    [Fact]
    public async Task SettlementIsCappedByCreditAndSkippedBeforeTheSessionStarted()
    {
        var (gamer, rig) = await SeedRigAsync(credit: 5m, price: 60);
        var session = await SeedSessionAsync(gamer, rig, GamingSessionState.ACTIVE, DateTime.UtcNow.AddMinutes(-20), maximumLengthPaidMinutes: 5);
        var pending = await SeedSessionAsync(gamer, rig, GamingSessionState.PARSEC_LOGIN_PENDING, null);

        var (billed, cancelled) = await program.InScopeAsync(async services =>
        {
            var sessions = services.GetRequiredService<IUnitOfWork>().GetRepository<GamingSessionRepository>();
            var mediator = services.GetRequiredService<IMediator>();
            return (await mediator.Send(new TerminateGamingSessionCommand((await sessions.FindAsync(session.Id))!)),
                await mediator.Send(new TerminateGamingSessionCommand((await sessions.FindAsync(pending.Id))!)));
        });

        Assert.Equal(5, billed.PaidMinutes);
        Assert.Equal(5m, billed.CreditSpent);
        Assert.Equal(0m, cancelled.CreditSpent);
        Assert.Equal(TerminationReason.SESSION_CANCELLED_NO_LOGIN, cancelled.TerminationReason);
        Assert.Equal(0m, await program.InScopeAsync(services => services.GetRequiredService<TorrariaWebDbContext>()
            .Gamers.Where(g => g.Id == gamer.Id).Select(g => g.Credit).SingleAsync()));
    }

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

    /// <summary>The Parsec password as the gamer's client sends it: encrypted with the server's public key.</summary>
    private string EncryptParsecPassword(string password) =>
        Base64UrlEncoder.Encode(program.Host.Services.GetRequiredService<RSA>()
            .Encrypt(Encoding.UTF8.GetBytes(password), RSAEncryptionPadding.OaepSHA1));

    private Task<List<EventLog>> EventLogsAsync(string gamingSessionId) =>
        program.InScopeAsync(services => services.GetRequiredService<TorrariaWebDbContext>().EventLogs.AsNoTracking()
            .Where(l => l.GamingSessionId == gamingSessionId).ToListAsync());
}
