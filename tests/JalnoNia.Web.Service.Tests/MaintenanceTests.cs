/*
 * Drives the fleet-maintenance commands end to end. Each test seeds gaming PCs and rigs in their
 * own scopes, sends a command or a business request, and then reads the stored states back without
 * tracking. Where the agent must answer, an AgentStandIn listens on the fixture's RabbitMQ for one
 * PC, records what it received, and can delay or withhold replies. These asynchronous outcomes are
 * therefore awaited by polling with WaitUntilAsync. The helpers at the end wrap every database
 * step in a fresh ProgramFixture scope, so each read sees what was committed rather than a cached
 * entity.
 */
using System.Text.Json;
using JalnoNia._Common.BusinessRequests;
using JalnoNia._Common.CommandResults;
using JalnoNia.Stubs;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Service.Commands;
using JalnoNia.Web.Service.Commands.Maintenance;
using JalnoNia.Web.Service.Services;
using JalnoNia.Web.Service.WindowsLicenses;
using Microsoft.EntityFrameworkCore;

namespace JalnoNia.Web.Service.Tests;

/// <summary>Fleet maintenance: the jobs run through the program's MediatR, the agent played by its stand-in.</summary>
[Collection("Program")]
public class MaintenanceTests(ProgramFixture program)
{
    [Fact]
    public async Task MaintenanceOnAllPCsPutsIdleOnesUnderMaintenanceAndBusyOnesWaiting()
    {
        var (idle, idleRig) = await AddPCAsync(GamingRigState.AVAILABLE);
        var (busy, busyRig) = await AddPCAsync(GamingRigState.GAMING_SESSION);
        // The agent listens only for the idle PC, and Received must end up holding exactly one
        // message, so nothing for the busy PC reaches it.
        using var agent = new AgentStandIn(ProgramFixture.RabbitMq, idle).Start();
        // The two-second delay holds back the agent's reply, so the assertions right after the
        // command still see the in-between states.
        agent.Delays["ExecuteMaintenance"] = TimeSpan.FromSeconds(2);

        await program.SendAsync(new ExecuteMaintenanceOnAllGamingPCsBusinessCommand(false));

        Assert.Equal((GamingPCState.IN_MAINTENANCE, GamingRigState.RESETTING_VM), await StatesAsync(idle, idleRig));
        Assert.Equal((GamingPCState.WAITING_FOR_MAINTENANCE_START, GamingRigState.GAMING_SESSION), await StatesAsync(busy, busyRig));
        // The idle PC's agent carries out the maintenance, and the PC comes back to the offer.
        await WaitUntilAsync(async () => await StatesAsync(idle, idleRig) == (GamingPCState.AVAILABLE, GamingRigState.AVAILABLE));
        Assert.Equal("ExecuteMaintenance", Assert.Single(agent.Received).Type);
        // Once the PC is available again, a further non-urgent request is accepted and returns a
        // non-empty Guid.
        Assert.NotEqual(Guid.Empty, await program.SendAsync(new MaintenanceRequestCommand(idle, false)));
    }

    [Fact]
    public async Task UrgentMaintenanceStartsDespiteASessionButNotWhileAVmIsMade()
    {
        var (busy, busyRig) = await AddPCAsync(GamingRigState.GAMING_SESSION);
        var (creating, creatingRig) = await AddPCAsync(GamingRigState.CREATING_VM);

        // The true flag requests urgent maintenance, which here starts even though the rig is in a
        // session.
        await program.SendAsync(new MaintenanceRequestCommand(busy, true));
        await program.SendAsync(new MaintenanceRequestCommand(creating, true));

        Assert.Equal((GamingPCState.IN_MAINTENANCE, GamingRigState.RESETTING_VM), await StatesAsync(busy, busyRig));
        // The rig making its VM keeps its state, so the waiting PC starts maintenance once the VM is made.
        Assert.Equal((GamingPCState.WAITING_FOR_MAINTENANCE_START, GamingRigState.CREATING_VM), await StatesAsync(creating, creatingRig));
    }

