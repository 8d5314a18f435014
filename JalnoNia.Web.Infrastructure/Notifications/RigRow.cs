using JalnoNia.Web.Domain.Enums;
using System.Text.Json.Serialization;

namespace JalnoNia.Web.Infrastructure.Notifications;

/// <summary>
/// Shape of a single entry inside the core API's <c>Rigs</c> array.
/// </summary>
public class RigRow
{
    /// <summary>
    /// Bound by the serializer's naming policy, not an explicit name like RigState; stays null when
    /// the entry lacks it.
    /// </summary>
    public string Id { get; set; }

    /// <summary>Rig lifecycle state.</summary>
    [JsonPropertyName("rig_state")]
    public RigState RigState { get; set; }

    /// <summary>
    /// Nullable, so a missing or null price stays null rather than reading as zero credits per
    /// hour.
    /// </summary>
    public int? CreditPricePerHour { get; set; }

    /// <summary>CPU catalog id.</summary>
    public string CpuType { get; set; }

    /// <summary>Number of CPU cores.</summary>
    public int? CpuCores { get; set; }

    /// <summary>GPU catalog id.</summary>
    public string GpuType { get; set; }

    /// <summary>System RAM in GiB.</summary>
    public int? MemoryGB { get; set; }
}
