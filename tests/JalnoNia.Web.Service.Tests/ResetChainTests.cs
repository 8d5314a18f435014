using JalnoNia._Bus.Model;
using JalnoNia._Common.CommandResults;
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Service.Commands;
using JalnoNia.Web.Service.Health;
using JalnoNia.Stubs;

namespace JalnoNia.Web.Service.Tests;

/// <summary>
/// The rig reset chain (reset, DisableUWF, the UWF reports, EnableWdac, back to available) and the repair and retry
/// of a failed setup.
/// </summary>
[Collection("Program")]
public class ResetChainTests(ProgramFixture program)
{
    private readonly BareMetalReportTests reports = new(program);

    [Fact]
    public async Task ResetRigStartsTheChainWithDisableUwf()
    {
        var (pc, _) = await reports.SeedAsync();

        var reset = await program.SendAsync(new ResetRigCommand(pc.Id), name: "Manager One");

        Assert.Equal(GamingPCState.RESETTING, reset.State);
        Assert.Equal(["DisableUWF"], await reports.RequestTypesAsync(pc.Id));
        Assert.Contains(await reports.EventLogsAsync(pc.Id),
            l => l.Description == "The manager requested a rig reset." && l.ManagerFullName == "Manager One");

        // A rig already on its way through a reset is returned as it is.
        await program.SendAsync(new ResetRigCommand(pc.Id));
        Assert.Single(await reports.RequestTypesAsync(pc.Id));
    }

    [Fact]
    public async Task ResetMovesTheRigThroughDisableUwfTheUwfReportsAndWdacBackToAvailable()
    {
        var (pc, rig) = await reports.SeedAsync();
        using var agent = new AgentStandIn(ProgramFixture.RabbitMq, pc.Id).Start();

        await program.SendAsync(new ResetRigCommand(pc.Id), name: "Manager One");

        // The agent restarts with UWF off (maintenance follows), then with UWF on (WDAC follows); WDAC active ends it.
        await reports.WaitForPcAsync(pc.Id, p => p.State == GamingPCState.AVAILABLE);
        Assert.Equal(GamingRigState.AVAILABLE, (await reports.RigAsync(rig.Id)).State);
        Assert.Equal(["DisableUWF", "MaintenanceAndRestartSession", "EnableWdac", "SetupPassword"], await reports.RequestTypesAsync(pc.Id));
        Assert.True(agent.UwfEnabled);
    }

    [Fact]
    public async Task ResetRigIsRefusedWhileAnotherActionRuns()
    {
        var (pc, _) = await reports.SeedAsync(GamingPCState.IN_MAINTENANCE);

        await Assert.ThrowsAsync<AnotherActionInProgressException>(() => program.SendAsync(new ResetRigCommand(pc.Id)));
        Assert.Empty(await reports.RequestTypesAsync(pc.Id));
    }

    [Fact]
    public async Task WdacActiveReturnsAResettingRigAndItsPcToAvailable()
    {
        var (pc, rig) = await reports.SeedAsync(GamingPCState.RESETTING, GamingRigState.RESETTING);

        await program.SendAsync(new EnableWdacResponseCommand(new AgentCommandResult { MessageId = "m", HostId = pc.Id, Success = true }));

        Assert.Equal(GamingRigState.AVAILABLE, (await reports.RigAsync(rig.Id)).State);
        Assert.Equal(GamingPCState.AVAILABLE, (await reports.PcAsync(pc.Id)).State);
        Assert.Equal(["SetupPassword"], await reports.RequestTypesAsync(pc.Id));
    }

    [Fact]
    public async Task WdacResultLeavesTheRigOutOfOfferWhenFailedOrADisplayIsConnected()
    {
        var (failed, failedRig) = await reports.SeedAsync(GamingPCState.RESETTING, GamingRigState.RESETTING);
        await program.SendAsync(new EnableWdacResponseCommand(new AgentCommandResult { MessageId = "m", HostId = failed.Id, Success = false, Error = "policy" }));
        Assert.Equal(GamingRigState.RESETTING, (await reports.RigAsync(failedRig.Id)).State);

        var (held, heldRig) = await reports.SeedAsync(GamingPCState.RESETTING, GamingRigState.RESETTING);
        await BareMetalReportTests.PublishAsync(new DisplayReportMessage { AgentId = held.Id, PhysicalSeenSinceBoot = true });
        await reports.WaitForPcAsync(held.Id, p => p.Agent.Status != null);
        await program.SendAsync(new EnableWdacResponseCommand(new AgentCommandResult { MessageId = "m", HostId = held.Id, Success = true }));

        Assert.Equal(GamingRigState.RESETTING, (await reports.RigAsync(heldRig.Id)).State);
        Assert.Contains(await reports.EventLogsAsync(held.Id), l => l.Description!.StartsWith("The machine is not offered to gamers"));
        Assert.Empty(await reports.RequestTypesAsync(held.Id));
    }