    [Fact]
    public async Task AWaitingPCStartsMaintenanceOnceItsSessionEndedAndGetsItsRigBack()
    {
        var (pc, rigId) = await AddPCAsync(GamingRigState.GAMING_SESSION);
        using var agent = new AgentStandIn(ProgramFixture.RabbitMq, pc).Start();
        // Seeding the agent's VM for the rig lets the maintenance result report it, and its
        // Password is compared with the rig's at the end.
        agent.Vms[rigId] = new StandInVm(rigId, "old", null);
        agent.Delays["ExecuteMaintenance"] = TimeSpan.FromSeconds(2);
        await program.SendAsync(new MaintenanceRequestCommand(pc, false));

        // With the rig still in a session, this check leaves the PC waiting and sends nothing to
        // the agent.
        await program.SendAsync(new WaitingForMaintenanceGamingPCCommand());
        Assert.Equal(GamingPCState.WAITING_FOR_MAINTENANCE_START, (await FindPCAsync(pc)).State);
        Assert.Empty(agent.Received);

        // Setting the rig to AVAILABLE by hand is what lets the next check move the PC into
        // maintenance.
        await UpdateRigAsync(rigId, rig => rig.State = GamingRigState.AVAILABLE);
        await program.SendAsync(new WaitingForMaintenanceGamingPCCommand());

        Assert.Equal((GamingPCState.IN_MAINTENANCE, GamingRigState.RESETTING_VM), await StatesAsync(pc, rigId));
        // The message reaches the agent asynchronously after the state change, so Received is
        // polled instead of being read at once.
        await WaitUntilAsync(() => Task.FromResult(!agent.Received.IsEmpty));
        var sent = Assert.Single(agent.Received);
        // The single ExecuteMaintenance message carries one parameter set naming the rig's VM,
        // which AddPCAsync set equal to the rig Id.
        Assert.Equal(("ExecuteMaintenance", rigId), (sent.Type, Assert.Single(sent.ParamsArray)["VMName"]));
        // The password sent to the agent is already stored on the rig before the agent answers.
        Assert.Equal(sent.ParamsArray[0]["NewPassword"], (await FindRigAsync(rigId)).VmPassword);

        // The agent's result returns the rig with its new VM, and the PC to the offer.
        await WaitUntilAsync(async () => (await FindPCAsync(pc)).State == GamingPCState.AVAILABLE);
        var rig = await FindRigAsync(rigId);
        // After the result, the rig is AVAILABLE again and its stored password matches the agent's
        // VM.
        Assert.Equal((GamingRigState.AVAILABLE, agent.Vms[rigId].Password), (rig.State, rig.VmPassword));
    }

    [Fact]
    public async Task TheExecutedResultDecidesTheRigAndThePC()
    {
        // Both rigs start in RESETTING_VM, as after a maintenance start, so only the result
        // commands below change them.
        var (partly, partlyRig) = await AddPCAsync(GamingRigState.RESETTING_VM);
        var (failed, failedRig) = await AddPCAsync(GamingRigState.RESETTING_VM);

        // Success is false in both results. What differs is the per-VM actions, and this one holds
        // a successful VMCreated for its rig.
        await program.SendAsync(new MaintenanceExecutedResponseCommand(new MaintenanceExecutedCommandResult
        {
            MessageId = Guid.NewGuid().ToString(), HostId = partly, Success = false,
            VMList = [Action(partlyRig, "VMCreated", true)]
        }));
        await program.SendAsync(new MaintenanceExecutedResponseCommand(new MaintenanceExecutedCommandResult
        {
            MessageId = Guid.NewGuid().ToString(), HostId = failed, Success = false, Error = "NO_DISK_SPACE",
            VMList = [Action(failedRig, "VMDeleted", true), Action(failedRig, "VMCreated", false)]
        }));

        // A VM made again puts the PC back on offer though the maintenance failed; none made leaves it failed.
        Assert.Equal((GamingPCState.AVAILABLE, GamingRigState.AVAILABLE), await StatesAsync(partly, partlyRig));
        Assert.Equal((GamingPCState.MAINTENANCE_FAILED, GamingRigState.VM_CREATE_FAILED), await StatesAsync(failed, failedRig));
        // The PC-level log (no rig Id) of the failed maintenance keeps the agent's error as its
        // first metadata entry.
        var log = await InDbAsync(db => db.EventLogs.AsNoTracking().SingleAsync(l => l.GamingPCId == failed && l.GamingRigId == null));
        Assert.Equal(("error", "NO_DISK_SPACE"), (log.Metadata[0].Key, log.Metadata[0].Value));
    }

