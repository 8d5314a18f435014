/*
 * Tests how the program handles agent reports from start to finish. Each test writes a GamingPC,
 * its Agent and one GamingRig straight into the database, then publishes one or more report
 * messages through AgentStandIn onto the report queue. It then polls the database until the
 * consumer's effect shows up. Every read opens a fresh scope and uses AsNoTracking, so each poll
 * sees committed rows rather than an entity cached by an earlier read. Where a report should
 * change nothing, the test publishes a heartbeat after it and waits for that heartbeat, which only
 * works because reports are handled in order. Every wait gives up with a TimeoutException after 15
 * seconds.
 */
using System.Text;
using System.Text.Json;
using JalnoNia._Bus.Model;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Commands;
using JalnoNia.Web.Service.Commands.BareMetal;
using JalnoNia.Web.Service.Health;
using JalnoNia.Web.Service.Services.BareMetalReports;
using JalnoNia.Web.Service.Subscribers;
using JalnoNia.Stubs;
using Microsoft.EntityFrameworkCore;
using RabbitMQ.Client;

namespace JalnoNia.Web.Service.Tests;

/// <summary>
/// The agent's reports, published by the agent stand-in on the report queue and consumed by the program.
/// </summary>
[Collection("Program")]
public class BareMetalReportTests(ProgramFixture program)
{
    [Fact]
    public async Task HeartbeatRecordsWazuhAndKeepsLastRunningReport()
    {
        // Only the Agent's fields matter here, so the rig is discarded.
        var (pc, _) = await SeedAsync();

        await PublishAsync(new AgentHeartbeatMessage { AgentId = pc.Id, WazuhRunning = true });
        var running = await WaitForPcAsync(pc.Id, p => p.Agent.WazuhRunning);
        // The first running heartbeat must set both timestamps, so the second half of the test has
        // values to compare against.
        Assert.NotNull(running.Agent.LastWazuhRunningReport);
        Assert.NotNull(running.Agent.LastStatusUpdate);

        await PublishAsync(new AgentHeartbeatMessage { AgentId = pc.Id, WazuhRunning = false });
        var stopped = await WaitForPcAsync(pc.Id, p => !p.Agent.WazuhRunning);
        // A stopped heartbeat leaves LastWazuhRunningReport at the value from the running one,
        // while LastStatusUpdate still moves forward.
        Assert.Equal(running.Agent.LastWazuhRunningReport, stopped.Agent.LastWazuhRunningReport);
        Assert.True(stopped.Agent.LastStatusUpdate > running.Agent.LastStatusUpdate);
    }

    [Fact]
    public async Task NetBirdConnectedStoresTheIpOnThePcAndRefreshesTheRigsIpAndLocation()
    {
        var (pc, rig) = await SeedAsync();
        // Registering the rig gives a setup key, and enrolling a peer with that key gives the Ip
        // that the agent then reports; the second argument is the peer's public address.
        var peer = program.NetBird.EnrollPeer((await program.SendAsync(new RegisterNetBirdRigCommand(rig.Id))).SetupKey!, "203.0.113.9");

        await PublishAsync(new AgentNetBirdConnectedMessage { AgentId = pc.Id, NetBirdIp = peer.Ip });

        // The PC's NetBirdIp is waited for first, then the rig's; the rig's stored Latitude and
        // Longitude must equal the asserted pair once its IP is refreshed.
        await WaitForPcAsync(pc.Id, p => p.NetBirdIp == peer.Ip);
        var stored = await WaitForRigAsync(rig.Id, r => r.NetBirdIp == peer.Ip);
        Assert.Equal((52.52, 13.405), (stored.Latitude, stored.Longitude));
    }

