/*
 * Integration tests for how gaming PCs and their rigs are managed, run against the shared
 * ProgramFixture. Each test builds its data in one of two ways. Most go through commands sent with
 * program.SendAsync, so handlers, validation and event logs all run. Others write straight to the
 * database through the private helpers at the bottom, to reach states no command would allow.
 * Assertions then re-read rows with AsNoTracking in a separate scope, so they see what was
 * committed rather than cached entities. Some tests also start an AgentStandIn on RabbitMQ and
 * wait for its replies, which makes their order of steps matter.
 */
using JalnoNia._Common.Exceptions;
using JalnoNia.Stubs;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Commands;
using JalnoNia.Web.Service.Commands.BareMetal;
using JalnoNia.Web.Service.Commands.Public;
using Microsoft.EntityFrameworkCore;

namespace JalnoNia.Web.Service.Tests;

/// <summary>
/// xUnit's Collection attribute puts this class in the "Program" collection, so it shares one
/// ProgramFixture with the other classes there and does not run in parallel with them.
/// </summary>
[Collection("Program")]
public class GamingPCManagementTests(ProgramFixture program)
{
    /// <summary>
    /// Passed as the name argument of SendAsync whenever a manager acts; several assertions then
    /// expect exactly this text in EventLog.ManagerFullName.
    /// </summary>
    private const string Manager = "Manager Tom";

    /// <summary>
    /// Creating a PC through the command must store it in PREPARING with its agent record stamped,
    /// and log the creation under the sending manager.
    /// </summary>
    [Fact]
    public async Task CreateGamingPCForAHosterWithItsAgent()
    {
        // Every PC needs a hoster row to exist before creation, since an unknown hoster id is
        // refused.
        var hoster = await AddHosterAsync();

        var pc = await CreatePCAsync(hoster, "Tower", "desk");

        // SingleAsync also proves exactly one row carries the returned id.
        var stored = await ReadAsync(db => db.GamingPCs.AsNoTracking().SingleAsync(p => p.Id == pc.Id));
        // Comparing tuples checks all four stored values in one assertion and shows them all when
        // it fails.
        Assert.Equal((hoster.Id, "Tower", "desk", GamingPCListingState.PREPARING), (stored.HosterId, stored.InternalName, stored.InternalNote, stored.ListingState));
        // CreatedAt must have been set, so it differs from DateTime's default.
        Assert.NotEqual(default, stored.Agent.CreatedAt);
        Assert.Contains(await LogsAsync(pc.Id), l => l.Description == "A new gaming PC was created." && l.ManagerFullName == Manager);

        // Its queue is there from the start: a command sent before the agent first connects is delivered once it does.
        var commandId = await program.SendAsync(new DisableUWFCommand(pc.Id));
        // The agent starts only after the command was sent, so completion can only come from a
        // message that waited on the PC's queue.
        using var agent = new AgentStandIn(ProgramFixture.RabbitMq, pc.Id).Start();
        // Delivery is asynchronous, so the test polls until the Requests row for this message id
        // reaches Completed.
        await BareMetalReportTests.WaitForAsync(() => ReadAsync(db => db.Requests.AnyAsync(r => r.MessageId == commandId && r.State == RequestStatus.Completed)));
    }

    /// <summary>
    /// One test covers both ways creation is refused: an unknown hoster id, and a hoster that has
    /// reached its MaxRigs count.
    /// </summary>
    [Fact]
    public async Task CreateGamingPCRefusedForAnUnknownHosterOrOverItsLimit()
    {
        // Built by hand rather than through CreatePCAsync so an arbitrary hoster id can be set.
        var unknown = new CreateGamingPCCommand { InternalName = "x" };
        unknown.SetHosterId("no-such-hoster");
        await Assert.ThrowsAsync<HosterNotFoundException>(() => program.SendAsync(unknown));

        // With maxRigs 1, the first PC succeeds and the second is refused.
        var hoster = await AddHosterAsync(maxRigs: 1);
        var first = await CreatePCAsync(hoster, "one");
        // The rig-limit exception is thrown for a second PC, so the limit counts gaming PCs and
        // not only rig rows.
        await Assert.ThrowsAsync<HosterRigLimitReachedException>(() => CreatePCAsync(hoster, "two"));

        // A deleted PC no longer counts against the limit.
        await program.SendAsync(new DeleteGamingPCCommand(first.Id), name: Manager);
        // Succeeds only because deleting "one" dropped the hoster's count back to zero out of one.
        await CreatePCAsync(hoster, "two");
    }

    /// <summary>
    /// UpdateGamingPCCommand overwrites both name and note, and logs the change.
    /// </summary>
    [Fact]
    public async Task UpdateGamingPCNameAndNote()
    {
        var pc = await CreatePCAsync(await AddHosterAsync(), "old");
        // The target id is set through SetGamingPCId, not the initializer, in the same way as the
        // other commands here.
        var update = new UpdateGamingPCCommand { InternalName = "new", InternalNote = "note" };
        update.SetGamingPCId(pc.Id);

        await program.SendAsync(update, name: Manager);

        var stored = await ReadAsync(db => db.GamingPCs.AsNoTracking().SingleAsync(p => p.Id == pc.Id));
        Assert.Equal(("new", "note"), (stored.InternalName, stored.InternalNote));
        // Only the start of the text is checked, since the log message goes on to describe the
        // changes.
        Assert.Contains(await LogsAsync(pc.Id), l => l.Description!.StartsWith("The gaming PC was updated"));
    }

