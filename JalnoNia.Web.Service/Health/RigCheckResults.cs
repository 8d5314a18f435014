using System.Text.Json;
using JalnoNia.Web.Domain;

namespace JalnoNia.Web.Service.Health;

public static class RigCheckResults
{
    /// <summary>
    /// A machine that has been offline for longer than this is shown without a verdict rather than
    /// with an old one.
    /// </summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromHours(4);

    /// <summary>
    /// An online PC is never stale. An offline one becomes stale once OnlineChangedAt is at least 4
    /// hours old, e.g. offline since 08:00 means stale from 12:00.
    /// </summary>
    public static bool IsStale(GamingPC gamingPC)
        => !gamingPC.Agent.Online && gamingPC.Agent.OnlineChangedAt <= DateTime.UtcNow - StaleAfter;

    /// <summary>
    /// Maps each boolean property of the rig's check document to whether that check passes.
    /// </summary>
    public static Dictionary<string, bool> Read(JsonDocument? status)
    {
        // Keys are case-insensitive, so "physicalDisplayAbsent" and "PhysicalDisplayAbsent" are
        // the same check.
        var results = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        // No document yet, or one of some other shape: nothing to read, which leaves every check
        // without a verdict rather than with one read off the wrong place.
        if (status is null || status.RootElement.ValueKind != JsonValueKind.Object)
            return results;

        // Only true/false values count. A check reported as a string, number or null has no
        // verdict.
        foreach (var property in status.RootElement.EnumerateObject())
            if (property.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                results[property.Name] = property.Value.GetBoolean();

        /*
         * A question with no script behind it: the answer is in the same document but under its own
         * name, so it is copied to the key the catalog knows it by.
         */
        if (results.TryGetValue("NoHosterDisplay", out var clear))
            results[HosterCheckCatalog.PhysicalDisplayAbsentKey] = clear;

        return results;
    }

    /// <summary>
    /// The verdict of one check in the gaming PC's check document, or null while it has none.
    /// </summary>
    public static bool? ReadResult(GamingPC gamingPC, string key)
        => Read(gamingPC.Agent.Status).TryGetValue(key, out var passed) ? passed : null;
}
