// Stand-in for the rig agent, the program on a hoster's gaming PC that the server drives over RabbitMQ. It consumes
// its agent queue (named after the agent id) and answers every message from what it is sent, keeping the state of
// the machine it plays (its GPUs, its VMs and their passwords, the Parsec logins): an RPC call (a message with a
// ReplyTo) is answered on its reply queue with the CorrelationId, a command with a result on the agent-results queue;
// each answer is preceded by a Processing result, as the real agent reports progress. A test may give it other
// GPUs, have a command type fail with an error, or leave a type unanswered. Reports (agent-report) go in another
// part of this partial class.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using JalnoNia._Bus.Model;
using JalnoNia._Common.CommandResults;
using JalnoNia._Common.CommandResults.System_Report;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace JalnoNia.Stubs;

public partial class AgentStandIn : IDisposable
{
    public const string ResultsQueue = "agent-results";

    private readonly IConnection connection;
    private readonly IModel channel;
    private readonly object machine = new();
    private string? consumerTag;

    public AgentStandIn(string amqpUri, string agentId)
    {
        AgentId = agentId;
        connection = new ConnectionFactory { Uri = new Uri(amqpUri) }.CreateConnection();
        channel = connection.CreateModel();
    }

    public string AgentId { get; }

    /// <summary>The GPUs of the machine, as ReportGPUs and the system report give them.</summary>
    public List<GPUReportData> Gpus { get; } =
    [
        new() { InstanceId = "PCI\\VEN_10DE&DEV_2684\\4&1", LocationPath = "PCIROOT(0)#PCI(0100)#PCI(0000)" }
    ];

    /// <summary>The VMs of the machine by name, as CREATE_VM and the others leave them.</summary>
    public Dictionary<string, StandInVm> Vms { get; } = [];

    public List<ParsecLoginEntry> ParsecLogins { get; } = [];

    /// <summary>Command types answered with a failure carrying this error.</summary>
    public ConcurrentDictionary<string, string> Failures { get; } = new();

    /// <summary>Command types left without an answer.</summary>
    public ConcurrentDictionary<string, bool> Unanswered { get; } = new();

    /// <summary>Command types answered only after this time, as the real agent takes its time over them.</summary>
    public ConcurrentDictionary<string, TimeSpan> Delays { get; } = new();

    /// <summary>Every message received, in order.</summary>
    public ConcurrentQueue<AgentMessage> Received { get; } = new();

    /// <summary>Consumes the agent queue (declared as the server declares it): the agent is online.</summary>
    public AgentStandIn Start()
    {
        lock (channel)
        {
            channel.QueueDeclare(AgentId, durable: true, exclusive: false, autoDelete: false);
            var consumer = new EventingBasicConsumer(channel);
            consumer.Received += (_, delivery) => Handle(delivery);
            consumerTag = channel.BasicConsume(AgentId, autoAck: true, consumer);
        }

        return this;
    }

    /// <summary>Stops consuming without closing the connection, as when the agent went away: the agent is offline.</summary>
    public void Stop()
    {
        lock (channel)
        {
            if (consumerTag != null)
            {
                channel.BasicCancel(consumerTag);
                consumerTag = null;
            }
        }
    }

    public void Dispose()
    {
        channel.Close();
        connection.Close();
    }

    /// <summary>Publishes a message to a queue on the default exchange.</summary>
    protected void Publish<T>(string queue, T body, string? correlationId = null)
    {
        lock (channel)
        {
            var properties = channel.CreateBasicProperties();
            properties.CorrelationId = correlationId;
            channel.BasicPublish("", queue, properties, JsonSerializer.SerializeToUtf8Bytes(body));
        }
    }