    /// <summary>
    /// UpdateHosterMachineCommand is sent without a manager name, as the hoster. The price and
    /// games it carries land on the PC's rig row.
    /// </summary>
    [Fact]
    public async Task HosterMachineSetsPriceAndGamesOnItsRigAndRefusesAnUnavailableGame()
    {
        var pc = await CreatePCAsync(await AddHosterAsync(), "machine");
        var rig = await AddRigAsync(pc.Id, GamingRigState.AVAILABLE);
        // One game is available and one is not; the unavailable one drives the refusal later on.
        var (game, gone) = (await AddGameAsync(true), await AddGameAsync(false));

        var update = new UpdateHosterMachineCommand { InternalNote = "my rig", CreditPricePerHour = 120, InstalledGames = [game.Id] };
        update.SetGamingPCId(pc.Id);
        await program.SendAsync(update);

        // Include loads GamingRigGames, so the installed-game links written by the command can be
        // read back.
        var stored = await ReadAsync(db => db.GamingRigs.Include(r => r.GamingRigGames).AsNoTracking().SingleAsync(r => r.Id == rig.Id));
        Assert.Equal(120, stored.CreditPricePerHour);
        Assert.Equal(game.Id, stored.GamingRigGames.Single().GameId);

        // The same command object is reused, so the earlier note and price are still set and only
        // the game list differs.
        update.InstalledGames = [game.Id, gone.Id];
        var refused = await Assert.ThrowsAsync<GameNotAvailableException>(() => program.SendAsync(update));
        // The message must name the offending game id so the caller can tell which one failed.
        Assert.Contains(gone.Id, refused.Message);

        // The list still holds the unavailable game, yet the name error is expected. So the length
        // check runs before the game check.
        update.InternalNote = new string('n', 31);
        await Assert.ThrowsAsync<MachineNameTooLongException>(() => program.SendAsync(update));
    }

    /// <summary>
    /// Saves the baseline passwords, Steam update flag and page file size for a PC, and checks that
    /// invalid values are refused.
    /// </summary>
    [Fact]
    public async Task MaintenanceSettingsAreSavedAndInvalidOnesRefused()
    {
        var pc = await CreatePCAsync(await AddHosterAsync(), "settings");
        var settings = new UpdateGamingPCMaintenanceSettingsCommand
        {
            DefaultGamerPassword = "gamer-pw", DefaultVncPassword = "vnc-pw", SteamUpdateEnabled = false, PageFileSizeMb = 4096
        };
        settings.SetGamingPCId(pc.Id);

        await program.SendAsync(settings, name: Manager);

        var stored = await ReadAsync(db => db.GamingPCs.AsNoTracking().SingleAsync(p => p.Id == pc.Id));
        // PageFileSizeMb is nullable, so the expected value is cast to int? for the tuple types to
        // match.
        Assert.Equal(("gamer-pw", "vnc-pw", false, (int?)4096),
            (stored.DefaultGamerPassword, stored.DefaultVncPassword, stored.SteamUpdateEnabled, stored.PageFileSizeMb));
        // The log mentions the page file size in MB.
        Assert.Contains(await LogsAsync(pc.Id), l => l.Description!.Contains("Page file set to 4096 MB"));

        // A 100 MB page file is refused, while 4096 was accepted above.
        settings.PageFileSizeMb = 100;
        await Assert.ThrowsAsync<InvalidPageFileSizeException>(() => program.SendAsync(settings));
        // Clearing the page file size leaves the password, which contains a double quote, as the
        // only reason for refusal.
        settings.PageFileSizeMb = null;
        settings.DefaultVncPassword = "with\"quote";
        await Assert.ThrowsAsync<InvalidBaselinePasswordException>(() => program.SendAsync(settings));
    }

    /// <summary>
    /// Follows one rig through enable, update, a refused delete, disable and a successful delete,
    /// then checks the stored result and the logs.
    /// </summary>
    [Fact]
    public async Task RigIsEnabledUpdatedAndDeletedOnlyOnceInactive()
    {
        var pc = await CreatePCAsync(await AddHosterAsync(), "rigs");
        // The rig starts INACTIVE because enabling is what moves it to AVAILABLE.
        var rig = await AddRigAsync(pc.Id, GamingRigState.INACTIVE);
        var game = await AddGameAsync(true);

        var enable = new EnableGamingRigCommand
        {
            InternalName = "rig-1", CreditPricePerHour = 80, GpuType = "RTX", CpuType = "Ryzen", MemoryGB = 32, CpuCores = 8, ALLAVIABenchmarkScore = 900
        };
        enable.SetGamingRigId(rig.Id);
        var enabled = await program.SendAsync(enable, name: Manager);
        // The handler returns the rig, so its new state and values can be checked without a
        // re-read.
        Assert.Equal((GamingRigState.AVAILABLE, 80, "RTX"), (enabled.State, enabled.CreditPricePerHour, enabled.GpuType));

        var update = new UpdateGamingRigCommand { InternalName = "rig-2", CreditPricePerHour = 90, ALLAVIABenchmarkScore = 950, InstalledGames = [game.Id] };
        update.SetGamingRigId(rig.Id);
        await program.SendAsync(update, name: Manager);

        var delete = new DeleteGamingRigCommand();
        delete.SetGamingRigId(rig.Id);
        // An AVAILABLE rig can't be deleted; it must be disabled first.
        await Assert.ThrowsAsync<DeactivateGamingRigFirstException>(() => program.SendAsync(delete));

        // Disabling the rig ends the session open on it.
        var session = await AddSessionAsync(Session(pc.Id, null, 0, 0, 80, rig.Id));
        // The returned rig is already INACTIVE, and the session row is re-read to prove it was
        // terminated.
        var disabled = await program.SendAsync(new DisableGamingRigCommand(rig.Id), name: Manager);
        Assert.Equal(GamingRigState.INACTIVE, disabled.State);
        Assert.Equal(GamingSessionState.TERMINATED, (await ReadAsync(db => db.GamingSessions.AsNoTracking().SingleAsync(x => x.Id == session.Id))).State);

        // The same delete command that was refused above now goes through, because the rig is
        // INACTIVE.
        await program.SendAsync(delete, name: Manager);
        // Deleting an already DELETED rig throws a distinct exception instead of succeeding again.
        await Assert.ThrowsAsync<GamingRigIsDeletedException>(() => program.SendAsync(delete));

        var stored = await ReadAsync(db => db.GamingRigs.Include(r => r.GamingRigGames).AsNoTracking().SingleAsync(r => r.Id == rig.Id));
        // Deletion only changes the state; the name and price from the earlier update are kept.
        Assert.Equal(("rig-2", 90, GamingRigState.DELETED), (stored.InternalName, stored.CreditPricePerHour, stored.State));
        Assert.Equal(game.Id, stored.GamingRigGames.Single().GameId);
        var logs = await LogsAsync(pc.Id);
        Assert.Contains(logs, l => l.Description == "The manager updated the gaming rig parameters.");
        // The delete log entry carries the rig id as well as the PC id.
        Assert.Contains(logs, l => l.Description == "The manager deleted the gaming rig." && l.GamingRigId == rig.Id);
    }