    [Fact]
    public async Task CheckReportMergesChecksAndAdvancesInitialSetup()
    {
        // PrepareSetupSessionCommand runs on an ACTIVE PC with an INITIALIZING rig, and the next
        // line checks that it moved the PC into SETUP_SESSION.
        var (pc, rig) = await SeedAsync(GamingPCState.ACTIVE, GamingRigState.INITIALIZING);
        await program.SendAsync(new PrepareSetupSessionCommand(pc.Id));
        Assert.Equal(GamingPCState.SETUP_SESSION, (await PcAsync(pc.Id)).State);
        // The setup's own checks are the catalog entries that are not HosterFixable; all of them
        // are reported, and every one passes except one.
        var setupChecks = HosterCheckCatalog.Checks.Where(c => !c.HosterFixable).Select(c => c.Key).ToList();

        // One of the setup's own checks failing restarts the machine.
        await PublishAsync(new CheckReportStatusMessage
        {
            AgentId = pc.Id,
            PerformedChecks = setupChecks.ToDictionary(k => k, k => k != "SteamInstalled.ps1")
        });
        // One failing setup check raises SetupRestarts to 1, keeps SETUP_SESSION, stores the
        // failed result and queues two requests, in this order.
        var restarted = await WaitForPcAsync(pc.Id, p => p.Agent.SetupRestarts == 1);
        Assert.Equal(GamingPCState.SETUP_SESSION, restarted.State);
        Assert.False(RigCheckResults.ReadResult(restarted, "SteamInstalled.ps1"));
        Assert.Equal(["MaintenanceAndRestartSession", "DisableUWF"], await RequestTypesAsync(pc.Id));

        // Checks are merged: the one that failed now passes, the others stay as reported; the setup ends.
        await PublishAsync(new CheckReportStatusMessage
        {
            AgentId = pc.Id,
            PerformedChecks = new() { ["SteamInstalled.ps1"] = true, ["MousePluggedIn.ps1"] = false }
        });
        // The second report names only two checks, yet UwfConfigured.ps1 still reads true from the
        // first report, which shows the reports are merged. Ending the setup resets SetupRestarts
        // to 0, moves the rig to RESETTING and appends another DisableUWF request.
        var done = await WaitForPcAsync(pc.Id, p => p.State == GamingPCState.AVAILABLE);
        Assert.Equal(0, done.Agent.SetupRestarts);
        Assert.True(RigCheckResults.ReadResult(done, "UwfConfigured.ps1"));
        Assert.False(RigCheckResults.ReadResult(done, "MousePluggedIn.ps1"));
        Assert.Equal(GamingRigState.RESETTING, (await RigAsync(rig.Id)).State);
        Assert.Equal(["MaintenanceAndRestartSession", "DisableUWF", "DisableUWF"], await RequestTypesAsync(pc.Id));
    }

    [Fact]
    public async Task InitialSetupStopsRestartingAfterFiveRestarts()
    {
        // The count starts at 4, so one more failing report brings it to
        // InitialSetupAdvancer.MaxRestarts (4 + 1).
        var (pc, _) = await SeedAsync(GamingPCState.SETUP_SESSION, GamingRigState.INITIALIZING, setupRestarts: 4);
        var failing = new Dictionary<string, bool> { ["SteamInstalled.ps1"] = false };

        await PublishAsync(new CheckReportStatusMessage { AgentId = pc.Id, PerformedChecks = failing });
        await WaitForPcAsync(pc.Id, p => p.Agent.SetupRestarts == InitialSetupAdvancer.MaxRestarts);
        // This second failing report comes in once the limit is reached, so it must neither raise
        // the count nor queue a request; the heartbeat that follows shows it has been handled.
        await PublishAsync(new CheckReportStatusMessage { AgentId = pc.Id, PerformedChecks = failing });
        await PublishAsync(new AgentHeartbeatMessage { AgentId = pc.Id, WazuhRunning = true });
        await WaitForPcAsync(pc.Id, p => p.Agent.WazuhRunning);

        Assert.Equal(InitialSetupAdvancer.MaxRestarts, (await PcAsync(pc.Id)).Agent.SetupRestarts);
        // The one request is the restart that brought the count from 4 to the limit.
        Assert.Single(await RequestTypesAsync(pc.Id));
    }