    [Fact]
    public async Task ResetGamingRigResetsItsVmThroughTheAgent()
    {
        var (pc, rig) = await reports.SeedAsync(rigSetup: r => r.VmName = "vm-" + r.Id);
        using var agent = new AgentStandIn(ProgramFixture.RabbitMq, pc.Id).Start();
        agent.Vms[rig.VmName!] = new StandInVm(rig.VmName!, "old-password", null);

        var resetting = await program.SendAsync(new ResetGamingRigCommand(rig.Id), name: "Manager One");

        Assert.Equal(GamingRigState.RESETTING, resetting.State);
        var reset = await reports.WaitForRigAsync(rig.Id, r => r.State == GamingRigState.AVAILABLE);
        Assert.Equal(agent.Vms[rig.VmName!].Password, reset.VmPassword);
        Assert.NotEqual("old-password", reset.VmPassword);
        Assert.Contains(await reports.EventLogsAsync(pc.Id), l => l.Description == "The manager requested the VM reset." && l.ManagerFullName == "Manager One");
    }

    [Fact]
    public async Task ResetGamingRigThatTheAgentCannotResetEndsInError()
    {
        var (pc, rig) = await reports.SeedAsync(rigSetup: r => r.VmName = "vm-" + r.Id);
        using var agent = new AgentStandIn(ProgramFixture.RabbitMq, pc.Id).Start();

        await program.SendAsync(new ResetGamingRigCommand(rig.Id));

        await reports.WaitForRigAsync(rig.Id, r => r.State == GamingRigState.ERROR);
        Assert.Contains(await reports.EventLogsAsync(pc.Id), l => l.Description == "The reset of the gaming rig failed." && l.Metadata.Single().Value == "VM_NOT_FOUND");
    }

    [Fact]
    public async Task RepairDeletesTheVmOfARigWhoseResetFailed()
    {
        var (pc, rig) = await reports.SeedAsync(rigState: GamingRigState.ERROR, rigSetup: r =>
        {
            r.VmName = "vm-" + r.Id;
            r.LastUpdate = DateTime.UtcNow.AddMinutes(-5);
        });
        var (priced, pricedRig) = await reports.SeedAsync(rigState: GamingRigState.ERROR, rigSetup: r =>
        {
            (r.VmName, r.CreditPricePerHour) = ("vm-" + r.Id, 60);
            r.LastUpdate = DateTime.UtcNow.AddMinutes(-5);
        });
        var (recent, recentRig) = await reports.SeedAsync(rigState: GamingRigState.ERROR);
        using var agent = new AgentStandIn(ProgramFixture.RabbitMq, pc.Id).Start();
        agent.Vms[rig.VmName!] = new StandInVm(rig.VmName!, "password", null);
        using var pricedAgent = new AgentStandIn(ProgramFixture.RabbitMq, priced.Id).Start();
        pricedAgent.Vms[pricedRig.VmName!] = new StandInVm(pricedRig.VmName!, "password", null);

        await program.SendAsync(new RepairFailedResetGamingRigCommand());

        // The agent deletes the VM; its result frees the rig.
        Assert.Equal(["DELETE_VM"], await reports.RequestTypesAsync(pc.Id));
        Assert.Contains(await reports.EventLogsAsync(pc.Id), l => l.Description!.StartsWith("The automatic repair of the gaming rig has been initiated"));
        var repaired = await reports.WaitForRigAsync(rig.Id, r => r.VmName == null);
        Assert.Equal(GamingRigState.AVAILABLE, repaired.State);
        Assert.Empty(agent.Vms);

        // A priced rig gets a new VM with a new password.
        var recreated = await reports.WaitForRigAsync(pricedRig.Id, r => r.State == GamingRigState.AVAILABLE);
        Assert.Equal(["DELETE_VM", "CREATE_VM"], await reports.RequestTypesAsync(priced.Id));
        Assert.Equal(pricedAgent.Vms[pricedRig.VmName!].Password, recreated.VmPassword);
        Assert.NotEqual("password", recreated.VmPassword);

        // A rig that failed less than a minute ago is left for now.
        Assert.Equal(GamingRigState.ERROR, (await reports.RigAsync(recentRig.Id)).State);
        Assert.Empty(await reports.RequestTypesAsync(recent.Id));
    }

    [Fact]
    public async Task RetryInitialSetupRestartsTheMachineAndTheCount()
    {
        var (pc, rig) = await reports.SeedAsync(GamingPCState.SETUP_SESSION, GamingRigState.INITIALIZING, setupRestarts: 5);
        using var agent = new AgentStandIn(ProgramFixture.RabbitMq, pc.Id).Start();

        var retried = await program.SendAsync(new RetryInitialSetupCommand(pc.Id, byHoster: true));

        Assert.Equal(1, retried.Agent.SetupRestarts);
        Assert.Equal(["DisableUWF"], await reports.RequestTypesAsync(pc.Id));
        Assert.Contains(await reports.EventLogsAsync(pc.Id),
            l => l.Description!.StartsWith("Initial setup started again by the hoster after 5 restarts"));

        // The restarted machine passes its setup checks: its rig goes through the reset chain to AVAILABLE.
        await BareMetalReportTests.PublishAsync(new CheckReportStatusMessage
        {
            AgentId = pc.Id, PerformedChecks = HosterCheckCatalog.Checks.Where(c => !c.HosterFixable).ToDictionary(c => c.Key, _ => true)
        });
        await reports.WaitForRigAsync(rig.Id, r => r.State == GamingRigState.AVAILABLE);
    }

    [Fact]
    public async Task RetryInitialSetupIsRefusedOutsideTheSetup()
    {
        var (pc, _) = await reports.SeedAsync();

        await Assert.ThrowsAsync<InitialSetupNotRunningException>(() => program.SendAsync(new RetryInitialSetupCommand(pc.Id, false)));
        Assert.Empty(await reports.RequestTypesAsync(pc.Id));
    }
}
