namespace JalnoNia.Web.Service.Clients.NetBird.Models;

/// <summary>A setup key as NetBird returns it on creation (the full key is shown only then).</summary>
public class NetBirdSetupKey
{
    /// <summary>
    /// The id that DeleteSetupKeyAsync expects.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
}
