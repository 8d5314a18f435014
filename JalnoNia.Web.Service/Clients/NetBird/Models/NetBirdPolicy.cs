namespace JalnoNia.Web.Service.Clients.NetBird.Models;

/// <summary>An access policy as NetBird returns it.</summary>
public class NetBirdPolicy
{
    public string Id { get; set; } = string.Empty;
}

/// <summary>A policy to create: its name and rules.</summary>
public class NetBirdPolicyCreateRequest
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to false, so a policy created without setting this is disabled.
    /// </summary>
    public bool Enabled { get; set; }
    public List<NetBirdPolicyRuleRequest> Rules { get; set; } = [];
}

/// <summary>A rule of a policy to create: traffic from the source groups to the destination groups (Protocol null: all).</summary>
public class NetBirdPolicyRuleRequest
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Null is replaced by the client's default protocol when the request is sent.
    /// </summary>
    public string? Protocol { get; set; }
    public bool Bidirectional { get; set; }
    public List<string> Sources { get; set; } = [];
    /// <summary>
    /// Group ids, not names.
    /// </summary>
    public List<string> Destinations { get; set; } = [];
}
