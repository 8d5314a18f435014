using JalnoNia.Web.Domain.Enums;

namespace JalnoNia.Web.Domain;

/// <summary>
/// A registered smart plug that can power-cycle a PC (vendor: SHELLY). One per PC — this also
/// holds its per-plug MQTT client password and the verified device identity fields
/// (DeviceId/Model/Firmware).
/// </summary>
public class SmartPlug
{
    /// <summary>PK + FK to GamingPC.Id.</summary>
    public string GamingPCId { get; set; } = null!;

    /// <summary>
    /// Defaults give a new plug vendor SHELLY and state INITIALIZING.
    /// </summary>
    public SmartPlugVendor Vendor { get; set; } = SmartPlugVendor.SHELLY;
    public SmartPlugState State { get; set; } = SmartPlugState.INITIALIZING;
    /// <summary>
    /// Not stamped automatically, unlike GamingRig.State; set it together with State.
    /// </summary>
    public DateTime StateChangedAt { get; set; }

    /// <summary>When the server last successfully reached this plug (null = never).</summary>
    public DateTime? VerifiedAt { get; set; }

    /// <summary>Per-plug MQTT client credential.</summary>
    public string MqttPassword { get; set; } = null!;

    /// <summary>Device identity verified during enrollment (null until verified).</summary>
    public string? DeviceId { get; set; }
    public string? Model { get; set; }
    public string? Firmware { get; set; }
    public string? LegacyCloudId { get; set; }

    /// <summary>
    /// Plain counter; nothing in this class resets it.
    /// </summary>
    public int ConsecutiveResets { get; set; }          // consecutive resets with no recovery since
    public DateTime? LastResetAt { get; set; }

    /// <summary>
    /// When the plug's config was last checked. Null = never checked.
    /// </summary>
    public DateTime? ConfigCheckedAt { get; set; }

    /// <summary>
    /// Which config checks the plug fails (codes from <see cref="SmartPlugConfigIssues"/>).
    /// Empty while the plug passes.
    /// </summary>
    public List<string> ConfigIssues { get; set; } = [];

    public DateTime Created { get; set; }

    /// <summary>
    /// Marked non-null with null!, so it is only usable once loaded or assigned.
    /// </summary>
    public virtual GamingPC GamingPC { get; set; } = null!;
}

/// <summary>
/// String codes for <see cref="SmartPlug.ConfigIssues"/>.
/// </summary>
public static class SmartPlugConfigIssues
{
    /// <summary>
    /// These strings are what ConfigIssues holds; changing a value stops older entries from
    /// matching this constant.
    /// </summary>
    public const string PowerOnStateNotOn = "POWER_ON_STATE";
    /// <summary>
    /// The only non-blocking code. IsBlocking treats every other string, unknown ones included, as
    /// blocking.
    /// </summary>
    public const string MqttControlEnabled = "MQTT_CONTROL";

    /// <summary>
    /// False only for MQTT_CONTROL; every other finding is blocking.
    /// </summary>
    public static bool IsBlocking(string issue) => issue != MqttControlEnabled;

    /// <summary>True when the issue list contains at least one blocking issue.</summary>
    public static bool AnyBlocking(IEnumerable<string> issues) => issues.Any(IsBlocking);

    /// <summary>Plain-language description of a finding; unknown codes are returned as they are.</summary>
    public static string Describe(string issue) => issue switch
    {
        PowerOnStateNotOn => "It stays off when its power comes back after an outage; it has to switch on.",
        MqttControlEnabled => "Its MQTT Control is on; it is best off.",
        _ => issue,
    };
}