    [Fact]
    public async Task HardwareReportSetsSpecsAndFlagsAVirtualMachine()
    {
        var (pc, rig) = await SeedAsync();

        // MemoryBytes is 32 × 1024³ = 34,359,738,368 bytes, which the program stores as MemoryGB
        // 32; the long literal keeps the product from overflowing int, whose maximum is
        // 2,147,483,647.
        await PublishAsync(new HardwareReportMessage
        {
            AgentId = pc.Id,
            Hardware = new RigHardware
            {
                CpuName = "AMD Ryzen 7 5800X 8-Core Processor",
                CpuCores = 8,
                MemoryBytes = 32L * 1024 * 1024 * 1024,
                Gpus = [new RigGpu { Name = "NVIDIA GeForce RTX 3080" }],
                Computer = new RigComputer { Manufacturer = "QEMU", Model = "Standard PC (Q35 + ICH9, 2009)" }
            }
        });

        // The CPU and GPU name strings are stored in shortened form. HardwareReport holds the raw
        // report as JSON, and it is read back and classified again to check that the Computer
        // fields give VIRTUAL_MACHINE.
        var stored = await WaitForRigAsync(rig.Id, r => r.HardwareReport != null);
        Assert.Equal(("AMD 5800X", 8, 32, "Nvidia RTX 3080"), (stored.CpuType, stored.CpuCores, stored.MemoryGB, stored.GpuType));
        Assert.Equal(RigPlatformKind.VIRTUAL_MACHINE, RigPlatform.From(stored.HardwareReport!.Deserialize<RigHardware>()).Kind);
        var logs = await EventLogsAsync(pc.Id);
        Assert.Contains(logs, l => l.Severity == EventLogSeverity.WARNING && l.Description!.Contains("virtual machine"));
        Assert.Contains(logs, l => l.Description!.StartsWith("First hardware report"));
    }

    [Fact]
    public async Task DisplayReportTakesTheRigOffOfferAndRestartsItOnceGone()
    {
        var (pc, rig) = await SeedAsync();
        // Physical = true is what counts; the instance IDs are fixed strings only.
        var monitor = new RigDisplay { InstanceId = @"DISPLAY\PHL0963\1", AdapterInstanceId = @"PCI\VEN_10DE", Physical = true };

        // A physical display seen since boot takes the rig INACTIVE and records
        // PhysicalDisplayAbsent as failed.
        await PublishAsync(Display(pc.Id, [monitor], seenSinceBoot: true));
        await WaitForRigAsync(rig.Id, r => r.State == GamingRigState.INACTIVE);
        Assert.False(RigCheckResults.ReadResult(await PcAsync(pc.Id), "PhysicalDisplayAbsent"));

        // Once the display list is empty, the rig goes to RESETTING and exactly one DisableUWF
        // request is sent.
        await PublishAsync(Display(pc.Id, [], seenSinceBoot: true));
        await WaitForRigAsync(rig.Id, r => r.State == GamingRigState.RESETTING);
        Assert.Equal(["DisableUWF"], await RequestTypesAsync(pc.Id));
    }

    [Fact]
    public async Task HeldRigIsNotRestartedWhileItsMaintenanceIsInFlight()
    {
        var (pc, rig) = await SeedAsync();
        var monitor = new RigDisplay { InstanceId = @"DISPLAY\PHL0963\1", AdapterInstanceId = @"PCI\VEN_10DE", Physical = true };
        await PublishAsync(Display(pc.Id, [monitor], seenSinceBoot: true));
        await WaitForRigAsync(rig.Id, r => r.State == GamingRigState.INACTIVE);

        // With this maintenance request already sent, the display-gone report must not add a
        // DisableUWF request.
        await program.SendAsync(new MaintenanceAndRestartSessionCommand(pc.Id));
        await PublishAsync(Display(pc.Id, [], seenSinceBoot: true));
        // Reports are handled one after the other: once the heartbeat is in, the display report is done.
        await PublishAsync(new AgentHeartbeatMessage { AgentId = pc.Id, WazuhRunning = true });
        await WaitForPcAsync(pc.Id, p => p.Agent.WazuhRunning);

        Assert.Equal(["MaintenanceAndRestartSession"], await RequestTypesAsync(pc.Id));
    }

