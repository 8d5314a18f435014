/*
 * Tests the program's message-bus side against a live RabbitMQ broker. It covers agent
 * registration and queue lifecycle, tokens signed with the host's RSA key, generated agent
 * configuration and scripts, and RPC commands answered by AgentStandIn. It also covers how command
 * results land in Request rows and rig state. Tests drive the program through program.SendAsync,
 * optionally with a role name, and read back through repositories in fresh scopes. Outcomes that
 * arrive later are polled by WaitUntilAsync for up to 15 seconds. Each AgentStandIn is started in
 * a using, so it is disposed when the test ends.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalnoNia._Common.Security;
using JalnoNia._Common.CommandResults;
using JalnoNia._Common.Dto;
using JalnoNia._Common.Enums;
using JalnoNia._Common.Exceptions;
using JalnoNia.Stubs;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Commands;
using JalnoNia.Web.Service.Commands.BareMetal;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;

namespace JalnoNia.Web.Service.Tests;

[Collection("Program")]
public class BusTests(ProgramFixture program)
{
    [Fact]
    public async Task RegisterDeclaresTheAgentQueueAndRemoveDeletesIt()
    {
        // RegisterAgentCommand returns the new agent's id and bus token, and a queue named after
        // the id exists afterwards.
        var (agentId, _) = await program.SendAsync(new RegisterAgentCommand("rig"));
        Assert.True(QueueExists(agentId));
        Assert.Equal("rig", (await program.InScopeAsync(s => s.GetRequiredService<AgentRepository>().FindAsync(agentId, true)))!.Name);

        Assert.True(await program.SendAsync(new RemoveAgentCommand(agentId)));
        Assert.False(QueueExists(agentId));
        // Removing an id that does not exist returns false instead of throwing.
        Assert.False(await program.SendAsync(new RemoveAgentCommand("no-such-agent")));
    }

    [Fact]
    public async Task BusAndEnrollmentTokensVerifyWithThePublicKey()
    {
        var (agentId, busToken) = await program.SendAsync(new RegisterAgentCommand("rig"));
        var enrollmentToken = await program.SendAsync(new IssueGamingPCEnrollmentTokenCommand(agentId), name: "Manager");
#pragma warning disable CS0618 // the retired classic token still works
        var updateToken = await program.SendAsync(new CreateGamingPCUpdateTokenCommand(agentId), name: "Manager");
#pragma warning restore CS0618

        // The trailing space ties the scope to exactly this agent's queue, so a longer name
        // starting with agentId does not match.
        Assert.Contains($"torraria_bus_server.read:*/{agentId} ", (string)(await ValidateAsync(busToken)).Claims["scope"]);
        Assert.Contains($"torraria_bus_server.read:*/{agentId} ", (string)(await ValidateAsync(updateToken)).Claims["scope"]);
        var enrollment = await ValidateAsync(enrollmentToken);
        Assert.Contains($"read:*/{agentId}-enroll-reply-*", (string)enrollment.Claims["scope"]);
        // The enrollment token lasts about 72 hours, and the range allows an hour either side.
        Assert.InRange(enrollment.SecurityToken.ValidTo, DateTime.UtcNow.AddHours(71), DateTime.UtcNow.AddHours(73));

        // Both tokens are stored on the PC, and issuing the enrollment token switches BusAuthMode
        // to ENROLLING.
        var pc = await FindPCAsync(agentId);
        Assert.Equal(enrollmentToken, pc.EnrollmentToken);
        Assert.Equal(BusAuthMode.ENROLLING, pc.BusAuthMode);
        Assert.Equal(updateToken, pc.AgentToken);
    }

    [Fact]
    public async Task AgentConfigurationInstallScriptAndPlugScriptOfAPCAndRigThatTheProgramNamed()
    {
        // A hoster is created through another test class's helper, so the new PC can belong to it.
        var hoster = await new GamingPCManagementTests(program).AddHosterAsync();
        var create = new CreateGamingPCCommand();
        create.SetHosterId(hoster.Id);
        var agentId = (await program.SendAsync(create)).Id;
        // Before any rig exists, generating the configuration fails with
        // SingleGamingRigRequiredException.
        await Assert.ThrowsAsync<SingleGamingRigRequiredException>(() => program.SendAsync(new GenerateAgentConfigurationCommand(agentId)));
        // The agent must be listening while UpdateGamingRigsGamingPCCommand makes the rig from its
        // report; it is disposed right afterwards.
        using (var agent = new AgentStandIn(ProgramFixture.RabbitMq, agentId).Start())
        {
            await program.SendAsync(new UpdateGamingRigsGamingPCCommand(agentId), name: "Manager");
        }

        var rigId = (await program.InScopeAsync(s => s.GetRequiredService<GamingRigRepository>().FindByGamingPcIdAsync(agentId)))!.Id;
        // nr is the rig's InternalName without "PC-"; for example, "PC-12" gives "12".
        var nr = (await FindRigAsync(rigId)).InternalName!["PC-".Length..];

        var configuration = await program.SendAsync(new GenerateAgentConfigurationCommand(agentId), name: "Manager");

        Assert.Equal(($"QuabeTec-Gaming-{nr}LOCAL.conf", $"QuabeTec-Gaming-{nr}"), (configuration.FileName, configuration.RigName));
        var conf = JsonDocument.Parse(configuration.Content).RootElement;
        // The Bus and NetBird values in the configuration are encrypted and read back with
        // Decrypt.
        Assert.Equal(agentId, Decrypt(conf.GetProperty("Bus").GetProperty("GamingPcId")));
        Assert.Equal($"amqp://agent:{(await FindPCAsync(agentId)).EnrollmentToken}@localhost", Decrypt(conf.GetProperty("Bus").GetProperty("Uri")));
        Assert.Equal((await FindRigAsync(rigId)).NetBirdSetupKey, Decrypt(conf.GetProperty("NetBird").GetProperty("SetupKey")));

        var script = await program.SendAsync(new GenerateAgentInstallScriptCommand(agentId), name: "Manager");

        Assert.Equal($"Install-QuabeTec-Gaming-{nr}LOCAL.ps1", script.FileName);
        // The script embeds the base64 configuration in a PowerShell here-string broken into CRLF
        // lines. For example, @"\r\nAAA\r\nBBB\r\n"@ gives "AAABBB".
        var base64 = script.Content.Split("@\"\r\n")[1].Split("\r\n\"@")[0].Replace("\r\n", "");
        var inlined = JsonDocument.Parse(Convert.FromBase64String(base64)).RootElement;
        Assert.Equal($"QuabeTec-Gaming-{nr}", inlined.GetProperty("Identity").GetProperty("RigName").GetString());
        // No "{{" may remain, which shows every template placeholder was filled.
        Assert.DoesNotContain("{{", script.Content);

        var plugScript = await program.SendAsync(new ConnectGamingPCSmartPlugCommand(agentId), name: "Operator");
        Assert.Equal($"Connect-SmartPlug-{(await FindPCAsync(agentId)).InternalName}.ps1", plugScript.FileName);
        Assert.StartsWith("Connect-SmartPlug-PC-", plugScript.FileName);
    }

    [Fact]
    public async Task RpcIsAnsweredByTheAgent()
    {
        var (agentId, _) = await program.SendAsync(new RegisterAgentCommand("rig"));
        using var agent = new AgentStandIn(ProgramFixture.RabbitMq, agentId).Start();

        // The parameters reach the agent as strings: 7 becomes "7" and true becomes "$True".
        var result = Assert.Single(await program.SendAsync(new TestAgentCommand(agentId, new TestInputDto { TestParam1 = 7, TestParam2 = true })));

        var sent = Assert.Single(agent.Received);
        Assert.Equal(("Test", "7", "$True"), (sent.Type, sent.Params["TestParam1"], sent.Params["TestParam2"]));
        // The result is matched to the sent message by MessageId, and HostId names the agent.
        Assert.Equal((sent.MessageId.ToString(), agentId, true, CommandPhase.Completed), (result.MessageId, result.HostId, result.Success, result.Phase));
    }

    [Fact]
    public async Task RpcTimesOutWhenNoAgentListens()
    {
        var (agentId, _) = await program.SendAsync(new RegisterAgentCommand("rig"));
        // No agent is started, so only the 2-second token ends the wait. ThrowsAnyAsync also
        // accepts subclasses such as TaskCanceledException.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => program.InScopeAsync(services =>
            services.GetRequiredService<IMediator>().Send(new TestAgentCommand(agentId, new TestInputDto()), timeout.Token)));
    }

    [Fact]
    public async Task TheRigIsMadeOnceFromTheAgentsGpuOfAnActivePC()
    {
        var (agentId, _) = await program.SendAsync(new RegisterAgentCommand("rig"));
        using var agent = new AgentStandIn(ProgramFixture.RabbitMq, agentId).Start();

        // The rig is made from the InstanceId of the agent's first GPU. A second call returns the
        // same rig instead of adding another.
        var rig = Assert.Single(await program.SendAsync(new UpdateGamingRigsGamingPCCommand(agentId), name: "Manager"));
        Assert.Equal((agent.Gpus[0].InstanceId, GamingRigState.INITIALIZING), (rig.GpuInstanceId, rig.State));
        Assert.Equal(rig.Id, Assert.Single(await program.SendAsync(new UpdateGamingRigsGamingPCCommand(agentId), name: "Manager")).Id);

        // A deleted rig whose GPU the agent reports again is restored, not made again.
        await program.InScopeAsync(s => s.GetRequiredService<TorrariaWebDbContext>().GamingRigs.Where(r => r.Id == rig.Id)
            .ExecuteUpdateAsync(u => u.SetProperty(r => r.State, GamingRigState.DELETED)));
        var restored = Assert.Single(await program.SendAsync(new UpdateGamingRigsGamingPCCommand(agentId), name: "Manager"));
        Assert.Equal((rig.Id, GamingRigState.INITIALIZING), (restored.Id, restored.State));

        // Once the PC is no longer active, updating its rigs throws
        // ActiveGamingPCRequiredException.
        await UpdatePCAsync(agentId, pc => pc.State = GamingPCState.AVAILABLE);
        await Assert.ThrowsAsync<ActiveGamingPCRequiredException>(() => program.SendAsync(new UpdateGamingRigsGamingPCCommand(agentId)));
    }

    [Fact]
    public async Task CommandResultIsConsumedIntoItsRequestAndResponseCommand()
    {
        var (agentId, _) = await program.SendAsync(new RegisterAgentCommand("rig"));
        using var agent = new AgentStandIn(ProgramFixture.RabbitMq, agentId).Start();
        var rigId = await AddRigAsync(agentId);

        // Sent inside a transaction that commits only after the agent has answered: the result waits for its Request.
        var commandId = await program.InScopeAsync(s => s.GetRequiredService<IUnitOfWork>().ExecuteInTransactionAsync(async () =>
        {
            // The Request row is not committed until this transaction ends. The one-second delay
            // lets the agent's result arrive before the commit, so the consumer has to cope with a
            // result whose Request is not yet visible.
            var id = await s.GetRequiredService<IMediator>().Send(new CreateVMAgentCommand(agentId, new CreateVMInputDto { VMName = agentId, NewPassword = "pw" }));
            await WaitUntilAsync(() => Task.FromResult(agent.Received.Any(m => m.MessageId == id)));
            await Task.Delay(1000);
            return id;
        }));

        // Once the request completes, the agent holds the VM with the given password, and the rig
        // moves to AVAILABLE.
        var request = await WaitForRequestAsync(commandId, RequestStatus.Completed);
        Assert.Equal(("CREATE_VM", agentId), (request.Type, request.AgentId));
        Assert.Equal("pw", agent.Vms[agentId].Password);
        await WaitUntilAsync(async () => (await FindRigAsync(rigId)).State == GamingRigState.AVAILABLE);
    }

    [Fact]
    public async Task FailedOrUnansweredCommandsAreRecordedSo()
    {
        var (agentId, _) = await program.SendAsync(new RegisterAgentCommand("rig"));
        using var agent = new AgentStandIn(ProgramFixture.RabbitMq, agentId).Start();
        // Failures makes the agent answer CREATE_VM with that error code; Unanswered makes it
        // receive DisableUWF without replying.
        agent.Failures["CREATE_VM"] = "NO_DISK_SPACE";
        agent.Unanswered["DisableUWF"] = true;
        var rigId = await AddRigAsync(agentId);

        var failedId = await program.SendAsync(new CreateVMAgentCommand(agentId, new CreateVMInputDto { VMName = agentId }));
        var pendingId = await program.SendAsync(new DisableUWFCommand(agentId));

        // The failure code is stored under Error in the Request's Response JSON, the rig becomes
        // VM_CREATE_FAILED and no VM is created.
        var failed = await WaitForRequestAsync(failedId, RequestStatus.Failed);
        Assert.Equal("NO_DISK_SPACE", failed.Response!.RootElement.GetProperty("Error").GetString());
        await WaitUntilAsync(async () => (await FindRigAsync(rigId)).State == GamingRigState.VM_CREATE_FAILED);
        Assert.Empty(agent.Vms);
        Assert.Contains(agent.Received, m => m.MessageId == pendingId);
        // The unanswered command was received, but its Request stays Pending.
        Assert.Equal(RequestStatus.Pending, (await FindRequestAsync(pendingId))!.State);
    }

    [Fact]
    public async Task MaintenanceAndSetupPasswordSentByThemselvesKeepTheirChangesOfTheRig()
    {
        var (agentId, _) = await program.SendAsync(new RegisterAgentCommand("rig"));
        using var agent = new AgentStandIn(ProgramFixture.RabbitMq, agentId).Start();
        // Maintenance goes unanswered so that only the changes made at send time remain; the
        // SetupPassword sent afterwards must not overwrite RESETTING.
        agent.Unanswered["MaintenanceAndRestartSession"] = true;
        var rigId = await AddRigAsync(agentId);

        await program.SendAsync(new MaintenanceAndRestartSessionCommand(agentId));
        await program.SendAsync(new SetupPasswordCommand(agentId));

        await WaitUntilAsync(() => Task.FromResult(agent.Received.Any(m => m.Type == "SetupPassword")));
        var rig = await FindRigAsync(rigId);
        Assert.Equal(GamingRigState.RESETTING, rig.State);
        // The NewPassword parameter arrives encrypted; it is turned into a JsonElement so Decrypt
        // can read it, and it must equal the rig's VncPassword.
        Assert.Equal(Decrypt(JsonSerializer.SerializeToElement(agent.Received.Single(m => m.Type == "SetupPassword").Params["NewPassword"])), rig.VncPassword);
    }

    [Fact]
    public async Task VmResetTakesTheAgentsNewPassword()
    {
        var (agentId, _) = await program.SendAsync(new RegisterAgentCommand("rig"));
        using var agent = new AgentStandIn(ProgramFixture.RabbitMq, agentId).Start();
        // The VM already exists with password "old", so a reset must replace it.
        agent.Vms[agentId] = new StandInVm(agentId, "old", null);
        var rigId = await AddRigAsync(agentId);

        await program.SendAsync(new ResetVMAgentCommand(agentId, new ResetVMInputDto { VMName = agentId }));

        // The rig's VmPassword follows the password the agent set during the reset, and the rig
        // ends AVAILABLE.
        await WaitUntilAsync(async () => (await FindRigAsync(rigId)).VmPassword == agent.Vms[agentId].Password);
        Assert.NotEqual("old", agent.Vms[agentId].Password);
        Assert.Equal(GamingRigState.AVAILABLE, (await FindRigAsync(rigId)).State);
    }

    [Fact]
    public async Task OnlineChecksSeeTheAgentComeAndGo()
    {
        var (agentId, _) = await program.SendAsync(new RegisterAgentCommand("rig"));
        // An unknown agent and a registered agent without a listener both report OFFLINE.
        Assert.Equal(AgentStatus.OFFLINE, await program.SendAsync(new GetStatusAgentCommand("no-such-agent")));
        Assert.Equal(AgentStatus.OFFLINE, await program.SendAsync(new GetStatusAgentCommand(agentId)));

        using var agent = new AgentStandIn(ProgramFixture.RabbitMq, agentId).Start();
        Assert.Equal(AgentStatus.ONLINE, await program.SendAsync(new GetStatusAgentCommand(agentId)));
        // GamingPCOnlineCheckCommand records the listening agent as Online.
        await program.SendAsync(new GamingPCOnlineCheckCommand());
        Assert.True((await FindPCAsync(agentId)).Agent.Online);

        agent.Stop();
        // After Stop, AgentOnlineCheckCommand sets Online to false and stamps OnlineChangedAt
        // within the last minute.
        await program.SendAsync(new AgentOnlineCheckCommand());
        var pc = await FindPCAsync(agentId);
        Assert.False(pc.Agent.Online);
        Assert.InRange(pc.Agent.OnlineChangedAt, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
    }

    internal static bool QueueExists(string queue)
    {
        using var connection = new ConnectionFactory { Uri = new Uri(ProgramFixture.RabbitMq) }.CreateConnection();
        using var channel = connection.CreateModel();
        try
        {
            // A passive declare makes the broker close the channel when the queue is missing,
            // which surfaces as OperationInterruptedException; that is why each call opens its own
            // connection.
            channel.QueueDeclarePassive(queue);
            return true;
        }
        catch (OperationInterruptedException)
        {
            return false;
        }
    }

    private async Task<TokenValidationResult> ValidateAsync(string token)
    {
        // Only the public half of the host's RSA key is used. The audience is fixed and the issuer
        // is not checked, and a failed check puts the exception message in the assertion.
        var publicKey = program.Host.Services.GetRequiredService<RSA>().ExportParameters(false);
        var result = await new JsonWebTokenHandler().ValidateTokenAsync(token, new TokenValidationParameters
        {
            IssuerSigningKey = new RsaSecurityKey(publicKey),
            ValidAudience = "torraria_bus_server",
            ValidateIssuer = false
        });
        Assert.True(result.IsValid, result.Exception?.Message);
        return result;
    }

    private static string Decrypt(JsonElement secret)
    {
        // The decoded bytes are a 16-byte IV followed by AES-CBC ciphertext under
        // SecretProtector.Key; for example, 48 bytes split into a 16-byte IV and 32 bytes of
        // ciphertext.
        var bytes = Convert.FromBase64String(secret.GetString()!);
        using var aes = Aes.Create();
        aes.Key = SecretProtector.Key;
        return Encoding.UTF8.GetString(aes.DecryptCbc(bytes[16..], bytes[..16]));
    }

    private Task<GamingPC> FindPCAsync(string id) =>
        program.InScopeAsync(async s => (await s.GetRequiredService<GamingPCRepository>().FindAsync(id, true))!);

    private Task UpdatePCAsync(string id, Action<GamingPC> update) => program.InScopeAsync(async s =>
    {
        // The PC is loaded in the same scope as the IUnitOfWork, so saving that unit writes the
        // change made by update.
        update((await s.GetRequiredService<GamingPCRepository>().FindAsync(id))!);
        await s.GetRequiredService<IUnitOfWork>().SaveChangesAsync(default);
        return true;
    });

    private Task<GamingRig> FindRigAsync(string id) =>
        program.InScopeAsync(s => s.GetRequiredService<GamingRigRepository>().FindAsync(id, true));

    /// <summary>The PC's rig, its VM named after the PC.</summary>
    private Task<string> AddRigAsync(string gamingPCId, string internalName = "PC-1") => program.InScopeAsync(async s =>
    {
        // VmName is the PC's id, so CreateVM and ResetVM commands that pass agentId as VMName
        // apply to this rig.
        var rig = new GamingRig
        {
            GamingPCId = gamingPCId, InternalName = internalName, VmName = gamingPCId, State = GamingRigState.INITIALIZING,
            Created = DateTime.UtcNow, LastUpdate = DateTime.UtcNow
        };
        await s.GetRequiredService<GamingRigRepository>().AddAsync(rig);
        await s.GetRequiredService<IUnitOfWork>().SaveChangesAsync(default);
        return rig.Id;
    });

    private Task<Request?> FindRequestAsync(Guid messageId) =>
        program.InScopeAsync(s => s.GetRequiredService<RequestRepository>().GetRequestByMessageIdAsync(messageId));

    private async Task<Request> WaitForRequestAsync(Guid messageId, RequestStatus state)
    {
        Request? request = null;
        // A missing Request leaves the condition false, so the wait carries on until the row
        // exists and has the given state.
        await WaitUntilAsync(async () => (request = await FindRequestAsync(messageId))?.State == state);
        return request!;
    }

    private static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        // The condition runs first on each pass. Past the deadline, Assert.True fails the test
        // with the message, and passes are 100 ms apart.
        for (var deadline = DateTime.UtcNow.AddSeconds(15); !await condition(); await Task.Delay(100))
        {
            Assert.True(DateTime.UtcNow < deadline, "The condition was not met in time.");
        }
    }
}