    private void Handle(BasicDeliverEventArgs delivery)
    {
        var messages = JsonSerializer.Deserialize<AgentMessage[]>(delivery.Body.Span) ?? [];
        foreach (var message in messages)
        {
            Received.Enqueue(message);
        }

        var answered = messages.Where(m => !Unanswered.ContainsKey(m.Type)).ToArray();
        if (answered.Length == 0)
        {
            return;
        }

        var progress = answered.Select(m => new AgentCommandResult
        {
            MessageId = m.MessageId.ToString(), HostId = AgentId, Success = true, Phase = CommandPhase.Processing
        }).ToArray();
        Thread.Sleep(answered.Max(m => Delays.GetValueOrDefault(m.Type)));
        var results = answered.Select(Answer).ToArray();

        if (delivery.BasicProperties.ReplyTo is { } replyTo)
        {
            Publish(replyTo, progress, delivery.BasicProperties.CorrelationId);
            Publish(replyTo, results, delivery.BasicProperties.CorrelationId);
            return;
        }

        for (var i = 0; i < results.Length; i++)
        {
            Publish(ResultsQueue, progress[i]);
            Publish(ResultsQueue, results[i]);
            Restarted(answered[i], results[i]);
        }
    }

    private AgentCommandResult Answer(AgentMessage message)
    {
        var id = message.MessageId.ToString();
        var vmName = message.Params.GetValueOrDefault("VMName") ?? string.Empty;
        var vm = Vms.GetValueOrDefault(vmName);
        // A failure the test asked for leaves the machine as it is.
        var error = Failures.GetValueOrDefault(message.Type);
        AgentCommandResult result;

        lock (machine)
        {
            switch (message.Type)
            {
                case nameof(AgentCommandType.ReportGPUs):
                    result = new ReportGPUsAgentCommandResult { MessageId = id, HostId = AgentId, Data = [.. Gpus] };
                    break;
                case nameof(AgentCommandType.ListAssignedDevices):
                    result = new ListAllAssignedDevicesAgentCommandResult
                    {
                        MessageId = id, HostId = AgentId,
                        AssignedDevicesData = JsonSerializer.Serialize(Vms.Values.Select(v => new { v.Name, v.GpuInstanceId }))
                    };
                    break;
                case nameof(AgentCommandType.GetSytemReport):
                    result = new SystemReportAgentCommandResult
                    {
                        MessageId = id, HostId = AgentId,
                        SystemReportData = new SystemReportData
                        {
                            Hyperv = new HypervInfo { Enabled = Vms.Count > 0 },
                            Gpus = [.. Gpus.Select(g => new Gpu { InstanceId = g.InstanceId, LocationPath = g.LocationPath })]
                        }
                    };
                    break;
                case nameof(AgentCommandType.GetStatusOfAllVMs):
                    result = new GetStatusOfAllVMsAgentCommandResult
                    {
                        MessageId = id, HostId = AgentId,
                        VMList = [.. Vms.Values.Select(v => new VMStatus { VMName = v.Name, Running = v.Running })]
                    };
                    break;
                case nameof(AgentCommandType.CREATE_VM):
                    error ??= vm != null ? "VM_ALREADY_EXISTS" : null;
                    if (error == null)
                    {
                        Vms[vmName] = new StandInVm(vmName, message.Params.GetValueOrDefault("NewPassword") ?? string.Empty,
                            Gpus.FirstOrDefault()?.InstanceId);
                    }

                    result = new CreateVMAgentCommandResult { MessageId = id, HostId = AgentId, VMName = vmName };
                    break;
                case nameof(AgentCommandType.DELETE_VM):
                    error ??= vm == null ? "VM_NOT_FOUND" : null;
                    if (error == null)
                    {
                        Vms.Remove(vmName);
                    }

                    result = new DeleteVMAgentCommandResult { MessageId = id, HostId = AgentId, VMName = vmName };
                    break;
                case nameof(AgentCommandType.ResetVM):
                    error ??= vm == null ? "VM_NOT_FOUND" : null;
                    if (error == null)
                    {
                        vm!.ChangePassword(NewPassword());
                    }

                    result = new ResetVMAgentCommandResult
                    {
                        MessageId = id, HostId = AgentId, VMName = vmName, NewPassword = error == null ? vm!.Password : string.Empty
                    };
                    break;
                case nameof(AgentCommandType.StartVM) or nameof(AgentCommandType.StopVM):
                    error ??= vm == null ? "VM_NOT_FOUND" : null;
                    if (error == null)
                    {
                        vm!.SetRunning(message.Type == nameof(AgentCommandType.StartVM));
                    }

                    result = new AgentCommandResult { MessageId = id, HostId = AgentId };
                    break;
                case nameof(AgentCommandType.ResetAdministratorPassword):
                    error ??= vm == null ? "VM_NOT_FOUND"
                        : vm.Password != message.Params.GetValueOrDefault("CurrentPassword") ? "INVALID_PASSWORD" : null;
                    if (error == null)
                    {
                        vm!.ChangePassword(message.Params.GetValueOrDefault("NewPassword") ?? string.Empty);
                    }

                    result = new AgentCommandResult { MessageId = id, HostId = AgentId };
                    break;
                case nameof(AgentCommandType.ExecuteMaintenance):
                    var actions = new List<VMActionResult>();
                    foreach (var reset in error == null ? message.ParamsArray : [])
                    {
                        var name = reset.GetValueOrDefault("VMName") ?? string.Empty;
                        if (Vms.Remove(name))
                        {
                            actions.Add(new VMActionResult { VMName = name, Action = nameof(VMAction.VMDeleted), Success = true });
                        }

                        Vms[name] = new StandInVm(name, reset.GetValueOrDefault("NewPassword") ?? string.Empty, Gpus.FirstOrDefault()?.InstanceId);
                        actions.Add(new VMActionResult { VMName = name, Action = nameof(VMAction.VMCreated), Success = true });
                    }

                    result = new MaintenanceExecutedCommandResult { MessageId = id, HostId = AgentId, VMList = actions };
                    break;
                case nameof(AgentCommandType.LoginParsecUser):
                    var email = message.Params.GetValueOrDefault("ParsecEmail");
                    error ??= string.IsNullOrEmpty(email) || string.IsNullOrEmpty(message.Params.GetValueOrDefault("ParsecPassword"))
                        ? "INVALID_PARSEC_CREDENTIALS"
                        : null;
                    if (error == null)
                    {
                        ParsecLogins.Add(new ParsecLoginEntry { Date = DateTime.UtcNow, Connected = true, User = email! });
                    }

                    result = new LoginToParsecAgentCommandResult { MessageId = id, HostId = AgentId, VMName = vmName };
                    break;
                case nameof(AgentCommandType.LogoutCurrentParsecUser):
                    var current = ParsecLogins.LastOrDefault();
                    error ??= current is not { Connected: true } ? "NO_PARSEC_USER" : null;
                    if (error == null)
                    {
                        ParsecLogins.Add(new ParsecLoginEntry { Date = DateTime.UtcNow, Connected = false, User = current!.User });
                    }

                    result = new AgentCommandResult { MessageId = id, HostId = AgentId };
                    break;
                case nameof(AgentCommandType.GetParsecLoginHistory):
                    result = new GetParsecLoginHistoryAgentCommandResult
                    {
                        MessageId = id, HostId = AgentId, ParsecLoginEntries = [.. ParsecLogins]
                    };
                    break;
                case nameof(AgentCommandType.ShowMessage):
                    error ??= string.IsNullOrEmpty(message.Params.GetValueOrDefault("MessageText")) ? "EMPTY_MESSAGE" : null;
                    result = new AgentCommandResult { MessageId = id, HostId = AgentId };
                    break;
                default:
                    // Test, the bare-metal commands (DisableUWF, EnableWdac, SetupPassword, MaintenanceAndRestartSession...) and the
                    // rest are carried out without a payload to report.
                    result = new AgentCommandResult { MessageId = id, HostId = AgentId };
                    break;
            }
        }

        result.Success = error == null;
        result.Error = error;
        return result;
    }

    private static string NewPassword() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(12));
}

/// <summary>A VM of the stand-in's machine.</summary>
public class StandInVm(string name, string password, string? gpuInstanceId)
{
    public string Name { get; } = name;
    public string Password { get; private set; } = password;
    public string? GpuInstanceId { get; } = gpuInstanceId;
    public bool Running { get; private set; }

    public void ChangePassword(string password) => Password = password;

    public void SetRunning(bool running) => Running = running;
}