    [Fact]
    public async Task SteamLibraryReportSetsGameSizes()
    {
        var (pc, _) = await SeedAsync();
        // Saving the game first gives game.Id, which both apps then report as their AppId.
        var game = new Game { Name = "A game" };
        await WithContextAsync(context => context.Add(game));

        await PublishAsync(new SteamLibraryReportMessage
        {
            AgentId = pc.Id,
            Apps =
            [
                new RigSteamApp { AppId = game.Id, SizeOnDiskBytes = 1234, FullyInstalled = true },
                new RigSteamApp { AppId = game.Id, SizeOnDiskBytes = 9999, FullyInstalled = false }
            ]
        });

        // Only the size of the FullyInstalled entry, 1234, is expected on the game; the entry that
        // is not fully installed has a different size.
        await WaitForAsync(async () => (await ReadAsync(c => c.Games.SingleAsync(g => g.Id == game.Id))).SizeBytes == 1234);
    }

    [Fact]
    public async Task WindowsLicenseReportStoresTheLicenceAndLogsIt()
    {
        var (pc, _) = await SeedAsync();

        // GracePeriodRemainingMinutes is 60 × 24 × 80 = 115,200 minutes, which is 80 days. The
        // stored licence JSON gains an Evaluation property, and it is true for this report.
        await PublishAsync(new WindowsLicenseReportMessage
        {
            AgentId = pc.Id,
            ReadAt = DateTime.UtcNow,
            License = new WindowsLicense
            {
                Description = "Windows(R) Operating System, TIMEBASED_EVAL channel", LicenseStatus = 1,
                GracePeriodRemainingMinutes = 60 * 24 * 80, RemainingRearmCount = 3
            }
        });

        var stored = await WaitForPcAsync(pc.Id, p => p.Agent.WindowsLicense != null);
        Assert.True(stored.Agent.WindowsLicense!.RootElement.GetProperty("Evaluation").GetBoolean());
        Assert.Contains(await EventLogsAsync(pc.Id), l => l.Description!.StartsWith("First Windows licence report: evaluation"));
    }

    [Fact]
    public async Task UwfStatusDrivesTheNextCommand()
    {
        // The rig starts in RESETTING, the state in which a report that UWF is enabled leads to
        // EnableWdac.
        var (pc, rig) = await SeedAsync(rigState: GamingRigState.RESETTING);

        // UWF on after the maintenance of a reset: WDAC is deployed, the rig stays RESETTING. The report that meets the
        // PC's row locked by another transaction is handled once the lock is free.
        await program.InScopeAsync(s => s.GetRequiredService<IUnitOfWork>().ExecuteInTransactionAsync(async () =>
        {
            // GetForUpdateAsync locks the PC's row inside this transaction. The report is
            // published while the lock is held, and after one second no request may exist, which
            // shows the consumer is waiting for the lock.
            await s.GetRequiredService<IUnitOfWork>().GetRepository<GamingPCRepository>().GetForUpdateAsync(pc.Id);
            await PublishAsync(new UwfStatusMessage { AgentId = pc.Id, UWFEnabled = true });
            await Task.Delay(1000);
            Assert.Empty(await RequestTypesAsync(pc.Id));
            // Once the delegate returns and the transaction ends, the lock is released and the
            // waiting report goes through.
            return true;
        }));
        await WaitForAsync(async () => (await RequestTypesAsync(pc.Id)).Contains("EnableWdac"));
        Assert.Equal(GamingRigState.RESETTING, (await RigAsync(rig.Id)).State);
        Assert.True(RigCheckResults.ReadResult(await PcAsync(pc.Id), "UwfEnabled.ps1"));
    }