    [Fact]
    public async Task AMaintenanceBusinessRequestIsConsumedAndStartedAndGivesTheRigBack()
    {
        var (pc, rigId) = await AddPCAsync(GamingRigState.AVAILABLE);
        using var agent = new AgentStandIn(ProgramFixture.RabbitMq, pc).Start();
        agent.Vms[rigId] = new StandInVm(rigId, "old", null);
        agent.Delays["ExecuteMaintenance"] = TimeSpan.FromSeconds(1);

        // The request goes through BusinessRequestDispatchService rather than straight to MediatR,
        // so the test covers its consumption as well as the maintenance.
        await SendBusinessRequestAsync(new MaintenanceRequest { HostId = pc });

        List<string?> logs = [];
        // Polls until exactly two PC-level logs exist, ordered by creation, so the start log must
        // come before the finish log.
        await WaitUntilAsync(async () => (logs = await InDbAsync(db => db.EventLogs.AsNoTracking()
            .Where(l => l.GamingPCId == pc && l.GamingRigId == null).OrderBy(l => l.Created).Select(l => l.Description).ToListAsync())).Count == 2);
        Assert.Equal(["The maintenance of the gaming PC started.", "The maintenance of the gaming PC finished successfully."], logs);
        Assert.Equal("ExecuteMaintenance", Assert.Single(agent.Received).Type);
        var rig = await FindRigAsync(rigId);
        Assert.Equal((GamingRigState.AVAILABLE, agent.Vms[rigId].Password), (rig.State, rig.VmPassword));
        Assert.Equal(GamingPCState.AVAILABLE, (await FindPCAsync(pc)).State);
    }

    [Fact]
    public async Task AnUrgentBusinessRequestEndsTheSessionWhereAnOtherWaits()
    {
        var (urgent, urgentRig) = await AddPCAsync(GamingRigState.GAMING_SESSION);
        var (normal, normalRig) = await AddPCAsync(GamingRigState.GAMING_SESSION);
        var (broken, _) = await AddPCAsync(GamingRigState.VM_CREATE_FAILED);
        // The urgent PC gets a session in PARSEC_LOGIN_PENDING, which the urgent request is
        // expected to terminate.
        var session = await InDbAsync(async db =>
        {
            var gamer = new Gamer { Email = $"{urgent}@maintenance.test", Created = DateTime.UtcNow, LastUpdate = DateTime.UtcNow };
            var session = new GamingSession
            {
                GamerId = gamer.Id, GamingRigId = urgentRig, GamingPCId = urgent, State = GamingSessionState.PARSEC_LOGIN_PENDING,
                Created = DateTime.UtcNow, LastUpdate = DateTime.UtcNow
            };
            db.AddRange(gamer, session);
            await db.SaveChangesAsync();
            return session.Id;
        });

        await SendBusinessRequestAsync(new MaintenanceRequest { HostId = urgent, Urgent = true });
        await SendBusinessRequestAsync(new MaintenanceRequest { HostId = normal });
        // The broken PC's rig is in VM_CREATE_FAILED, and even an urgent request leaves that PC
        // waiting.
        await SendBusinessRequestAsync(new MaintenanceRequest { HostId = broken, Urgent = true });

        // Only the broken PC is polled. The other two are asserted directly once it has reached
        // WAITING_FOR_MAINTENANCE_START.
        await WaitUntilAsync(async () => (await FindPCAsync(broken)).State == GamingPCState.WAITING_FOR_MAINTENANCE_START);
        Assert.Equal(GamingPCState.IN_MAINTENANCE, (await FindPCAsync(urgent)).State);
        Assert.Equal(GamingSessionState.TERMINATED,
            (await InDbAsync(db => db.GamingSessions.AsNoTracking().SingleAsync(s => s.Id == session))).State);
        // The non-urgent PC waits while its rig is moved to STOPPING_SESSION.
        Assert.Equal((GamingPCState.WAITING_FOR_MAINTENANCE_START, GamingRigState.STOPPING_SESSION), await StatesAsync(normal, normalRig));
    }

