/*
 * Integration tests that send the smart-plug commands through the shared program fixture. A
 * simulated plug connects over MQTT and a fake cloud client records commands, and the tests then
 * read the outcome back from the database. Each test makes its own gaming PC with a random id, so
 * tests that share the "Program" collection and its database do not touch each other's rows. Reset
 * delivery, presence tracking and power checks run in the background, so the tests poll with
 * WaitForAsync until the stored state changes. Every read opens a fresh scope with AsNoTracking,
 * so each poll sees the current rows.
 */
using JalnoNia.Stubs;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Service.Commands;
using JalnoNia.Web.Service.SmartPlugs;
using JalnoNia.Web.Service.SmartPlugs.Broker;
using Microsoft.EntityFrameworkCore;
using Constants = JalnoNia._Common.Constants.Constants;

namespace JalnoNia.Web.Service.Tests;

/// <summary>Smart plugs on RabbitMQ (AMQP for the server, MQTT for the Shelly plug stand-in).</summary>
[Collection("Program")]
public class SmartPlugTests(ProgramFixture program)
{
    /// <summary>
    /// Walks the whole path of a plug: set up its account, make the connect script, have the broker
    /// turn away a wrong password, then check its settings as the plug's reported config changes.
    /// </summary>
    [Fact]
    public async Task SetUpConnectScriptAndConfigCheck()
    {
        var gamingPCId = await AddGamingPCAsync();

        // Setup leaves the plug INITIALIZING. The username is the per-PC account name with a
        // "smart-plugs:" prefix, and the password is the one stored on the plug row. A repeat
        // setup must give equal settings, so it must not make a new password.
        var setUp = await program.SendAsync(new SetUpGamingPCSmartPlugCommand(gamingPCId));
        Assert.Equal(SmartPlugState.INITIALIZING, setUp.Plug.State);
        Assert.Equal(new SmartPlugMqttSettings("localhost:1883", "smart-plugs:" + SmartPlugAccount.Username(gamingPCId),
            setUp.Plug.MqttPassword), setUp.Settings);
        // Set up again: the same plug and settings.
        Assert.Equal(setUp.Settings, (await program.SendAsync(new SetUpGamingPCSmartPlugCommand(gamingPCId))).Settings);

        // The file name must carry the PC id. The "{{" check proves that every template
        // placeholder in the script was filled.
        var script = await program.SendAsync(new ConnectGamingPCSmartPlugCommand(gamingPCId), name: "Operator");
        Assert.Equal($"Connect-SmartPlug-Rig_{gamingPCId}.ps1", script.FileName);
        Assert.Contains($"pass = '{setUp.Settings.Password}'", script.Content);
        Assert.Contains($"$User = '{setUp.Settings.Username}'", script.Content);
        Assert.Contains("server = 'localhost:1883'", script.Content);
        Assert.DoesNotContain("{{", script.Content);

        // The broker takes the plug's account only with its password.
        await using (var impostor = new ShellyPlugStandIn(setUp.Settings.Server, setUp.Settings.Username, "wrong", "A8032AB10001"))
            await Assert.ThrowsAnyAsync<Exception>(() => impostor.StartAsync());

        // This uses the same device id as the impostor, but with the right password the broker
        // accepts the connection.
        await using var plug = new ShellyPlugStandIn(setUp.Settings.Server, setUp.Settings.Username, setUp.Settings.Password, "A8032AB10001");
        await plug.StartAsync();
        var checkedPlug = await program.SendAsync(new CheckGamingPCSmartPlugCommand(gamingPCId));
        // The plug's default initial state is not "on", so the check reports PowerOnStateNotOn.
        // The device id comes back lowercased from the one the plug was made with.
        Assert.Equal([SmartPlugConfigIssues.PowerOnStateNotOn], checkedPlug!.ConfigIssues);
        Assert.Equal(("a8032ab10001", "S3PL-00112EU", "1.4.4"), (checkedPlug.DeviceId, checkedPlug.Model, checkedPlug.Firmware));

        // Changing the property on the connected plug is seen by the next check without a
        // reconnect, so each check reads the settings from the plug again.
        plug.InitialState = "on";
        Assert.Empty((await program.SendAsync(new CheckGamingPCSmartPlugCommand(gamingPCId)))!.ConfigIssues);

        // MQTT control on is found, but does not block.
        plug.MqttControl = true;
        // MqttControl raises its own issue. AnyBlocking treats that issue as non-blocking, while
        // PowerOnStateNotOn does block, as the offer gate test shows.
        checkedPlug = await program.SendAsync(new CheckGamingPCSmartPlugCommand(gamingPCId));
        Assert.Equal([SmartPlugConfigIssues.MqttControlEnabled], checkedPlug!.ConfigIssues);
        Assert.False(SmartPlugConfigIssues.AnyBlocking(checkedPlug.ConfigIssues));
    }