    [Fact]
    public async Task ShutdownByHandAndTosReportsRaiseViolations()
    {
        var (pc, _) = await SeedAsync();

        // Three reports go in, but only two event logs come out: one AgentServiceStopped violation
        // with severity 2 from the shutdown reports, and one Wdac violation with severity 3 from
        // the ToS report.
        await PublishAsync(new AgentShutdownStatusMessage { AgentId = pc.Id, SystemShutdown = true });
        await PublishAsync(new AgentShutdownStatusMessage { AgentId = pc.Id, SystemShutdown = false });
        await PublishAsync(new TosViolationMessage { AgentId = pc.Id, DetectedAt = DateTime.UtcNow, Detail = "uwf.exe blocked" });

        await WaitForAsync(async () => (await EventLogsAsync(pc.Id)).Count == 2);
        // Ordering by Created makes the list of detector and severity pairs come out in a fixed
        // order for the equality check.
        var violations = (await EventLogsAsync(pc.Id)).OrderBy(l => l.Created)
            .Select(l => (l.Metadata.Single(m => m.Key == "detector").Value, l.Metadata.Single(m => m.Key == "severity").Value))
            .ToList();
        Assert.Equal([("AgentServiceStopped", "2"), ("Wdac", "3")], violations);
        Assert.Contains(await EventLogsAsync(pc.Id), l => l.Description!.EndsWith("blocked by Application Control: uwf.exe blocked"));
    }

    [Fact]
    public async Task UnreadableReportIsDroppedAndTheNextOneHandled()
    {
        var (pc, _) = await SeedAsync();

        // These raw bytes skip AgentStandIn's typed serialization and carry an unknown $type. The
        // consumer must drop the message and move on, or the heartbeat wait below times out.
        Publish(Encoding.UTF8.GetBytes("{\"$type\":\"NoSuchReport\",\"AgentId\":\"x\"}"));
        await PublishAsync(new AgentHeartbeatMessage { AgentId = pc.Id, WazuhRunning = true });

        await WaitForPcAsync(pc.Id, p => p.Agent.WazuhRunning);
    }

    /// <summary>
    /// Builds a DeviceChange display report stamped with the current time.
    /// </summary>
    private static DisplayReportMessage Display(string agentId, List<RigDisplay> displays, bool seenSinceBoot) => new()
    {
        AgentId = agentId, DetectedAt = DateTime.UtcNow, Trigger = DisplayReportTrigger.DeviceChange,
        Displays = displays, PhysicalSeenSinceBoot = seenSinceBoot
    };

    // --- helpers shared with the reset chain tests ---

    internal async Task<(GamingPC Pc, GamingRig Rig)> SeedAsync(GamingPCState pcState = GamingPCState.AVAILABLE,
        GamingRigState rigState = GamingRigState.AVAILABLE, int setupRestarts = 0, Action<GamingRig>? rigSetup = null)
    {
        // One timestamp is shared by every Created, LastUpdate and OnlineChangedAt field of the
        // seed.
        var now = DateTime.UtcNow;
        var pc = new GamingPC { State = pcState, Created = now, LastUpdate = now };
        // The Agent shares the PC's Id, so reports published with AgentId = pc.Id reach this PC.
        pc.Agent = new Agent { Id = pc.Id, CreatedAt = now, Online = true, OnlineChangedAt = now, SetupRestarts = setupRestarts };
        var rig = new GamingRig { GamingPCId = pc.Id, State = rigState, Created = now, LastUpdate = now };
        // Callers can adjust the rig through rigSetup before it is saved along with the PC.
        rigSetup?.Invoke(rig);
        await WithContextAsync(context =>
        {
            context.Add(pc);
            context.Add(rig);
        });
        return (pc, rig);
    }