    /// <summary>
    /// Covers the PC-level rig commands, which act on the gaming PC row itself rather than a
    /// separate GamingRig row.
    /// </summary>
    [Fact]
    public async Task PCLevelRigIsUpdatedOnlyAfterEnablingWithAPrice()
    {
        var pc = await CreatePCAsync(await AddHosterAsync(), "pc-rig");
        var game = await AddGameAsync(true);
        var update = new UpdateRigCommand { InternalName = "renamed", CreditPricePerHour = 100, InstalledGames = [game.Id] };
        update.SetGamingPCId(pc.Id);
        // Updating before EnableRigCommand has run is refused.
        await Assert.ThrowsAsync<ActivateRigFirstException>(() => program.SendAsync(update));

        // The listing is set to APPROVED directly, so the enabled PC can appear in the offered
        // list.
        await ChangePCAsync(pc.Id, p => p.ListingState = GamingPCListingState.APPROVED);
        var enable = new EnableRigCommand { InternalName = "pc-rig", CreditPricePerHour = 50, GpuType = "RTX", CpuType = "i7", MemoryGB = 16, CpuCores = 8 };
        enable.SetGamingPCId(pc.Id);
        var enabled = await program.SendAsync(enable, name: Manager);
        // Enabling moves the PC to AVAILABLE at the given price.
        Assert.Equal((GamingPCState.AVAILABLE, 50), (enabled.State, enabled.CreditPricePerHour));
        // Offered here, and absent again after the disable at the end of the test.
        Assert.Contains(await OfferedAsync(), p => p.Id == pc.Id);

        // 401 credits per hour is refused, while 100 is accepted next.
        update.CreditPricePerHour = 401;
        await Assert.ThrowsAsync<InvalidCreditPriceException>(() => program.SendAsync(update));
        update.CreditPricePerHour = 100;
        await program.SendAsync(update, name: Manager);

        // Include loads GamingPCGames; at this level the games are linked to the PC, not to a rig.
        var stored = await ReadAsync(db => db.GamingPCs.Include(p => p.GamingPCGames).AsNoTracking().SingleAsync(p => p.Id == pc.Id));
        Assert.Equal(("renamed", 100), (stored.InternalName, stored.CreditPricePerHour));
        Assert.Equal(game.Id, stored.GamingPCGames.Single().GameId);
        Assert.Contains(await LogsAsync(pc.Id), l => l.Description == "The manager updated the gaming PC parameters.");

        // A session with no start time and no rig is still pending, so DisableRigCommand has one
        // to terminate.
        var session = await AddSessionAsync(Session(pc.Id, null, 0, 0, 100));
        await program.SendAsync(new DisableRigCommand(pc.Id), name: Manager);
        Assert.Equal(GamingSessionState.TERMINATED, (await ReadAsync(db => db.GamingSessions.AsNoTracking().SingleAsync(x => x.Id == session.Id))).State);
        Assert.Contains(await LogsAsync(pc.Id), l => l.Description == "The gaming session was terminated because the gaming PC was disabled.");
        // A disabled PC is back to ACTIVE, the state of a PC that is not offered.
        Assert.Equal(GamingPCState.ACTIVE, (await ReadAsync(db => db.GamingPCs.AsNoTracking().SingleAsync(p => p.Id == pc.Id))).State);
        // The PC drops out of the offered list as soon as its state is no longer AVAILABLE.
        Assert.DoesNotContain(await OfferedAsync(), p => p.Id == pc.Id);
    }

