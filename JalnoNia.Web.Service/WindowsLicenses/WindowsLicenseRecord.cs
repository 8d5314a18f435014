using System.Text.Json;
using System.Text.Json.Serialization;
using JalnoNia._Common.Dto;
using JalnoNia.Web.Domain;

namespace JalnoNia.Web.Service.WindowsLicenses;

/// <summary>
/// The Windows licence of a gaming PC, as its last report gave it, kept as a JSON
/// document on the PC's agent. Moments are UTC.
/// </summary>
public sealed record WindowsLicenseRecord
{
    /// <summary>When the report's licence was read.</summary>
    public DateTime ReportedAt { get; init; }

    /// <summary>
    /// Only when true are ExpiresAt and RearmsLeft used, here and in the outlook.
    /// </summary>
    public bool Evaluation { get; init; }

    /// <summary>The product-key channel, as reported. Null when none was reported.</summary>
    public string? Channel { get; init; }

    /// <summary>The licensing status as reported. Null when none was reported.</summary>
    public int? Status { get; init; }

    /// <summary>When the evaluation's grace period ends (<see cref="ReportedAt"/> plus the
    /// remaining grace period). Null outside the evaluation.</summary>
    public DateTime? ExpiresAt { get; init; }

    /// <summary>
    /// Null when none was reported; a null or non-positive count means no rearm is due.
    /// </summary>
    public int? RearmsLeft { get; init; }

    /// <summary>
    /// Null when the agent holds no licence document.
    /// </summary>
    public static WindowsLicenseRecord? Read(Agent agent) =>
        agent.WindowsLicense is { } document
            ? JsonSerializer.Deserialize<WindowsLicenseRecord>(document)
            : null;

    /// <summary>
    /// Replaces the agent's whole document; RearmDue is derived and not stored.
    /// </summary>
    public void WriteTo(Agent agent) =>
        agent.WindowsLicense = JsonSerializer.SerializeToDocument(this);

    /// <summary>
    /// The evaluation is within its last <see cref="WindowsLicenseRearm.Threshold"/>
    /// with rearms left.
    /// </summary>
    [JsonIgnore]
    public bool RearmDue => Evaluation && RearmsLeft > 0
        && ExpiresAt - ReportedAt < WindowsLicenseRearm.Threshold;
}