    /// <summary>The agent stand-in of the message's agent publishes it on the report queue.</summary>
    internal static Task PublishAsync(StatusMessage message)
    {
        // Each call uses a new AgentStandIn and disposes it after Report returns. The method
        // finishes synchronously, so returning means the message was sent, not that it was
        // consumed.
        using var agent = new AgentStandIn(ProgramFixture.RabbitMq, message.AgentId);
        agent.Report(message);
        return Task.CompletedTask;
    }

    private static void Publish(byte[] body)
    {
        // The queue is declared with the consumer's settings before publishing; declaring with
        // matching arguments is idempotent in RabbitMQ, while different arguments would close the
        // channel. The empty exchange name is the default exchange, which routes by queue name.
        var factory = new ConnectionFactory { Uri = new Uri(ProgramFixture.RabbitMq) };
        using var connection = factory.CreateConnection();
        using var channel = connection.CreateModel();
        channel.QueueDeclare(AgentReportsConsumer.Queue, durable: true, exclusive: false, autoDelete: false);
        channel.BasicPublish("", AgentReportsConsumer.Queue, channel.CreateBasicProperties(), body);
    }

    /// <summary>
    /// Each read runs in a new scope, so it gets a new DbContext and sees committed data.
    /// </summary>
    internal Task<T> ReadAsync<T>(Func<TorrariaWebDbContext, Task<T>> read) =>
        program.InScopeAsync(services => read(services.GetRequiredService<TorrariaWebDbContext>()));

    internal Task WithContextAsync(Action<TorrariaWebDbContext> change) =>
        program.InScopeAsync(async services =>
        {
            var context = services.GetRequiredService<TorrariaWebDbContext>();
            change(context);
            // The count of saved rows is returned only to fit InScopeAsync's function shape.
            return await context.SaveChangesAsync();
        });

    internal Task<GamingPC> PcAsync(string id) => ReadAsync(c => c.GamingPCs.AsNoTracking().SingleAsync(p => p.Id == id));

    internal Task<GamingRig> RigAsync(string id) => ReadAsync(c => c.GamingRigs.AsNoTracking().SingleAsync(r => r.Id == id));

    /// <summary>
    /// Ordering by Created, then LastUpdate, gives the order in which the requests were sent, which
    /// the list assertions depend on.
    /// </summary>
    internal Task<List<string>> RequestTypesAsync(string agentId) => ReadAsync(c =>
        c.Requests.AsNoTracking().Where(r => r.AgentId == agentId).OrderBy(r => r.Created).ThenBy(r => r.LastUpdate)
            .Select(r => r.Type).ToListAsync());

    internal Task<List<EventLog>> EventLogsAsync(string gamingPCId) => ReadAsync(c =>
        c.Set<EventLog>().AsNoTracking().Where(l => l.GamingPCId == gamingPCId).ToListAsync());

    internal async Task<GamingPC> WaitForPcAsync(string id, Func<GamingPC, bool> condition)
    {
        // Every poll overwrites pc, so the value returned is the last one read, the one that met
        // the condition.
        GamingPC pc = null!;
        await WaitForAsync(async () => condition(pc = await PcAsync(id)));
        return pc;
    }

    internal async Task<GamingRig> WaitForRigAsync(string id, Func<GamingRig, bool> condition)
    {
        GamingRig rig = null!;
        await WaitForAsync(async () => condition(rig = await RigAsync(id)));
        return rig;
    }

    internal static async Task WaitForAsync(Func<Task<bool>> condition)
    {
        // The condition is checked before the deadline, so it runs at least once. Polls are 100 ms
        // apart, for up to 15 seconds.
        var until = DateTime.UtcNow.AddSeconds(15);
        while (!await condition())
        {
            if (DateTime.UtcNow > until)
                throw new TimeoutException("The condition was not met in time.");
            await Task.Delay(100);
        }
    }
}