    /// <summary>
    /// Deleting a PC is blocked by a live rig, is a soft delete that removes the agent queue, and
    /// is undone by restoring.
    /// </summary>
    [Fact]
    public async Task DeleteGamingPCRefusedWhileARigIsActiveThenRestored()
    {
        var pc = await CreatePCAsync(await AddHosterAsync(), "to-delete");
        var rig = await AddRigAsync(pc.Id, GamingRigState.AVAILABLE);

        // Sent without a manager name because it must fail before any log is written.
        await Assert.ThrowsAsync<UndeletedGamingRigFoundException>(() => program.SendAsync(new DeleteGamingPCCommand(pc.Id)));

        // Set directly to INACTIVE so that no rig blocks the delete any more.
        await SetRigStateAsync(rig.Id, GamingRigState.INACTIVE);
        await program.SendAsync(new DeleteGamingPCCommand(pc.Id), name: Manager);

        // The row is still there after deletion: it is flagged IsDeleted, stamped with DeletedAt
        // and set to DELETED.
        var stored = await ReadAsync(db => db.GamingPCs.AsNoTracking().SingleAsync(p => p.Id == pc.Id));
        Assert.True(stored.IsDeleted);
        Assert.NotNull(stored.DeletedAt);
        Assert.Equal(GamingPCState.DELETED, stored.State);
        Assert.Contains(await LogsAsync(pc.Id), l => l.Description == "The gaming PC was deleted.");
        // Deletion also removes the PC's RabbitMQ queue.
        Assert.False(BusTests.QueueExists(pc.Id));

        var restored = await program.SendAsync(new RestoreGamingPCCommand(pc.Id), name: Manager);

        // Back ACTIVE, but paused by a manager until someone looks at it; its agent queue is declared again.
        Assert.Equal((false, null, true, GamingPCState.ACTIVE), (restored.IsDeleted, restored.DeletedAt, restored.PausedByManager, restored.State));
        Assert.True(BusTests.QueueExists(pc.Id));
        // It comes online with its agent and gets its rig.
        using var agent = new AgentStandIn(ProgramFixture.RabbitMq, pc.Id).Start();
        // The online check must see the running agent and mark the PC online before rigs are
        // synced.
        await program.SendAsync(new GamingPCOnlineCheckCommand());
        Assert.True((await ReadAsync(db => db.GamingPCs.AsNoTracking().SingleAsync(p => p.Id == pc.Id))).Agent.Online);
        // Syncing rigs from the agent returns exactly one rig, and its GpuInstanceId matches the
        // agent's first GPU.
        Assert.Equal(agent.Gpus[0].InstanceId, Assert.Single(await program.SendAsync(new UpdateGamingRigsGamingPCCommand(pc.Id), name: Manager)).GpuInstanceId);
        Assert.Contains(await LogsAsync(pc.Id), l => l.Description == "The deleted gaming PC was restored." && l.ManagerFullName == Manager);
        // Restoring an id with no PC row throws GamingPCNotFoundException.
        await Assert.ThrowsAsync<GamingPCNotFoundException>(() => program.SendAsync(new RestoreGamingPCCommand("no-such-pc")));
    }

    [Fact]
    public async Task DeleteGamingPCRefusedInMaintenance()
    {
        var pc = await CreatePCAsync(await AddHosterAsync(), "in-maintenance");
        // ExecuteUpdateAsync writes the state straight to the database, because no command here
        // puts a PC in maintenance.
        await InScopeAsync(db => db.GamingPCs.Where(p => p.Id == pc.Id)
            .ExecuteUpdateAsync(s => s.SetProperty(p => p.State, GamingPCState.IN_MAINTENANCE)));

        await Assert.ThrowsAsync<GamingPCInMaintenanceException>(() => program.SendAsync(new DeleteGamingPCCommand(pc.Id)));
    }

    /// <summary>
    /// The public play stats are sums over GamingSession rows, grouped per PC and per hoster.
    /// </summary>
    [Fact]
    public async Task PublicPlayStatsAreSummedFromSessions()
    {
        var hoster = await AddHosterAsync();
        var (pc1, pc2) = (await CreatePCAsync(hoster, "stats-1"), await CreatePCAsync(hoster, "stats-2"));
        // One instant anchors all start times, so "recent" and "old" sessions stay clearly apart
        // during the run.
        var now = DateTime.UtcNow;
        await InScopeAsync(async db =>
        {
            // Only the sessions two and one hour old count as recent; the one 40 days old counts
            // in totals only.
            db.GamingSessions.AddRange(
                Session(pc1.Id, now.AddHours(-2), paid: 50, free: 10, price: 60),
                Session(pc1.Id, now.AddDays(-40), paid: 30, free: 0, price: 120),
                Session(pc2.Id, now.AddHours(-1), paid: 20, free: 0, price: 30),
                Session(pc2.Id, null, paid: 0, free: 0, price: 30),
                // A session of a rig without a gaming PC counts for nobody.
                Session(null, now.AddHours(-3), paid: 10, free: 0, price: 30));
            return await db.SaveChangesAsync();
        });

        var stats = await program.SendAsync(new GetPublicPlayStatsCommand());

        // pc1: two started sessions; 50+10+30 = 90 minutes in all; 60 recent minutes; and 60
        // recent minutes at 60 per hour give 3600.
        Assert.Equal(new PlayStats(2, 90, 60, 3600), stats.ForGamingPC(pc1.Id));
        // pc2: the session with no start time is ignored, which leaves 1 session and 20 minutes,
        // with 20 × 30 = 600.
        Assert.Equal(new PlayStats(1, 20, 20, 600), stats.ForGamingPC(pc2.Id));
        var byHoster = stats.ForHoster(hoster.Id);
        // The hoster's figures add up both PCs, 2+1, 90+20, 60+20 and 3600+600. The rig session
        // with no PC adds nothing.
        Assert.Equal(new PlayStats(3, 110, 80, 4200), byHoster);
        // The average is the price-weighted sum divided by the recent minutes: 4200 / 80 = 52.5.
        Assert.Equal(52.5m, byHoster.RecentAveragePricePerHour);
    }

