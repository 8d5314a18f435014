namespace JalnoNia._Common.Options;

/// <summary>The IP-geolocation API (ipgeolocation.io) the geolocation commands ask, and how long answers are cached.</summary>
public class IpGeoLocationOptions
{
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>
    /// With nothing configured, there are no keys and the base URL is empty.
    /// </summary>
    public string[] ApiKeys { get; set; } = [];

    /// <summary>
    /// Defaults to 24 hours when not configured.
    /// </summary>
    public int CacheTtlHours { get; set; } = 24;
}
