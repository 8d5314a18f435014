namespace JalnoNia._Common.Options;

/// <summary>Where and how the server reaches NetBird's management API, and the groups every gamer and rig joins.</summary>
public class NetBirdOptions
{
    /// <summary>The management server's address, e.g. https://netbird.example.com (the API lives under /api/).</summary>
    public string BaseAddress { get; set; } = string.Empty;

    /// <summary>Personal access token, sent as "Authorization: Token ...".</summary>
    public string Token { get; set; } = string.Empty;

    /// <summary>
    /// Both group ids default to empty, as do the address and the token above.
    /// </summary>
    public string GamersGroupId { get; set; } = string.Empty;

    public string RigsGroupId { get; set; } = string.Empty;

    /// <summary>When set, the client connects to this host or IP instead of resolving the base address's host.</summary>
    public string? ConnectAddress { get; set; }
}