    /// <summary>
    /// GetGamingPCReadinessCommand reports which checks pass. SubmitGamingPCForReviewCommand goes
    /// through only when CanSubmit is true.
    /// </summary>
    [Fact]
    public async Task ReadinessDecidesTheSubmissionForReview()
    {
        // A new PC has no online agent and no rig, so it can't be submitted yet.
        var pc = await CreatePCAsync(await AddHosterAsync(), "review");

        var readiness = await program.SendAsync(new GetGamingPCReadinessCommand(pc.Id));
        Assert.False(readiness.CanSubmit);
        await Assert.ThrowsAsync<GamingPCNotReadyForReviewException>(() => program.SendAsync(new SubmitGamingPCForReviewCommand(pc.Id)));

        await ChangePCAsync(pc.Id, p => p.Agent.Online = true);
        // An INITIALIZING rig with a NetBird IP and a hardware report from a physical machine
        // meets the remaining checks.
        var rig = await AddRigAsync(pc.Id, GamingRigState.INITIALIZING, r => (r.NetBirdIp, r.HardwareReport) = ("100.64.0.5", Hardware("ASUSTeK", "RTX 4070")));
        readiness = await program.SendAsync(new GetGamingPCReadinessCommand(pc.Id));
        // With the default options SmartPlugConnected is true even though no plug exists.
        Assert.True(readiness is { AgentOnline: true, OnVpn: true, SetUp: true, SmartPlugConnected: true, CanSubmit: true });

        // With the plug required, a checked plug counts as connected once ONLINE or READY, not while INITIALIZING.
        await InScopeAsync(db =>
        {
            // A plug row that has already passed its config check. Its state is changed in the
            // loop below.
            db.SmartPlugs.Add(new SmartPlug { GamingPCId = pc.Id, MqttPassword = "pw", ConfigCheckedAt = DateTime.UtcNow, Created = DateTime.UtcNow });
            return db.SaveChangesAsync();
        });
        // Each tuple pairs a plug state with the SmartPlugConnected value expected for it.
        foreach (var (state, connected) in new[] { (SmartPlugState.INITIALIZING, false), (SmartPlugState.ONLINE, true), (SmartPlugState.READY, true) })
        {
            await InScopeAsync(db => db.SmartPlugs.Where(p => p.GamingPCId == pc.Id).ExecuteUpdateAsync(u => u.SetProperty(p => p.State, state)));
            // The handler is built directly so that RequireSmartPlug can be set to true.
            // ActivatorUtilities resolves its other dependencies from the scope and uses the given
            // options for this one.
            var required = await program.InScopeAsync(services => ActivatorUtilities.CreateInstance<GetGamingPCReadinessCommandHandler>(services,
                Microsoft.Extensions.Options.Options.Create(new SmartPlugs.SmartPlugBrokerOptions { RequireSmartPlug = true })).Handle(new GetGamingPCReadinessCommand(pc.Id), default));
            Assert.Equal(connected, required.SmartPlugConnected);
        }

        // A virtual machine is no gaming PC.
        await InScopeAsync(db => db.GamingRigs.Where(r => r.Id == rig.Id)
            .ExecuteUpdateAsync(u => u.SetProperty(r => r.HardwareReport, Hardware("QEMU", "RTX 4070"))));
        Assert.False((await program.SendAsync(new GetGamingPCReadinessCommand(pc.Id))).CanSubmit);
        // The physical manufacturer is written back before the real submission.
        await InScopeAsync(db => db.GamingRigs.Where(r => r.Id == rig.Id)
            .ExecuteUpdateAsync(u => u.SetProperty(r => r.HardwareReport, Hardware("ASUSTeK", "RTX 4070"))));

        // KnownProblems are written to the log of the submission.
        var submitted = await program.SendAsync(new SubmitGamingPCForReviewCommand(pc.Id) { KnownProblems = ["fan noise"] });
        Assert.Equal(GamingPCListingState.PENDING, submitted.ListingState);
        Assert.Contains(await LogsAsync(pc.Id), l => l.Description!.Contains("acknowledged these problems: fan noise"));
        // Once the PC is PENDING, a second submission is an invalid transition.
        await Assert.ThrowsAsync<InvalidListingStateTransitionException>(() => program.SendAsync(new SubmitGamingPCForReviewCommand(pc.Id)));
    }

    /// <summary>
    /// Follows the listing state from PREPARING through submission, approval, DISABLED and back,
    /// and finally into a BANNED state that can't be approved.
    /// </summary>
    [Fact]
    public async Task ListingGoesThroughReviewToApprovedWithTheGoLiveResetAndBetweenApprovedAndDisabled()
    {
        var pc = await CreatePCAsync(await AddHosterAsync(), "listing");
        // A machine whose image is not ready is not approved; it reaches review through its readiness.
        await Assert.ThrowsAsync<InvalidListingStateTransitionException>(() => program.SendAsync(ListingState(pc.Id, GamingPCListingState.APPROVED)));
        await ChangePCAsync(pc.Id, p => p.Agent.Online = true);
        var rig = await AddRigAsync(pc.Id, GamingRigState.INITIALIZING, r => (r.NetBirdIp, r.HardwareReport) = ("100.64.0.6", Hardware("ASUSTeK", "RTX 4070")));
        Assert.Equal(GamingPCListingState.PENDING, (await program.SendAsync(new SubmitGamingPCForReviewCommand(pc.Id))).ListingState);

        var approved = await program.SendAsync(ListingState(pc.Id, GamingPCListingState.APPROVED), name: Manager);

        Assert.Equal(GamingPCListingState.APPROVED, approved.ListingState);
        // Approving resets the rig, setting it to RESETTING and sending the reset chain's first
        // command.
        Assert.Equal(GamingRigState.RESETTING, (await ReadAsync(db => db.GamingRigs.AsNoTracking().SingleAsync(r => r.Id == rig.Id))).State);
        Assert.True(await ResetSentAsync(pc.Id));
        Assert.Contains(await LogsAsync(pc.Id), l => l.Description!.StartsWith("Machine approved") && l.ManagerFullName == Manager);

        // Only APPROVED and DISABLED can be set; a DISABLED PC comes back, a BANNED one is left to the ban handlers.
        await Assert.ThrowsAsync<InvalidListingStateTransitionException>(() => program.SendAsync(ListingState(pc.Id, GamingPCListingState.REJECTED)));
        // The note goes out with the DISABLED state.
        await program.SendAsync(ListingState(pc.Id, GamingPCListingState.DISABLED, "hoster opted out"), name: Manager);
        // A DISABLED PC can be set back to APPROVED.
        Assert.Equal(GamingPCListingState.APPROVED, (await program.SendAsync(ListingState(pc.Id, GamingPCListingState.APPROVED), name: Manager)).ListingState);

        // BANNED is written directly because the listing command refuses it.
        await ChangePCAsync(pc.Id, p => p.ListingState = GamingPCListingState.BANNED);
        await Assert.ThrowsAsync<InvalidListingStateTransitionException>(() => program.SendAsync(ListingState(pc.Id, GamingPCListingState.APPROVED)));
    }