    /// <summary>
    /// A manual reset is stored as PENDING. Background delivery then sends Switch.Set to turn the
    /// relay off, and the plug switches itself back on after its off time.
    /// </summary>
    [Fact]
    public async Task ResetIsDeliveredAsPowerCycle()
    {
        var (gamingPCId, settings) = await AddPlugAsync();
        await using var plug = new ShellyPlugStandIn(settings.Server, settings.Username, settings.Password, "A8032AB10002");
        await plug.StartAsync();

        // RequestedBy comes from the name passed to SendAsync, and the reason is MANUAL for this
        // command.
        var reset = await program.SendAsync(new ResetGamingPCSmartPlugCommand(gamingPCId), name: "Operator");
        Assert.Equal((SmartPlugResetState.PENDING, SmartPlugResetReason.MANUAL, "Operator"), (reset.State, reset.Reason, reset.RequestedBy));

        // The reset is DONE after one attempt.
        var done = await WaitForResetAsync(reset.Id);
        Assert.Equal((SmartPlugResetState.DONE, 1), (done.State, done.Attempts));
        Assert.Contains("Switch.Set", plug.Calls);
        Assert.False(plug.Output);
        // The plug turns the power back on by itself after the off time.
        await WaitForAsync(() => Task.FromResult(plug.PowerCycles == 1), TimeSpan.FromSeconds(20));
        Assert.True(plug.Output);

        // A delivered reset adds one to the plug's ConsecutiveResets and stamps LastResetAt.
        var stored = await FindPlugAsync(gamingPCId);
        Assert.Equal(1, stored.ConsecutiveResets);
        Assert.NotNull(stored.LastResetAt);
    }

