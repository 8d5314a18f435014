namespace JalnoNia.Web.Service.Clients.NetBird.Models;

/// <summary>A peer of the NetBird network: its NetBird IP, the public IP it connects from, and its groups.</summary>
public class NetBirdPeer
{
    public string Id { get; set; } = string.Empty;
    public string? Ip { get; set; }
    public string? ConnectionIp { get; set; }
    public bool Connected { get; set; }
    /// <summary>
    /// Kept as the raw JSON string; it is not parsed into a date here.
    /// </summary>
    public string? LastSeen { get; set; }
    /// <summary>
    /// Null when the answer has no groups field.
    /// </summary>
    public List<NetBirdGroup>? Groups { get; set; }
}