    /// <summary>
    /// Covers pausing by manager and by hoster on an offered PC, when a reset gets sent, and
    /// refusals for a PC waiting for approval or already deleted.
    /// </summary>
    [Fact]
    public async Task PauseByManagerAndHosterAndBackToOfferThroughTheResetChain()
    {
        var pc = await CreatePCAsync(await AddHosterAsync(), "pause");
        // Tuple deconstruction sets all three properties in one change, which makes the PC offered
        // and priced.
        await ChangePCAsync(pc.Id, p => (p.ListingState, p.State, p.CreditPricePerHour) = (GamingPCListingState.APPROVED, GamingPCState.AVAILABLE, 60));

        var paused = await program.SendAsync(new SetGamingPCPauseCommand(pc.Id, GamingPCPauseReason.MANAGER, true), name: Manager);
        Assert.True(paused.PausedByManager);
        // The hoster pauses an offered machine too; ending his pause leaves the manager's.
        Assert.True((await program.SendAsync(new SetGamingPCPauseCommand(pc.Id, GamingPCPauseReason.HOSTER, true))).PausedByHoster);
        var stillPaused = await program.SendAsync(new SetGamingPCPauseCommand(pc.Id, GamingPCPauseReason.HOSTER, false));
        // Ending the hoster's pause while the manager's is still set logs that the PC remains
        // paused.
        Assert.Contains(await LogsAsync(pc.Id), l => l.Description!.EndsWith("still paused by a manager."));
        Assert.True(stillPaused.IsPaused);
        // No reset has been sent yet, because a pause is still in force.
        Assert.False(await ResetSentAsync(pc.Id));

        var back = await program.SendAsync(new SetGamingPCPauseCommand(pc.Id, GamingPCPauseReason.MANAGER, false), name: Manager);
        // Clearing the last pause moves the PC to RESETTING.
        Assert.Equal((false, GamingPCState.RESETTING), (back.PausedByManager, back.State));
        Assert.True(await ResetSentAsync(pc.Id));
        Assert.Contains(await LogsAsync(pc.Id), l => l.Description!.Contains("starting the reset chain") && l.ManagerFullName == Manager);

        // Waiting for approval: not offered, so the hoster can't pause it; a manager enables it only once a price is set.
        var pending = await CreatePCAsync(await AddHosterAsync(), "pending");
        // Waiting for approval, paused by a manager, and CreditPricePerHour left at its default.
        await ChangePCAsync(pending.Id, p => (p.ListingState, p.PausedByManager) = (GamingPCListingState.PENDING, true));
        await Assert.ThrowsAsync<GamingPCNotPausableException>(() => program.SendAsync(new SetGamingPCPauseCommand(pending.Id, GamingPCPauseReason.HOSTER, true)));
        // A manager can't unpause until a price is set.
        await Assert.ThrowsAsync<SetCreditPriceFirstException>(() => program.SendAsync(new SetGamingPCPauseCommand(pending.Id, GamingPCPauseReason.MANAGER, false)));

        await program.SendAsync(new DeleteGamingPCCommand(pending.Id));
        // Once the PC is deleted, unpausing reports RigIsDeletedException, not the missing price.
        await Assert.ThrowsAsync<RigIsDeletedException>(() => program.SendAsync(new SetGamingPCPauseCommand(pending.Id, GamingPCPauseReason.MANAGER, false)));
    }

