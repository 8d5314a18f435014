namespace JalnoNia.Web.Service.SmartPlugs;

/// <summary>
/// The broker account of a gaming PC's smart plug. The username is also the plug's topic prefix, so it holds no
/// topic separator.
/// </summary>
public static class SmartPlugAccount
{
    private const string Prefix = "plug-";

    public static string Username(string gamingPCId) => Prefix + gamingPCId;

    /// <summary>The gaming PC a plug's username belongs to, or null for a username that is no plug's.</summary>
    public static string? GamingPCId(string username) =>
        username.StartsWith(Prefix, StringComparison.Ordinal) && username.Length > Prefix.Length ? username[Prefix.Length..] : null;
}
