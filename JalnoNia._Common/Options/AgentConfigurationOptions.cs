namespace JalnoNia._Common.Options;

/// <summary>What the agent's configuration file and install script tell the agent.</summary>
public class AgentConfigurationOptions
{
    /// <summary>
    /// Every string defaults to empty and TelemetryEnabled to false, so an omitted key gives an
    /// empty value rather than null.
    /// </summary>
    public string EnvName { get; set; } = string.Empty;
    public string RabbitMqUser { get; set; } = string.Empty;
    public string RabbitMqAddress { get; set; } = string.Empty;
    public string BusTlsServerName { get; set; } = string.Empty;
    public string AgentUpdateUrl { get; set; } = string.Empty;
    public bool TelemetryEnabled { get; set; }
    public string TelemetryHeaders { get; set; } = string.Empty;
    public string NetbirdManagementUrl { get; set; } = string.Empty;
    public string WazuhAddress { get; set; } = string.Empty;
}