    /// <summary>
    /// Uses SetGamingPCPausedByHosterCommand and a running AgentStandIn to show that each end of a
    /// pause drives the rig back to AVAILABLE.
    /// </summary>
    [Fact]
    public async Task HosterPausesAnApprovedPCAndItsRigRestartsWhenThePauseEnds()
    {
        var pc = await CreatePCAsync(await AddHosterAsync(), "hoster-pause");
        // A PREPARING PC is not pausable by its hoster.
        await Assert.ThrowsAsync<GamingPCNotPausableException>(() => program.SendAsync(new SetGamingPCPausedByHosterCommand(pc.Id, true)));

        await ChangePCAsync(pc.Id, p => p.ListingState = GamingPCListingState.APPROVED);
        var rig = await AddRigAsync(pc.Id, GamingRigState.AVAILABLE);
        // The agent has to be running for the reset chain to finish and return the rig to
        // AVAILABLE.
        using var agent = new AgentStandIn(ProgramFixture.RabbitMq, pc.Id).Start();
        Assert.True((await program.SendAsync(new SetGamingPCPausedByHosterCommand(pc.Id, true))).PausedByHoster);
        // Pausing alone sends no reset.
        Assert.False(await ResetSentAsync(pc.Id));

        // Each pause end takes the rig through the reset chain with the agent, back to AVAILABLE.
        for (var round = 1; round <= 3; round++)
        {
            // Each unpause starts the reset chain; the wait below holds until the agent has taken
            // the rig back to AVAILABLE.
            Assert.False((await program.SendAsync(new SetGamingPCPausedByHosterCommand(pc.Id, false))).PausedByHoster);
            await BareMetalReportTests.WaitForAsync(async () =>
                (await ReadAsync(db => db.GamingRigs.AsNoTracking().SingleAsync(r => r.Id == rig.Id))).State == GamingRigState.AVAILABLE);
            // Requests are counted across rounds, so one EnableWdac per round proves each chain
            // ran once, with no repeats.
            Assert.Equal(round, await ReadAsync(db => db.Requests.CountAsync(r => r.AgentId == pc.Id && r.Type == "EnableWdac")));
            // Pausing again leaves the next round a pause to end.
            await program.SendAsync(new SetGamingPCPausedByHosterCommand(pc.Id, true));
        }
    }

    /// <summary>
    /// A maintenance hold on an idle PC resets it, while a PC in a gaming session refuses the hold.
    /// </summary>
    [Fact]
    public async Task MaintenanceHoldOnAnIdleMachineRestartsItAndIsRefusedDuringASession()
    {
        var pc = await CreatePCAsync(await AddHosterAsync(), "hold");
        await ChangePCAsync(pc.Id, p => p.State = GamingPCState.AVAILABLE);

        var held = await program.SendAsync(new SetGamingPCPauseCommand(pc.Id, GamingPCPauseReason.MAINTENANCE, true), name: Manager);
        Assert.True(held.MaintenanceHold);
        // The hold resets the PC itself, so its state is re-read and a reset is expected to have
        // been sent.
        Assert.Equal(GamingPCState.RESETTING, (await ReadAsync(db => db.GamingPCs.AsNoTracking().SingleAsync(p => p.Id == pc.Id))).State);
        Assert.True(await ResetSentAsync(pc.Id));

        var busy = await CreatePCAsync(await AddHosterAsync(), "busy");
        await ChangePCAsync(busy.Id, p => p.State = GamingPCState.GAMING_SESSION);
        // GAMING_SESSION is set directly so the hold meets a PC that is busy.
        await Assert.ThrowsAsync<MaintenanceHoldNotApplicableException>(() => program.SendAsync(new SetGamingPCPauseCommand(busy.Id, GamingPCPauseReason.MAINTENANCE, true)));
    }

    /// <summary>
    /// SetGamingPCMaintenanceHoldCommand with ApplyNow acts on the PC's rig, and the same command
    /// object is resent as the rig changes.
    /// </summary>
    [Fact]
    public async Task MaintenanceHoldOfTheRigStartsTheResetChainWhenAppliedNow()
    {
        var pc = await CreatePCAsync(await AddHosterAsync(), "rig-hold");
        var hold = new SetGamingPCMaintenanceHoldCommand { Enabled = true, ApplyNow = true };
        hold.SetGamingPCId(pc.Id);
        // With no rig yet, the hold fails with GamingRigNotFoundException.
        await Assert.ThrowsAsync<GamingRigNotFoundException>(() => program.SendAsync(hold));

        var rig = await AddRigAsync(pc.Id, GamingRigState.GAMING_SESSION);
        // A rig in a gaming session refuses the hold.
        await Assert.ThrowsAsync<MaintenanceHoldNotApplicableException>(() => program.SendAsync(hold));

        await SetRigStateAsync(rig.Id, GamingRigState.AVAILABLE);
        // Once the rig is AVAILABLE the hold is applied, the rig goes to RESETTING and the reset
        // is sent.
        Assert.True((await program.SendAsync(hold, name: Manager)).MaintenanceHold);
        Assert.Equal(GamingRigState.RESETTING, (await ReadAsync(db => db.GamingRigs.AsNoTracking().SingleAsync(r => r.Id == rig.Id))).State);
        Assert.True(await ResetSentAsync(pc.Id));
        Assert.Contains(await LogsAsync(pc.Id), l => l.Description!.StartsWith("Maintenance hold on") && l.GamingRigId == rig.Id);
    }

    /// <summary>
    /// Builds the listing command with an optional note and the target PC id.
    /// </summary>
    private static SetGamingPCListingStateCommand ListingState(string pcId, GamingPCListingState state, string? note = null)
    {
        var command = new SetGamingPCListingStateCommand { ListingState = state, ListingNote = note };
        command.SetGamingPCId(pcId);
        return command;
    }

    /// <summary>
    /// Serializes a RigHardware with one named GPU and the given computer manufacturer into the
    /// JsonDocument stored in a rig's HardwareReport. The readiness check reads the manufacturer
    /// from it.
    /// </summary>
    private static System.Text.Json.JsonDocument Hardware(string manufacturer, string gpu) =>
        System.Text.Json.JsonSerializer.SerializeToDocument(new JalnoNia._Bus.Model.RigHardware
        {
            Gpus = [new JalnoNia._Bus.Model.RigGpu { Name = gpu }], Computer = new JalnoNia._Bus.Model.RigComputer { Manufacturer = manufacturer }
        });