    [Fact]
    public async Task ResetFailsWhenNoPlugAnswersByTheDeadline()
    {
        // A PC that has no plug row gets no reset record: the request returns null.
        Assert.Null(await program.SendAsync(new RequestSmartPlugResetCommand(await AddGamingPCAsync(),
            SmartPlugResetReason.AGENT_NOT_RESPONDING, "test", null)));

        var (gamingPCId, _) = await AddPlugAsync();
        var reset = await program.SendAsync(new RequestSmartPlugResetCommand(gamingPCId,
            SmartPlugResetReason.AGENT_NOT_RESPONDING, "test", null));
        // Requested as long ago as the delivery deadline: the next attempt nobody answers is the last.
        await program.InScopeAsync(services => services.GetRequiredService<TorrariaWebDbContext>().SmartPlugResets
            .Where(r => r.Id == reset!.Id)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.Created, r => r.Created - Constants.SmartPlug.DeliveryDeadline)));

        // Created was moved back by DeliveryDeadline, so the deadline has already passed. No plug
        // is connected, so the first unanswered attempt ends the reset. The 40-second wait leaves
        // room for the delivery loop to make that attempt.
        var failed = await WaitForResetAsync(reset!.Id, TimeSpan.FromSeconds(40));
        Assert.Equal(SmartPlugResetState.FAILED, failed.State);
        Assert.Contains("did not answer Switch.Set", failed.Error);
        // A failed reset leaves the plug's counter at 0, unlike the DONE case above.
        Assert.Equal(0, (await FindPlugAsync(gamingPCId)).ConsecutiveResets);
    }

    [Fact]
    public async Task ResetIsGivenUpAfterTooManyConsecutiveResets()
    {
        var (gamingPCId, _) = await AddPlugAsync();
        // The counter is set straight to the limit, so the next reset hits it without any
        // delivery.
        await program.InScopeAsync(services => services.GetRequiredService<TorrariaWebDbContext>().SmartPlugs
            .Where(p => p.GamingPCId == gamingPCId)
            .ExecuteUpdateAsync(s => s.SetProperty(p => p.ConsecutiveResets, Constants.SmartPlug.MaxConsecutiveResets)));

        var reset = await program.SendAsync(new ResetGamingPCSmartPlugCommand(gamingPCId));

        var failed = await WaitForResetAsync(reset.Id);
        // Zero attempts shows the limit is checked before anything is sent. The "3" in the message
        // is the limit the test expects.
        Assert.Equal((SmartPlugResetState.FAILED, 0), (failed.State, failed.Attempts));
        Assert.Contains("did not come back after 3 resets", failed.Error);
    }

    [Fact]
    public async Task LegacyCloudResets()
    {
        // A plug known only to the Shelly cloud is reset through the cloud.
        var gamingPCId = await AddGamingPCAsync();
        // A fixed prefix plus the last six characters of the random PC id gives each test its own
        // cloud device id.
        var cloudId = "e8db84" + gamingPCId[^6..];
        program.ShellyCloud.AddDevice(cloudId);
        await program.InScopeAsync(async services =>
        {
            var context = services.GetRequiredService<TorrariaWebDbContext>();
            // This plug row has a LegacyCloudId and an empty MQTT password, so it has no broker
            // account. That sends its reset down the cloud path.
            context.SmartPlugs.Add(new SmartPlug
            {
                GamingPCId = gamingPCId, LegacyCloudId = cloudId, MqttPassword = string.Empty,
                StateChangedAt = DateTime.UtcNow, Created = DateTime.UtcNow
            });
            return await context.SaveChangesAsync();
        });

        var reset = await program.SendAsync(new ResetGamingPCSmartPlugCommand(gamingPCId));

        Assert.Equal(SmartPlugResetState.DONE, (await WaitForResetAsync(reset.Id)).State);
        // The cloud client records the device id, the requested output and a number, and the test
        // matches that exact tuple.
        Assert.Contains((cloudId, false, 10), program.ShellyCloud.Commands);
        Assert.False(program.ShellyCloud.IsOn(cloudId));

        // The older reset of a rig by its Shelly id goes through the cloud too, with the attempt counted on the rig.
        var rig = new GamingRig { GamingPCId = gamingPCId, ShellyId = cloudId, Created = DateTime.UtcNow, LastUpdate = DateTime.UtcNow };
        await program.InScopeAsync(async services =>
        {
            var context = services.GetRequiredService<TorrariaWebDbContext>();
            context.GamingRigs.Add(rig);
            return await context.SaveChangesAsync();
        });
        // The older command is addressed by rig id. It resolves the rig's ShellyId and adds to the
        // rig's own attempt counter, not the plug's.
        await program.SendAsync(new ShellyResetCommand(rig.Id));
        var stored = await program.InScopeAsync(services =>
            services.GetRequiredService<TorrariaWebDbContext>().GamingRigs.AsNoTracking().SingleAsync(r => r.Id == rig.Id));
        Assert.Equal(1, stored.ConsecutiveShellyResetAttempts);
        // Two commands in total for the device: one from each reset path.
        Assert.Equal(2, program.ShellyCloud.Commands.Count(c => c.DeviceId == cloudId));
    }

    [Fact]
    public async Task PresenceAndPower()
    {
        var (gamingPCId, settings) = await AddPlugAsync();
        var plug = new ShellyPlugStandIn(settings.Server, settings.Username, settings.Password, "A8032AB10003");
        await plug.StartAsync();
        // Connecting moves the plug from INITIALIZING to ONLINE through the broker's connection
        // events.
        await WaitForAsync(async () => (await FindPlugAsync(gamingPCId)).State == SmartPlugState.ONLINE);
        // The presence reconciliation finds it among the broker's connections too.
        await WaitForAsync(async () => (await program.InScopeAsync(services => services.GetRequiredService<SmartPlugBrokerAccounts>()
            .GetConnectedUsernamesAsync(default))).Contains(SmartPlugAccount.Username(gamingPCId)));

        // The power check reads the relay: off, then on again with the machine's draw.
        plug.Press();
        // Press toggles the relay. The power check writes event logs with these exact texts, and
        // the 120 W is the draw the plug reports.
        await WaitForEventLogAsync(gamingPCId, "The smart plug's relay is off: the machine has no power.");
        plug.Press();
        await WaitForEventLogAsync(gamingPCId, "The smart plug's relay is on again (120 W).");

        // The agent saw the plug cut its power: verified. The plug's last will takes it offline.
        await program.InScopeAsync(services => services.GetRequiredService<SmartPlugStateTracker>()
            .RecordVerificationAsync(gamingPCId, true, default));
        // A positive verification moves an ONLINE plug to READY.
        Assert.Equal(SmartPlugState.READY, (await FindPlugAsync(gamingPCId)).State);
        // PowerLoss drops the plug without a clean disconnect, so its last will is published and
        // the tracker marks it OFFLINE.
        plug.PowerLoss();
        await WaitForAsync(async () => (await FindPlugAsync(gamingPCId)).State == SmartPlugState.OFFLINE);

        // Back, it is ready at once.
        await using var back = new ShellyPlugStandIn(settings.Server, settings.Username, settings.Password, "A8032AB10003");
        // The verification is kept while the plug is offline, so a reconnect goes straight to
        // READY and skips ONLINE.
        await back.StartAsync();
        await WaitForAsync(async () => (await FindPlugAsync(gamingPCId)).State == SmartPlugState.READY);
    }

    [Fact]
    public async Task OfferGateHoldsRigUntilPlugPasses()
    {
        var (gamingPCId, settings) = await AddPlugAsync();
        var rig = new GamingRig { GamingPCId = gamingPCId, State = GamingRigState.AVAILABLE, Created = DateTime.UtcNow, LastUpdate = DateTime.UtcNow };
        await program.InScopeAsync(async services =>
        {
            var context = services.GetRequiredService<TorrariaWebDbContext>();
            context.GamingRigs.Add(rig);
            return await context.SaveChangesAsync();
        });

        // Builds the gate in a fresh scope with RequireSmartPlug forced on, whatever the
        // configured options say. It saves the unit of work after each call, so held-rig records
        // persist from one call to the next.
        Task<T> WithGate<T>(Func<SmartPlugOfferGate, Task<T>> work) => program.InScopeAsync(async services =>
        {
            var gate = ActivatorUtilities.CreateInstance<SmartPlugOfferGate>(services,
                Microsoft.Extensions.Options.Options.Create(new SmartPlugBrokerOptions { RequireSmartPlug = true }));
            var result = await work(gate);
            await services.GetRequiredService<IUnitOfWork>().SaveChangesAsync(default);
            return result;
        });

        var withoutPlug = await AddGamingPCAsync();
        // The gate's reasons are plain strings, so each case is asserted by its exact text.
        Assert.Equal("it has no smart plug", await WithGate(gate => gate.WhyNotOfferableAsync(withoutPlug, default)));
        Assert.Equal("its smart plug is not connected to our broker", await WithGate(gate => gate.WhyNotOfferableAsync(gamingPCId, default)));

        await using var plug = new ShellyPlugStandIn(settings.Server, settings.Username, settings.Password, "A8032AB10004");
        await plug.StartAsync();
        await WaitForAsync(async () => (await FindPlugAsync(gamingPCId)).State == SmartPlugState.ONLINE);
        // The check stores config issues, and the gate reads them; its reason text starts with a
        // description of PowerOnStateNotOn.
        await program.SendAsync(new CheckGamingPCSmartPlugCommand(gamingPCId));
        var why = await WithGate(gate => gate.WhyNotOfferableAsync(gamingPCId, default));
        Assert.StartsWith("its smart plug's settings are wrong: It stays off", why);

        // Held while the plug is wrong.
        Assert.False(await WithGate(async gate =>
        {
            // The release fails while the stored issue still blocks.
            await gate.RecordHeldAsync(rig, why!, default);
            return await gate.ReleaseHeldRigAsync(gamingPCId, default);
        }));
        plug.InitialState = "on";
        await program.SendAsync(new CheckGamingPCSmartPlugCommand(gamingPCId));
        // Once the config is fixed and checked again, the release succeeds once; after that the
        // hold is gone and a second release returns false.
        Assert.True(await WithGate(gate => gate.ReleaseHeldRigAsync(gamingPCId, default)));
        // Released once only.
        Assert.False(await WithGate(gate => gate.ReleaseHeldRigAsync(gamingPCId, default)));
    }

    private async Task<string> AddGamingPCAsync()
    {
        // The id is "sp" plus ten hex characters. The PC's Code and its agent share the id, and
        // LegacyCloudResets reuses its last six characters.
        var id = "sp" + Guid.NewGuid().ToString("N")[..10];
        await program.InScopeAsync(async services =>
        {
            var context = services.GetRequiredService<TorrariaWebDbContext>();
            context.GamingPCs.Add(new GamingPC
            {
                Id = id, Code = id, InternalName = "Rig " + id, State = GamingPCState.AVAILABLE,
                Created = DateTime.UtcNow, LastUpdate = DateTime.UtcNow,
                Agent = new Agent { Id = id, Name = id, CreatedAt = DateTime.UtcNow }
            });
            return await context.SaveChangesAsync();
        });
        return id;
    }

    private async Task<(string GamingPCId, SmartPlugMqttSettings Settings)> AddPlugAsync()
    {
        var gamingPCId = await AddGamingPCAsync();
        return (gamingPCId, (await program.SendAsync(new SetUpGamingPCSmartPlugCommand(gamingPCId))).Settings);
    }

    /// <summary>
    /// SingleAsync throws when there is no plug row, or more than one, for the PC.
    /// </summary>
    private Task<SmartPlug> FindPlugAsync(string gamingPCId) => program.InScopeAsync(services =>
        services.GetRequiredService<TorrariaWebDbContext>().SmartPlugs.AsNoTracking().SingleAsync(p => p.GamingPCId == gamingPCId));

    private async Task<SmartPlugReset> WaitForResetAsync(string resetId, TimeSpan? timeout = null)
    {
        // Assigned inside the polled closure. WaitForAsync calls the condition at least once, so
        // the value returned is the last one read.
        SmartPlugReset reset = null!;
        await WaitForAsync(async () =>
        {
            reset = await program.InScopeAsync(services =>
                services.GetRequiredService<TorrariaWebDbContext>().SmartPlugResets.AsNoTracking().SingleAsync(r => r.Id == resetId));
            return reset.State != SmartPlugResetState.PENDING;
        }, timeout);
        return reset;
    }

    /// <summary>
    /// The match is on the exact text, so a change to the wording of the logged message makes this
    /// wait time out.
    /// </summary>
    private Task WaitForEventLogAsync(string gamingPCId, string description) => WaitForAsync(() => program.InScopeAsync(services =>
        services.GetRequiredService<TorrariaWebDbContext>().EventLogs.AnyAsync(l => l.GamingPCId == gamingPCId && l.Description == description)));

    /// <summary>
    /// The condition is tested first, so a true result returns at once with no delay. Each false
    /// result checks the deadline and then waits 200 ms, so the default 20 seconds allows about 100
    /// polls. Going past the deadline fails the test through Assert.
    /// </summary>
    private static async Task WaitForAsync(Func<Task<bool>> condition, TimeSpan? timeout = null)
    {
        var until = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(20));
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < until, "Timed out waiting");
            await Task.Delay(200);
        }
    }
}
