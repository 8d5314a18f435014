namespace JalnoNia.Web.Service.Clients.NetBird.Models;

/// <summary>A NetBird group (also the group entries of a peer).</summary>
public class NetBirdGroup
{
    /// <summary>
    /// Empty rather than null when the JSON carries no id.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string? Name { get; set; }
}