    /// <summary>
    /// Reads the repository's offered list, sorted by price, through a fresh scope so it reflects
    /// committed state.
    /// </summary>
    private Task<List<GamingPC>> OfferedAsync() => program.InScopeAsync(services =>
        services.GetRequiredService<IUnitOfWork>().GetRepository<GamingPCRepository>().GetOfferedListAsync(JalnoNia._Common.Enums.RigOfferSort.price, 0, 1000, null));

    /// <summary>True when the reset chain's first command (DisableUWF) was sent to the PC's agent.</summary>
    private Task<bool> ResetSentAsync(string pcId) =>
        ReadAsync(db => db.Requests.AnyAsync(r => r.AgentId == pcId && r.Type == "DisableUWF"));

    /// <summary>
    /// Loads the tracked PC and applies the change. Saving returns the number of rows written.
    /// Tests use it to set fields that no command would allow.
    /// </summary>
    private Task<int> ChangePCAsync(string pcId, Action<GamingPC> change) => InScopeAsync(async db =>
    {
        change(await db.GamingPCs.SingleAsync(p => p.Id == pcId));
        return await db.SaveChangesAsync();
    });

    /// <summary>
    /// Sessions with no start time stay PARSEC_LOGIN_PENDING; the rest are TERMINATED. Either id
    /// may be null.
    /// </summary>
    private static GamingSession Session(string? pcId, DateTime? started, int paid, int free, int price, string? rigId = null) => new()
    {
        GamingPCId = pcId, GamingRigId = rigId, Started = started, PaidMinutes = paid, FreeMinutes = free,
        State = started == null ? GamingSessionState.PARSEC_LOGIN_PENDING : GamingSessionState.TERMINATED,
        CreditPricePerHour = price, Created = DateTime.UtcNow, LastUpdate = DateTime.UtcNow
    };

    /// <summary>
    /// The session instance that was added is returned, so tests can read its Id afterwards.
    /// </summary>
    private Task<GamingSession> AddSessionAsync(GamingSession session) => InScopeAsync(async db =>
    {
        db.GamingSessions.Add(session);
        await db.SaveChangesAsync();
        return session;
    });

    /// <summary>
    /// The Guid-based email keeps each gamer's email distinct across tests that share the fixture's
    /// database.
    /// </summary>
    internal Task<Hoster> AddHosterAsync(int maxRigs = 5) => InScopeAsync(async db =>
    {
        var gamer = new Gamer { Email = $"{Guid.NewGuid()}@hoster.test", Created = DateTime.UtcNow, LastUpdate = DateTime.UtcNow };
        // gamer.Id is read before saving, so the hoster is linked to its gamer in the same
        // SaveChanges.
        var hoster = new Hoster { GamerId = gamer.Id, MaxRigs = maxRigs, Created = DateTime.UtcNow, LastUpdate = DateTime.UtcNow };
        db.AddRange(gamer, hoster);
        await db.SaveChangesAsync();
        return hoster;
    });

    /// <summary>
    /// Creation goes through the command under the Manager name, so every PC made here gets a
    /// creation log entry naming the manager.
    /// </summary>
    private Task<GamingPC> CreatePCAsync(Hoster hoster, string name, string? note = null)
    {
        var create = new CreateGamingPCCommand { InternalName = name, InternalNote = note };
        create.SetHosterId(hoster.Id);
        return program.SendAsync(create, name: Manager);
    }

    /// <summary>
    /// Inserts a rig row directly in the given state. The configure callback runs before Add, so
    /// the fields it sets are saved with the rig.
    /// </summary>
    private Task<GamingRig> AddRigAsync(string pcId, GamingRigState state, Action<GamingRig>? configure = null) => InScopeAsync(async db =>
    {
        var rig = new GamingRig { GamingPCId = pcId, InternalName = "rig", State = state, Created = DateTime.UtcNow, LastUpdate = DateTime.UtcNow };
        configure?.Invoke(rig);
        db.GamingRigs.Add(rig);
        await db.SaveChangesAsync();
        return rig;
    });

    /// <summary>
    /// A bulk update with no tracked entity, changing only the rig's state.
    /// </summary>
    private Task<int> SetRigStateAsync(string rigId, GamingRigState state) =>
        InScopeAsync(db => db.GamingRigs.Where(r => r.Id == rigId).ExecuteUpdateAsync(s => s.SetProperty(r => r.State, state)));

    /// <summary>
    /// The available flag decides whether commands accept the game in an installed-game list.
    /// </summary>
    private Task<Game> AddGameAsync(bool available) => InScopeAsync(async db =>
    {
        var game = new Game { Name = "game", Available = available, FetchedAt = DateTime.UtcNow };
        db.Games.Add(game);
        await db.SaveChangesAsync();
        return game;
    });

    /// <summary>
    /// Returns every event log entry of the PC. Assertions then search it for the entries they
    /// need.
    /// </summary>
    private Task<List<EventLog>> LogsAsync(string pcId) =>
        ReadAsync(db => db.EventLogs.AsNoTracking().Where(l => l.GamingPCId == pcId).ToListAsync());

    /// <summary>
    /// Only a name for reads; it behaves exactly like InScopeAsync.
    /// </summary>
    private Task<T> ReadAsync<T>(Func<TorrariaWebDbContext, Task<T>> read) => InScopeAsync(read);

    /// <summary>
    /// Resolves TorrariaWebDbContext from the services that program.InScopeAsync passes in and runs
    /// the work against it.
    /// </summary>
    private Task<T> InScopeAsync<T>(Func<TorrariaWebDbContext, Task<T>> work) =>
        program.InScopeAsync(services => work(services.GetRequiredService<TorrariaWebDbContext>()));
}