    [Fact]
    public async Task TheSteamUpdateResetsTheLongestIdleRigInsideItsHoursOnly()
    {
        var (longest, longestRig) = await AddPCAsync(GamingRigState.AVAILABLE);
        var (_, shorterRig) = await AddPCAsync(GamingRigState.AVAILABLE);
        // Backdating both rigs by about 1000 days puts them ahead of other rigs in the shared
        // database, and the one-day gap makes longestRig the longest idle.
        await UpdateRigAsync(longestRig, rig => rig.RigStateChangedAt = DateTime.UtcNow.AddDays(-1000));
        await UpdateRigAsync(shorterRig, rig => rig.RigStateChangedAt = DateTime.UtcNow.AddDays(-999));
        using var agent = new AgentStandIn(ProgramFixture.RabbitMq, longest).Start();
        agent.Unanswered["DisableUWF"] = true;

        // This mirrors the job's window of hours 2 through 5 UTC: at 05:30 it is true, and at
        // 06:00 it is false.
        var inside = DateTime.UtcNow.Hour is >= 2 and < 6;
        await program.SendAsync(new UpdateSteamGamesCommand());

        // The job reads the clock: from 02:00 to 06:00 UTC the longest-idle rig is reset, at other hours none.
        Assert.Equal(inside ? GamingRigState.RESETTING : GamingRigState.AVAILABLE, (await FindRigAsync(longestRig)).State);
        Assert.Equal(GamingRigState.AVAILABLE, (await FindRigAsync(shorterRig)).State);
        if (inside)
        {
            // Only inside the window does the agent get a DisableUWF message, and that message
            // arrives asynchronously.
            await WaitUntilAsync(() => Task.FromResult(agent.Received.Any(m => m.Type == "DisableUWF")));
        }
    }

    [Fact]
    public async Task TheWindowsRearmStartsWhenDueAndNotBefore()
    {
        var (due, dueRig) = await AddPCAsync(GamingRigState.AVAILABLE);
        var (early, _) = await AddPCAsync(GamingRigState.AVAILABLE);
        var (failedBefore, _) = await AddPCAsync(GamingRigState.AVAILABLE);
        // The due PC's evaluation ends in one day and the early PC's in thirty, so with the same
        // command only the due PC begins the rearm.
        await UpdatePCAsync(due, pc => Evaluation(TimeSpan.FromDays(1)).WriteTo(pc.Agent));
        await UpdatePCAsync(early, pc => Evaluation(TimeSpan.FromDays(30)).WriteTo(pc.Agent));
        await UpdatePCAsync(failedBefore, pc =>
        {
            Evaluation(TimeSpan.FromDays(1)).WriteTo(pc.Agent);
            // This PC is due by date, but its agent status already reports a failed rearm, which
            // is expected to hold it back.
            pc.Agent.Status = JsonDocument.Parse("""{"WindowsLicenseRearmed": false}""");
        });
        // The agent serves only the due PC, the one PC expected to take part in the reset chain.
        using var agent = new AgentStandIn(ProgramFixture.RabbitMq, due).Start();

        foreach (var pc in new[] { due, early, failedBefore })
        {
            await program.SendAsync(new StartWindowsRearmMaintenanceCommand(pc));
        }

        // The due PC goes through the reset chain with the agent and comes back AVAILABLE.
        await WaitUntilAsync(() => Task.FromResult(agent.Received.Any(m => m.Type == "EnableWdac")));
        await WaitUntilAsync(async () => await StatesAsync(due, dueRig) == (GamingPCState.AVAILABLE, GamingRigState.AVAILABLE));
        Assert.Equal(GamingPCState.AVAILABLE, (await FindPCAsync(early)).State);
        Assert.Equal(GamingPCState.AVAILABLE, (await FindPCAsync(failedBefore)).State);
    }

