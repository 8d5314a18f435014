using JalnoNia._Bus.Model;

namespace JalnoNia._Bus.DeviceService;

/// <summary>
/// One of these is sent per pipe connection. Which of the other fields matter depends on Kind.
/// </summary>
public sealed class DeviceServiceRequest
{
    public DeviceServiceRequestKind Kind { get; set; }
    public DeviceServiceArmRequest? Arm { get; set; }
    public int RebootDelaySeconds { get; set; }
}

public sealed class DeviceServiceArmRequest
{
    public required string AgentServiceName { get; set; }

    /// <summary>
    /// The services to watch, each with the violation source it reports as.
    /// </summary>
    public List<DeviceServiceWatchedService> Services { get; set; } = new();

    public bool DryRun { get; set; }

    public bool CriticalProcess { get; set; }

    /// <summary>
    /// Five seconds applies whenever the sender omits the field.
    /// </summary>
    public int AgentPingTimeoutSeconds { get; set; } = 5;

    /// <summary>
    /// Settings for reporting violations straight to the server.
    /// </summary>
    public DeviceServiceBusSettings? Bus { get; set; }
}

public sealed class DeviceServiceWatchedService
{
    public required string ServiceName { get; set; }
    /// <summary>
    /// Left unset, this is Wdac (value 0), so every watched entry should set it on purpose.
    /// </summary>
    public ViolationSource Source { get; set; }
}

/// <summary>
/// Everything needed to report a violation straight to the server from
/// the service itself.
/// </summary>
public sealed class DeviceServiceBusSettings
{
    public required string AgentId { get; set; }

    /// <summary>The same queue the agent reports to.</summary>
    public required string ReportQueue { get; set; }

    public string? Uri { get; set; }
    public string? ServerName { get; set; }
    public int SecurePort { get; set; }

    /// <summary>The server's CA certificate as a PEM block.</summary>
    public string? CaCertificatePem { get; set; }
}
