/*
 * Base for all agent status reports and home of their JSON polymorphism setup.
 */
using System.Text.Json.Serialization;

namespace JalnoNia._Bus.Model;

/// <summary>
/// Each JsonDerivedType registers a subclass under its class name as the type discriminator.
/// Serializing through a StatusMessage reference writes that name, and deserializing restores the
/// concrete type. A new subclass must be listed here, or serializing it as a StatusMessage fails.
/// </summary>
[JsonDerivedType(typeof(CheckReportStatusMessage), nameof(CheckReportStatusMessage))]
[JsonDerivedType(typeof(UwfStatusMessage), nameof(UwfStatusMessage))]
[JsonDerivedType(typeof(AgentShutdownStatusMessage), nameof(AgentShutdownStatusMessage))]
[JsonDerivedType(typeof(AgentHeartbeatMessage), nameof(AgentHeartbeatMessage))]
[JsonDerivedType(typeof(AgentNetBirdConnectedMessage), nameof(AgentNetBirdConnectedMessage))]
[JsonDerivedType(typeof(TosViolationMessage), nameof(TosViolationMessage))]
[JsonDerivedType(typeof(HardwareReportMessage), nameof(HardwareReportMessage))]
[JsonDerivedType(typeof(DisplayReportMessage), nameof(DisplayReportMessage))]
[JsonDerivedType(typeof(SteamLibraryReportMessage), nameof(SteamLibraryReportMessage))]
[JsonDerivedType(typeof(WindowsLicenseReportMessage), nameof(WindowsLicenseReportMessage))]
public abstract class StatusMessage: IMessage
{
    /// <summary>
    /// Fixed at V1 with no setter, so incoming JSON cannot change it.
    /// </summary>
    public AgentMessageVersion Version => AgentMessageVersion.V1;
    /// <summary>
    /// Required, so every report must set it when constructed.
    /// </summary>
    public required string AgentId { get; set; }
    public Guid MessageId { get; set; } = Guid.NewGuid();
    public string Type { get; set; } = string.Empty;
}
