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
    public async Task GamerWithCreditStartsASessionOnAnAvailableRig()
    {
        // 30 credits at 45 an hour pay for 40 minutes, well under the 720-minute cap, so credit is
        // the limit.
        var (gamer, rig) = await SeedRigAsync(credit: 30m, price: 45);

        var session = await program.SendAsync(StartOn(rig, gamer), gamer.FirebaseId);

        Assert.Equal(GamingSessionState.PARSEC_LOGIN_PENDING, session.State);
        // 30 credits at 45 an hour pay exactly 40 minutes.
        Assert.Equal(40, session.MaximumLengthPaidMinutes);
        // Credit runs out before the cap from the settings, so credit is given as the reason the
        // session will end.
        Assert.Equal(TerminationReason.NOT_ENOUGH_CREDIT, session.TerminationReason);
        Assert.Equal(rig.GamingPCId, session.GamingPCId);
        Assert.Equal(GamingRigState.GAMING_SESSION, (await RigAsync(rig.Id)).State);
        Assert.Contains(await EventLogsAsync(session.Id), l => l.Description == "The gamer started a gaming session.");

        // The rig is taken now, and the gamer has a session open.
        var (other, otherRig) = await SeedRigAsync();
        // The rig is still held by the first gamer's session, so a second gamer cannot start on
        // it.
        await Assert.ThrowsAsync<GamingRigNoLongerAvailableException>(() => program.SendAsync(StartOn(rig, other), other.FirebaseId));
        // One open session per gamer: this fails even though otherRig is free.
        await Assert.ThrowsAsync<GamingSessionAlreadyOpenedException>(() => program.SendAsync(StartOn(otherRig, gamer), gamer.FirebaseId));
    }

    [Fact]
    public async Task ApiClientsSessionGetsItsNetBirdPolicyAtTheStart()
    {
        var (gamer, rig) = await SeedRigAsync();
        // The gamer and the rig are both registered with NetBird before the start, and the policy
        // is then looked up through program.NetBird.
        await program.SendAsync(new RegisterNetBirdGamerCommand(gamer.Id));
        await program.SendAsync(new RegisterNetBirdRigCommand(rig.Id));

        // CurrentUser is set in the same scope the command is sent from, so the handler sees this
        // user with ClientType API.
        var session = await program.InScopeAsync(services =>
        {
            var user = services.GetRequiredService<CurrentUser>();
            (user.Id, user.ClientType) = (gamer.FirebaseId, JalnoNia._Common.ClientType.API);
            return services.GetRequiredService<IMediator>().Send(StartOn(rig, gamer));
        });

        // The policy id is read back from the stored row, not from the result of the command.
        var stored = await program.InScopeAsync(services =>
            services.GetRequiredService<TorrariaWebDbContext>().GamingSessions.AsNoTracking().SingleAsync(s => s.Id == session.Id));
        Assert.NotNull(program.NetBird.FindPolicy(stored.NetBirdPolicyId!));
    }

    [Fact]
    public async Task SmartPlugResetOfAStuckRigEndsItsSessionAndQueuesThePowerCycle()
    {
        var (gamer, rig) = await SeedRigAsync(state: GamingRigState.GAMING_SESSION);
        var (_, idleRig) = await SeedRigAsync();
        var session = await SeedSessionAsync(gamer, rig, GamingSessionState.ACTIVE, DateTime.UtcNow.AddMinutes(-30));
        await program.InScopeAsync(services =>
        {
            var db = services.GetRequiredService<TorrariaWebDbContext>();
            // Both rigs get a smart plug, so the reset of the idle rig tests only that it has no
            // session.
            db.Add(new SmartPlug { GamingPCId = rig.GamingPCId!, MqttPassword = "plug", Created = DateTime.UtcNow });
            db.Add(new SmartPlug { GamingPCId = idleRig.GamingPCId!, MqttPassword = "plug", Created = DateTime.UtcNow });
            return db.SaveChangesAsync();
        });

        await program.SendAsync(new ResetSmartPlugCommand(rig.Id, ResetSmartPlugType.Stuck));
        // Without a session (and so without a penalty) the scheduled restart is logged all the same.
        await program.SendAsync(new ResetSmartPlugCommand(idleRig.Id, ResetSmartPlugType.Stuck));
        // The first reset of a PC is attempt 1 of 3.
        Assert.True(await program.InScopeAsync(services => services.GetRequiredService<TorrariaWebDbContext>().EventLogs.AnyAsync(l =>
            l.GamingRigId == idleRig.Id && l.Description == "Smart plug scheduled to restart, the rig was stuck in gaming session (Attempt 1/3).")));

        // SingleAsync means one reset row was written for the stuck rig's PC, and it names the
        // session that was ended.
        var (ended, reset) = await program.InScopeAsync(async services =>
        {
            var db = services.GetRequiredService<TorrariaWebDbContext>();
            return (await db.GamingSessions.AsNoTracking().SingleAsync(s => s.Id == session.Id),
                await db.SmartPlugResets.AsNoTracking().SingleAsync(r => r.GamingPCId == rig.GamingPCId));
        });
        Assert.Equal((GamingSessionState.TERMINATED, TerminationReason.SMART_PLUG_RIG_STUCK_IN_SESSION), (ended.State, ended.TerminationReason));
        Assert.Equal((SmartPlugResetReason.RIG_STUCK_IN_SESSION, session.Id), (reset.Reason, reset.GamingSessionId));
    }

    [Fact]
    public async Task StartIsRefusedWhenBannedOrShortOfCreditAndCappedAtTheMaximumLength()
    {
        // No credit is refused before any other check; this uses the same rig as the banned and
        // rich gamers below.
        var (broke, rig) = await SeedRigAsync(credit: 0m);
        await Assert.ThrowsAsync<NotEnoughCreditException>(() => program.SendAsync(StartOn(rig, broke), broke.FirebaseId));

        var (banned, _) = await SeedRigAsync();
        // ExecuteUpdateAsync writes straight to the database, outside any change tracker.
        await program.InScopeAsync(services => services.GetRequiredService<TorrariaWebDbContext>().Gamers
            .Where(g => g.Id == banned.Id).ExecuteUpdateAsync(u => u.SetProperty(g => g.IsBanned, true)));
        await Assert.ThrowsAsync<GamerBannedException>(() => program.SendAsync(StartOn(rig, banned), banned.FirebaseId));
        // Neither refusal took the rig, so it is still AVAILABLE for the rich gamer's start below.
        Assert.Equal(GamingRigState.AVAILABLE, (await RigAsync(rig.Id)).State);

        // Credit for 10000 minutes: the session is held to the 720 minutes of the settings.
        var (rich, _) = await SeedRigAsync(credit: 10000m);
        var session = await program.SendAsync(StartOn(rig, rich), rich.FirebaseId);
        Assert.Equal(720, session.MaximumLengthPaidMinutes);
        // When the settings cap is lower than what the credit pays for, the cap is given as the
        // reason.
        Assert.Equal(TerminationReason.MAX_SESSION_LENGTH, session.TerminationReason);
    }

    [Fact]
    public async Task GamerEndsTheSessionAndRatesItOnce()
    {
        var (gamer, rig) = await SeedRigAsync(credit: 100m, price: 60, state: GamingRigState.GAMING_SESSION);
        // 9.5 minutes at 60 an hour is 10 started minutes, so 10 credits, as asserted below.
        var session = await SeedSessionAsync(gamer, rig, GamingSessionState.ACTIVE, DateTime.UtcNow.AddMinutes(-9.5));

        // A description alone is refused; the session stays ACTIVE, so the next call can still end
        // it.
        await Assert.ThrowsAsync<NumericRatingRequiredException>(() => program.SendAsync(
            new OpenTerminateGamingSessionCommand { RatingDescription = "no number" }, gamer.FirebaseId));

        // The command names no session: it ends the open session of the gamer sending it.
        var ended = await program.SendAsync(new OpenTerminateGamingSessionCommand { Rating = 4, RatingDescription = "fine" }, gamer.FirebaseId);

        Assert.Equal(GamingSessionState.TERMINATED, ended.State);
        Assert.Equal(TerminationReason.TERMINATED_BY_USER, ended.TerminationReason);
        Assert.Equal((10, 10m, 4), (ended.PaidMinutes, ended.CreditSpent, ended.Rating));
        var logs = await EventLogsAsync(session.Id);
        Assert.Contains(logs, l => l.Description == "The gamer terminated the gaming session.");
        Assert.Contains(logs, l => l.Description == "The gamer rated the gaming session: 4/5.");
        // A session that was played: the rig is reset.
        Assert.Equal(GamingRigState.RESETTING, (await RigAsync(rig.Id)).State);
        // The reset is a DisableUWF request queued for the agent, addressed by the PC id.
        Assert.Contains("DisableUWF", await RequestTypesAsync(rig.GamingPCId!));

        await Assert.ThrowsAsync<GamingSessionAlreadyRatedException>(() =>
            program.SendAsync(new RateGamingSessionCommand(session.Id, 5, "again"), gamer.FirebaseId));

        // Ended before the Parsec login: nothing billed, the rig is offered again as it is.
        var (waiting, freeRig) = await SeedRigAsync(state: GamingRigState.GAMING_SESSION);
        // Started is null: the gamer never logged into Parsec.
        await SeedSessionAsync(waiting, freeRig, GamingSessionState.PARSEC_LOGIN_PENDING, null);
        // Ending a session without a rating is allowed.
        var cancelled = await program.SendAsync(new OpenTerminateGamingSessionCommand(), waiting.FirebaseId);
        Assert.Equal((0, 0m), (cancelled.PaidMinutes, cancelled.CreditSpent));
        Assert.Equal(GamingRigState.AVAILABLE, (await RigAsync(freeRig.Id)).State);
    }

    [Fact]
    public async Task ActiveSessionCheckEndsSessionsDueAndCancelsThoseNeverLoggedInto()
    {
        var (gamer, rig) = await SeedRigAsync(credit: 100m, price: 60, state: GamingRigState.GAMING_SESSION);
        // Started 61 minutes ago with 60 paid minutes, so its planned termination has passed;
        // PaidMinutes stays at 60, not 61.
        var due = await SeedSessionAsync(gamer, rig, GamingSessionState.ACTIVE, DateTime.UtcNow.AddMinutes(-61), maximumLengthPaidMinutes: 60);
        var (waiting, waitingRig) = await SeedRigAsync(state: GamingRigState.GAMING_SESSION);
        // Created 15 minutes ago and never logged into, so the check cancels it.
        var stale = await SeedSessionAsync(waiting, waitingRig, GamingSessionState.PARSEC_LOGIN_PENDING, null, created: DateTime.UtcNow.AddMinutes(-15));
        var (playing, playingRig) = await SeedRigAsync(state: GamingRigState.GAMING_SESSION);
        // A minute into 100 paid minutes: the check only moves NextCheck forward.
        var running = await SeedSessionAsync(playing, playingRig, GamingSessionState.ACTIVE, DateTime.UtcNow.AddMinutes(-1));

        // SeedSessionAsync sets NextCheck to now, so all three sessions are due at this check.
        await program.SendAsync(new CheckActiveGamingSessionsCommand());

        var ended = await SessionAsync(due.Id);
        Assert.Equal((GamingSessionState.TERMINATED, TerminationReason.NOT_ENOUGH_CREDIT, 60), (ended.State, ended.TerminationReason, ended.PaidMinutes));
        Assert.Equal(GamingRigState.RESETTING, (await RigAsync(rig.Id)).State);

        var cancelled = await SessionAsync(stale.Id);
        Assert.Equal((GamingSessionState.TERMINATED, TerminationReason.SESSION_CANCELLED_NO_LOGIN), (cancelled.State, cancelled.TerminationReason));
        Assert.Equal(GamingRigState.AVAILABLE, (await RigAsync(waitingRig.Id)).State);

        var still = await SessionAsync(running.Id);
        Assert.Equal(GamingSessionState.ACTIVE, still.State);
        Assert.True(still.NextCheck > DateTime.UtcNow);
    }

    [Fact]
    public async Task RigStateCheckEndsTheStaleSessionOnAStuckRigAndLeavesAResetInFlight()
    {
        // STOPPING_SESSION with a LastUpdate 15 minutes old counts as stuck; 19.5 minutes played
        // bill as 20.
        var (gamer, rig) = await SeedRigAsync(credit: 100m, price: 60, state: GamingRigState.STOPPING_SESSION);
        var session = await SeedSessionAsync(gamer, rig, GamingSessionState.ACTIVE, DateTime.UtcNow.AddMinutes(-19.5));
        await SetRigLastUpdateAsync(rig.Id, DateTime.UtcNow.AddMinutes(-15));
        // This rig has been RESETTING for 5 minutes with a reset request still in Processing, so
        // the check must leave it alone.
        var (_, resetting) = await SeedRigAsync(state: GamingRigState.RESETTING);
        var resettingSince = DateTime.UtcNow.AddMinutes(-5);
        await SetRigLastUpdateAsync(resetting.Id, resettingSince);
        await program.InScopeAsync(async services =>
        {
            var db = services.GetRequiredService<TorrariaWebDbContext>();
            db.Add(new Request
            {
                MessageId = Guid.NewGuid(), Type = "MaintenanceAndRestartSession", AgentId = resetting.GamingPCId!,
                Message = JsonDocument.Parse("{}"), State = RequestStatus.Processing, Created = DateTime.UtcNow.AddMinutes(-3), LastUpdate = DateTime.UtcNow
            });
            return await db.SaveChangesAsync();
        });

        await program.SendAsync(new CheckStateGamingRigCommand());

        var ended = await SessionAsync(session.Id);
        Assert.Equal((GamingSessionState.TERMINATED, 20), (ended.State, ended.PaidMinutes));
        Assert.Equal(GamingRigState.RESETTING, (await RigAsync(rig.Id)).State);
        Assert.Contains(await EventLogsAsync(session.Id), l => l.Description!.StartsWith("The gaming rig was stuck in STOPPING_SESSION"));

        var untouched = await RigAsync(resetting.Id);
        Assert.Equal(GamingRigState.RESETTING, untouched.State);
        // LastUpdate is unchanged, with a second allowed for rounding of the stored time.
        Assert.True(Math.Abs((untouched.LastUpdate - resettingSince).TotalSeconds) < 1);
        // No second reset is queued while one is in flight.
        Assert.DoesNotContain("DisableUWF", await RequestTypesAsync(resetting.GamingPCId!));
    }

    [Fact]
    public async Task TosViolationInASessionEndsItAndLowersTheScoreThenBans()
    {
        var (gamer, rig) = await SeedRigAsync(state: GamingRigState.GAMING_SESSION);
        var session = await SeedSessionAsync(gamer, rig, GamingSessionState.ACTIVE, DateTime.UtcNow.AddMinutes(-5));

        // One DisplayWarning from the Wazuh detector ends the session and takes the score to -40.
        await program.SendAsync(Violation(rig));

        var ended = await SessionAsync(session.Id);
        Assert.Equal((GamingSessionState.TERMINATED, TerminationReason.TOS_VIOLATION), (ended.State, ended.TerminationReason));
        Assert.Equal(-40, (await GamerAsync(gamer.Id)).Score);
        Assert.Equal(GamingRigState.RESETTING, (await RigAsync(rig.Id)).State);
        Assert.Contains(await EventLogsAsync(session.Id), l => l.Description!.StartsWith("Session terminated, gamer warned"));

        // A warning to a gamer already below -10 is a ban.
        var (_, nextRig) = await SeedRigAsync(state: GamingRigState.GAMING_SESSION);
        // The same gamer, now at -40, plays again on another rig.
        var next = await SeedSessionAsync(gamer, nextRig, GamingSessionState.ACTIVE, DateTime.UtcNow.AddMinutes(-5));
        await program.SendAsync(Violation(nextRig));

        Assert.Equal(GamingSessionState.TERMINATED, (await SessionAsync(next.Id)).State);
        Assert.True((await GamerAsync(gamer.Id)).IsBanned);
        Assert.Contains(await EventLogsAsync(next.Id), l => l.Description!.StartsWith("Session terminated, gamer banned"));
    }

    [Fact]
    public async Task WazuhStoppedDuringASessionIsReported()
    {
        var (gamer, rig) = await SeedRigAsync(state: GamingRigState.GAMING_SESSION);
        var session = await SeedSessionAsync(gamer, rig, GamingSessionState.ACTIVE, DateTime.UtcNow.AddMinutes(-30));
        // Wazuh last ran 5 minutes ago, inside this session that began 30 minutes ago.
        await SetWazuhStoppedAsync(rig.GamingPCId!, DateTime.UtcNow.AddMinutes(-5));
        // Stopped before this other session began: not held against its player.
        var (other, otherRig) = await SeedRigAsync(state: GamingRigState.GAMING_SESSION);
        // This session began 3 minutes ago, after Wazuh on its rig had stopped.
        var earlier = await SeedSessionAsync(other, otherRig, GamingSessionState.ACTIVE, DateTime.UtcNow.AddMinutes(-3));
        await SetWazuhStoppedAsync(otherRig.GamingPCId!, DateTime.UtcNow.AddMinutes(-5));

        await program.SendAsync(new WazuhRunningCheckCommand());

        // Single: the check adds one log entry and does not end the session.
        var report = Assert.Single(await EventLogsAsync(session.Id));
        Assert.StartsWith("Rule violation recorded: The security monitoring service was stopped during the session", report.Description);
        Assert.Equal("WazuhStopped", report.Metadata.Single(m => m.Key == "detector").Value);
        Assert.Equal(GamingSessionState.ACTIVE, (await SessionAsync(session.Id)).State);
        Assert.Empty(await EventLogsAsync(earlier.Id));
    }

    [Fact]
    public async Task ParsecLoginAnsweredByTheAgentStartsTheSession()
    {
        var (gamer, rig) = await SeedRigAsync();
        var session = await SeedSessionAsync(gamer, rig, GamingSessionState.PARSEC_LOGIN_PENDING, null);
        // The agent for the rig's PC answers over RabbitMQ; it has to be running before the login
        // is sent, and is disposed at the end of the test.
        using var agent = new AgentStandIn(ProgramFixture.RabbitMq, rig.GamingPCId!).Start();

        var started = await program.SendAsync(new OpenParsecLoginGamingSessionCommand
        {
            ParsecEmail = "player@parsec.test", ParsecPassword = EncryptParsecPassword("secret")
        }, gamer.FirebaseId);

        Assert.Equal(GamingSessionState.ACTIVE, started.State);
        // PlannedTermination is Started plus the 100 paid minutes that SeedSessionAsync sets by
        // default.
        Assert.True(Math.Abs((started.PlannedTermination!.Value - started.Started!.Value.AddMinutes(100)).TotalSeconds) < 1);
        Assert.Equal("player@parsec.test", agent.ParsecLogins.Single().User);
        var login = agent.Received.Single(m => m.Type == "LoginParsecUser");
        // The agent receives the password decrypted, along with the rig's VM password.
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

        // From here the agent answers LoginParsecUser with this error text.
        agent.Failures["LoginParsecUser"] = "PARSEC_UNREACHABLE";
        await Assert.ThrowsAsync<LoginToParsecFailedException>(() => program.SendAsync(
            new OpenParsecLoginGamingSessionCommand { ParsecEmail = "player@parsec.test", ParsecPassword = EncryptParsecPassword("secret") }, gamer.FirebaseId));
        // An unrecognised error is logged with the agent's text kept in the parsecErrorMessage
        // metadata.
        var failed = (await EventLogsAsync(session.Id)).Single(l => l.Description == "The login to Parsec failed due to an unknown error.");
        Assert.Equal("PARSEC_UNREACHABLE", failed.Metadata.Single(m => m.Key == "parsecErrorMessage").Value);

        // This answer is not an error for the caller: the session waits for the gamer to confirm.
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

        // The session is loaded through the unit of work's repository in the same scope the
        // command is sent from.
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
        // 100 credits less the 41 spent.
        Assert.Equal(59m, storedGamer.Credit);
        // The hoster receives the full 41 credits spent.
        Assert.Equal(41m, hoster.Credit);
        Assert.Equal(GamingSessionState.TERMINATED, stored.State);
        // Over 30 paid minutes: the session-length bonus.
        Assert.Equal(5, storedGamer.Score);
    }

    [Fact]
    public async Task SettlementIsCappedByCreditAndSkippedBeforeTheSessionStarted()
    {
        var (gamer, rig) = await SeedRigAsync(credit: 5m, price: 60);
        // 20 minutes played, but only 5 paid minutes: 5 credits at 60 an hour is 5 minutes, all
        // the gamer has.
        var session = await SeedSessionAsync(gamer, rig, GamingSessionState.ACTIVE, DateTime.UtcNow.AddMinutes(-20), maximumLengthPaidMinutes: 5);
        // A second session of the same gamer and rig, never started.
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
        // The never-started session bills nothing and is marked as cancelled.
        Assert.Equal(0m, cancelled.CreditSpent);
        Assert.Equal(TerminationReason.SESSION_CANCELLED_NO_LOGIN, cancelled.TerminationReason);
        // 5 - 5 = 0: the cancelled session took no credit.
        Assert.Equal(0m, await program.InScopeAsync(services => services.GetRequiredService<TorrariaWebDbContext>()
            .Gamers.Where(g => g.Id == gamer.Id).Select(g => g.Credit).SingleAsync()));
    }

    [Fact]
    public async Task PlannedLengthWithinCreditIsSetAndOutOfRangeRefused()
    {
        // 10 credits at 30 an hour pay for 20 minutes.
        var (gamer, rig) = await SeedRigAsync(credit: 10m, price: 30);
        var started = DateTime.UtcNow.AddMinutes(-3);
        var session = await SeedSessionAsync(gamer, rig, GamingSessionState.ACTIVE, started);

        var updated = await program.SendAsync(new OpenPlannedTerminationGamingSessionCommand { LengthMinutes = 10 }, gamer.FirebaseId);

        // 10 requested: 5 free and 5 paid minutes, and the session ends after 10.
        Assert.Equal(TerminationReason.LIMIT_SET_BY_GAMER, updated.TerminationReason);
        Assert.Equal(5, updated.MaximumLengthPaidMinutes);
        // PlannedTermination counts from Started, with 30 seconds allowed for the clock.
        Assert.True(Math.Abs((updated.PlannedTermination!.Value - started.AddMinutes(10)).TotalSeconds) <= 30);
        Assert.Contains(await EventLogsAsync(session.Id), l => l.Description == "The gamer updated the gaming session length.");

        // More than the credit pays for: the credit limits the session, 10 credits at 30 an hour to 20 minutes.
        updated = await program.SendAsync(new OpenPlannedTerminationGamingSessionCommand { LengthMinutes = 500 }, gamer.FirebaseId);
        Assert.Equal(TerminationReason.NOT_ENOUGH_CREDIT, updated.TerminationReason);
        Assert.Equal(20, updated.MaximumLengthPaidMinutes);

        // 1441 minutes is refused by the upper bound; 500 above was accepted and capped by credit.
        await Assert.ThrowsAsync<MaximumGamingSessionLengthExceededException>(() =>
            program.SendAsync(new OpenPlannedTerminationGamingSessionCommand { LengthMinutes = 1441 }, gamer.FirebaseId));
        // 5 minutes is refused by the lower bound; 10 above was accepted.
        await Assert.ThrowsAsync<MinimumGamingSessionLengthExceededException>(() =>
            program.SendAsync(new OpenPlannedTerminationGamingSessionCommand { LengthMinutes = 5 }, gamer.FirebaseId));
    }

    [Fact]
    public async Task TerminatedSessionIsRatedOnceByItsGamer()
    {
        var (gamer, rig) = await SeedRigAsync();
        // Still ACTIVE, so it cannot be rated yet.
        var open = await SeedSessionAsync(gamer, rig, GamingSessionState.ACTIVE, DateTime.UtcNow);
        await Assert.ThrowsAsync<TerminatedGamingSessionRequiredException>(() =>
            program.SendAsync(new RateGamingSessionCommand(open.Id, 4, "good"), gamer.FirebaseId));

        var session = await SeedSessionAsync(gamer, rig, GamingSessionState.TERMINATED, DateTime.UtcNow.AddHours(-1));
        // 6 is outside the rating range; 4 and 5 are accepted in these tests.
        await Assert.ThrowsAsync<InvalidRatingValueException>(() =>
            program.SendAsync(new RateGamingSessionCommand(session.Id, 6, "too good"), gamer.FirebaseId));
        // Another user's rating finds no session rather than being refused access to it.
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

        // Sent by a manager user, with no gamer involved.
        var url = await program.SendAsync(new GenerateRigLinkCommand(rig.Id), "manager", "manager@test");

        var options = program.Host.Services.GetRequiredService<IOptions<VncSettingsOptions>>().Value;
        Assert.StartsWith(options.VncBaseUrl + "?data=", url);
        // SecretKey is hex; the same bytes key both the AES decryption and the HMAC.
        var key = Convert.FromHexString(options.SecretKey);
        using var aes = Aes.Create();
        aes.Key = key;
        // The data parameter is URL-escaped base64 of AES-CBC ciphertext, decrypted with a zero
        // IV.
        var combined = aes.DecryptCbc(Convert.FromBase64String(Uri.UnescapeDataString(url.Split("?data=")[1])), new byte[16]);
        var json = combined[32..];
        // The first 32 bytes are an HMAC-SHA256 of the JSON that follows.
        Assert.Equal(HMACSHA256.HashData(key, json), combined[..32]);

        // There is exactly one connection; hostname is the rig's NetBirdIp.
        var parameters = JsonDocument.Parse(json).RootElement.GetProperty("connections").EnumerateObject().Single().Value.GetProperty("parameters");
        Assert.Equal("100.64.0.7", parameters.GetProperty("hostname").GetString());
        // The rig's VncPassword is used, not the PC's DefaultVncPassword.
        Assert.Equal("rig-vnc", parameters.GetProperty("password").GetString());

        // A rig without a network address has no link.
        await program.InScopeAsync(services => services.GetRequiredService<TorrariaWebDbContext>().GamingRigs
            .Where(r => r.Id == rig.Id).ExecuteUpdateAsync(s => s.SetProperty(r => r.NetBirdIp, (string?)null)));
        // Same rig after its NetBirdIp is cleared.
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
            // The hoster is a gamer of its own, distinct from the gamer returned.
            var owner = new Gamer { FirebaseId = Guid.NewGuid().ToString(), Email = $"hoster-{Guid.NewGuid()}@test", Created = now, LastUpdate = now };
            // Ids are read before SaveChangesAsync, so the entities link through ids they already
            // carry.
            var hoster = new Hoster { GamerId = owner.Id, Created = now, LastUpdate = now };
            var pc = new GamingPC
            {
                HosterId = hoster.Id, State = GamingPCState.AVAILABLE, ListingState = GamingPCListingState.APPROVED,
                DefaultVncPassword = "pc-vnc", Created = now, LastUpdate = now
            };
            // The agent shares the PC's id; requests are found by AgentId equal to GamingPCId, as
            // in RequestTypesAsync.
            pc.Agent = new Agent { Id = pc.Id, CreatedAt = now, Online = true, OnlineChangedAt = now };
            var rig = new GamingRig
            {
                GamingPCId = pc.Id, State = state, CreditPricePerHour = price, VmName = "gamer", VmPassword = "vm-password",
                VncPassword = "rig-vnc", NetBirdIp = "100.64.0.7", Created = now, LastUpdate = now
            };
            // New FirebaseId and email on each call, so tests sharing the Program collection do
            // not collide.
            var gamer = new Gamer { FirebaseId = Guid.NewGuid().ToString(), Email = $"gamer-{Guid.NewGuid()}@test", Credit = credit, Created = now, LastUpdate = now };
            db.AddRange(owner, hoster, pc, rig, gamer);
            await db.SaveChangesAsync();
            return (gamer, rig);
        });

    /// <summary>
    /// Stores a session in the given state; started null means not yet logged into Parsec.
    /// </summary>
    private Task<GamingSession> SeedSessionAsync(Gamer gamer, GamingRig rig, GamingSessionState state, DateTime? started,
        int maximumLengthPaidMinutes = 100, DateTime? created = null) =>
        program.InScopeAsync(async services =>
        {
            var db = services.GetRequiredService<TorrariaWebDbContext>();
            // PlannedTermination is Started plus the paid minutes, null when not started; Created
            // falls back to Started, then to now.
            var session = new GamingSession
            {
                GamerId = gamer.Id, GamingRigId = rig.Id, GamingPCId = rig.GamingPCId, State = state,
                CreditPricePerHour = rig.CreditPricePerHour!.Value, MaximumLengthPaidMinutes = maximumLengthPaidMinutes,
                Started = started, PlannedTermination = started?.AddMinutes(maximumLengthPaidMinutes),
                TerminationReason = TerminationReason.NOT_ENOUGH_CREDIT,
                Created = created ?? started ?? DateTime.UtcNow, LastUpdate = DateTime.UtcNow, NextCheck = DateTime.UtcNow
            };
            db.Add(session);
            await db.SaveChangesAsync();
            return session;
        });

    private static CreateGamingSessionCommand StartOn(GamingRig rig, Gamer gamer)
    {
        var command = new CreateGamingSessionCommand { GamingRigId = rig.Id };
        command.SetGamerId(gamer.Id);
        return command;
    }

    private static ReportTosViolationCommand Violation(GamingRig rig) => new()
    {
        GamingPCId = rig.GamingPCId!, Detector = ViolationDetector.Wazuh, Severity = ViolationSeverity.DisplayWarning, Detail = "rule 100200"
    };

    private Task<int> SetRigLastUpdateAsync(string rigId, DateTime lastUpdate) =>
        program.InScopeAsync(services => services.GetRequiredService<TorrariaWebDbContext>().GamingRigs
            .Where(r => r.Id == rigId).ExecuteUpdateAsync(u => u.SetProperty(r => r.LastUpdate, lastUpdate)));

    /// <summary>The agent's heartbeats keep coming, but Wazuh was last seen running at the given time.</summary>
    private Task<int> SetWazuhStoppedAsync(string gamingPCId, DateTime lastRunning) =>
        program.InScopeAsync(async services =>
        {
            var db = services.GetRequiredService<TorrariaWebDbContext>();
            var pc = await db.GamingPCs.SingleAsync(p => p.Id == gamingPCId);
            // The agent has been online for an hour with a fresh status update, so only Wazuh
            // looks stopped.
            pc.Agent.Online = true;
            pc.Agent.OnlineChangedAt = DateTime.UtcNow.AddHours(-1);
            pc.Agent.LastStatusUpdate = DateTime.UtcNow;
            pc.Agent.WazuhRunning = false;
            pc.Agent.LastWazuhRunningReport = lastRunning;
            return await db.SaveChangesAsync();
        });

    private Task<GamingRig> RigAsync(string id) => program.InScopeAsync(services =>
        services.GetRequiredService<TorrariaWebDbContext>().GamingRigs.AsNoTracking().SingleAsync(r => r.Id == id));

    private Task<GamingSession> SessionAsync(string id) => program.InScopeAsync(services =>
        services.GetRequiredService<TorrariaWebDbContext>().GamingSessions.AsNoTracking().SingleAsync(r => r.Id == id));

    private Task<Gamer> GamerAsync(string id) => program.InScopeAsync(services =>
        services.GetRequiredService<TorrariaWebDbContext>().Gamers.AsNoTracking().SingleAsync(r => r.Id == id));

    private Task<List<string>> RequestTypesAsync(string agentId) => program.InScopeAsync(services =>
        services.GetRequiredService<TorrariaWebDbContext>().Requests.AsNoTracking()
            .Where(r => r.AgentId == agentId).Select(r => r.Type).ToListAsync());

    /// <summary>The Parsec password as the gamer's client sends it: encrypted with the server's public key.</summary>
    private string EncryptParsecPassword(string password) =>
        Base64UrlEncoder.Encode(program.Host.Services.GetRequiredService<RSA>()
            .Encrypt(Encoding.UTF8.GetBytes(password), RSAEncryptionPadding.OaepSHA1));

    private Task<List<EventLog>> EventLogsAsync(string gamingSessionId) =>
        program.InScopeAsync(services => services.GetRequiredService<TorrariaWebDbContext>().EventLogs.AsNoTracking()
            .Where(l => l.GamingSessionId == gamingSessionId).ToListAsync());
}
