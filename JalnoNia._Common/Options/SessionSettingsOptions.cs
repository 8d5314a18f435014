namespace JalnoNia._Common.Options;

/// <summary>
/// Defaults: no free minutes, and at most 720 minutes (12 hours) per session.
/// </summary>
public class SessionSettingsOptions
{
    /// <summary>Minutes of every session the gamer doesn't pay for.</summary>
    public int FreeMinutes { get; set; }

    /// <summary>The longest a session may last, in minutes.</summary>
    public decimal MaximumSessionLength { get; set; } = 720;
}