    /// <summary>A Windows evaluation reported now that ends after the given time, with rearms left.</summary>
    private static WindowsLicenseRecord Evaluation(TimeSpan endsIn) => new()
    {
        ReportedAt = DateTime.UtcNow, Evaluation = true, ExpiresAt = DateTime.UtcNow + endsIn, RearmsLeft = 2
    };

    /// <summary>
    /// Sends the request in its own scope. The tests then see its effect only through the database.
    /// </summary>
    private Task SendBusinessRequestAsync(MaintenanceRequest request) =>
        program.InScopeAsync(services => services.GetRequiredService<BusinessRequestDispatchService>().SendRequestAsync(request));

    /// <summary>
    /// A failed action carries the message "failed", and a successful one carries none.
    /// </summary>
    private static VMActionResult Action(string rigId, string action, bool success) =>
        new() { VMName = rigId, Action = action, Success = success, Message = success ? null : "failed" };

    /// <summary>
    /// Each call opens a new scope and so a new TorrariaWebDbContext, so nothing stays cached
    /// between steps.
    /// </summary>
    private Task<T> InDbAsync<T>(Func<TorrariaWebDbContext, Task<T>> query) =>
        program.InScopeAsync(services => query(services.GetRequiredService<TorrariaWebDbContext>()));

    /// <summary>An available, online gaming PC and its rig in the given state, the rig's VM named after the rig.</summary>
    private Task<(string PC, string Rig)> AddPCAsync(GamingRigState rigState) => InDbAsync(async db =>
    {
        var pc = new GamingPC
        {
            State = GamingPCState.AVAILABLE, Created = DateTime.UtcNow, LastUpdate = DateTime.UtcNow,
            Agent = new Agent { CreatedAt = DateTime.UtcNow, Online = true }
        };
        // The rig is tied to the PC through pc.Id before saving, and both rows go in with one
        // SaveChangesAsync.
        var rig = new GamingRig { GamingPCId = pc.Id, State = rigState, Created = DateTime.UtcNow, LastUpdate = DateTime.UtcNow };
        rig.VmName = rig.Id;
        db.GamingPCs.Add(pc);
        db.GamingRigs.Add(rig);
        await db.SaveChangesAsync();
        return (pc.Id, rig.Id);
    });

    private Task<GamingPC> FindPCAsync(string id) =>
        InDbAsync(async db => await db.GamingPCs.AsNoTracking().SingleAsync(pc => pc.Id == id));

    private Task<GamingRig> FindRigAsync(string id) =>
        InDbAsync(async db => await db.GamingRigs.AsNoTracking().SingleAsync(rig => rig.Id == id));

    /// <summary>
    /// The two reads run in separate scopes one after the other, so the pair is not a single
    /// snapshot.
    /// </summary>
    private async Task<(GamingPCState, GamingRigState)> StatesAsync(string pcId, string rigId) =>
        ((await FindPCAsync(pcId)).State, (await FindRigAsync(rigId)).State);

    /// <summary>
    /// Loads a tracked PC so that changes made by update are written by SaveChangesAsync. The saved
    /// count is returned only to fit InDbAsync's Task&lt;T&gt;.
    /// </summary>
    private Task UpdatePCAsync(string id, Action<GamingPC> update) => InDbAsync(async db =>
    {
        update(await db.GamingPCs.SingleAsync(pc => pc.Id == id));
        return await db.SaveChangesAsync();
    });

    private Task UpdateRigAsync(string id, Action<GamingRig> update) => InDbAsync(async db =>
    {
        update(await db.GamingRigs.SingleAsync(rig => rig.Id == id));
        return await db.SaveChangesAsync();
    });

    /// <summary>
    /// Checks the condition, then again every 100 ms, and fails once 15 seconds pass without it
    /// holding. The deadline is asserted only after a false check, so a condition first true at
    /// 15.05 s still passes if it is checked then.
    /// </summary>
    private static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(15); !await condition(); await Task.Delay(100))
        {
            Assert.True(DateTime.UtcNow < deadline, "The condition was not met in time.");
        }
    }
}
