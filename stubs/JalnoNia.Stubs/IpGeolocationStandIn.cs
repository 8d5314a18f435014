// Stand-in for the IP-geolocation API (ipgeolocation.io's GET /ipgeo?apiKey=...&ip=...&fields=...): it answers from
// a small table of address ranges (CIDR -> latitude, longitude) it is given, with the coordinates as strings like the
// real API; an unknown key gets 401, an address in no range 404. Counts the lookups it answered (Lookups), so a test
// can see a cached answer. Started by the tests on a free 127.0.0.1 port.
using System.Globalization;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Stubs;

public sealed class IpGeolocationStandIn : IAsyncDisposable
{
    public record Range(string Cidr, double Latitude, double Longitude);

    private readonly string[] apiKeys;
    private readonly (IPNetwork Network, Range Range)[] table;
    private WebApplication app = null!;
    private int lookups;

    private IpGeolocationStandIn(IEnumerable<string> apiKeys, IEnumerable<Range> ranges)
    {
        this.apiKeys = [.. apiKeys];
        table = [.. ranges.Select(r => (IPNetwork.Parse(r.Cidr), r))];
    }

    /// <summary>The lookup address, like https://api.ipgeolocation.io/ipgeo.</summary>
    public string BaseUrl { get; private set; } = string.Empty;

    /// <summary>How many lookups were answered with a location.</summary>
    public int Lookups => Volatile.Read(ref lookups);

    public static async Task<IpGeolocationStandIn> StartAsync(IEnumerable<string> apiKeys, IEnumerable<Range> ranges)
    {
        var standIn = new IpGeolocationStandIn(apiKeys, ranges);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        standIn.app = builder.Build();
        standIn.app.MapGet("/ipgeo", (string? apiKey, string? ip, string? fields) => standIn.Locate(apiKey, ip, fields));
        await standIn.app.StartAsync();
        standIn.BaseUrl = standIn.app.Urls.First() + "/ipgeo";
        return standIn;
    }

    public ValueTask DisposeAsync() => app.DisposeAsync();

    private IResult Locate(string? apiKey, string? ip, string? fields)
    {
        if (apiKey is null || !apiKeys.Contains(apiKey))
            return Results.Json(new { message = "Provided API key is not valid. Contact technical support for assistance at support@ipgeolocation.io" }, statusCode: 401);
        if (!IPAddress.TryParse(ip, out var address))
            return Results.Json(new { message = $"'{ip}' is not a valid IP address." }, statusCode: 400);

        var entry = table.FirstOrDefault(e => e.Network.Contains(address));
        if (entry.Range is null)
            return Results.Json(new { message = $"Provided IP address '{ip}' doesn't exist in our database." }, statusCode: 404);

        Interlocked.Increment(ref lookups);
        var wanted = (fields ?? "latitude,longitude").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var answer = new Dictionary<string, string> { ["ip"] = address.ToString() };
        if (wanted.Contains("latitude"))
            answer["latitude"] = entry.Range.Latitude.ToString("F5", CultureInfo.InvariantCulture);
        if (wanted.Contains("longitude"))
            answer["longitude"] = entry.Range.Longitude.ToString("F5", CultureInfo.InvariantCulture);
        return Results.Ok(answer);
    }
}
