// Stand-in for the Shelly cloud's control API used by the legacy smart plug reset: POST
// /v2/devices/api/set/switch?auth_key=KEY with {id, on, toggle_after}. It checks the key, knows the devices added to
// it, and switches their relays (turning them back after toggle_after seconds).
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Stubs;

public sealed class ShellyCloudStandIn : IAsyncDisposable
{
    private readonly WebApplication app;
    private readonly ConcurrentDictionary<string, bool> relays = new();

    private ShellyCloudStandIn(WebApplication app, string authKey)
    {
        this.app = app;
        AuthKey = authKey;
    }

    public string AuthKey { get; }

    /// <summary>The base address, http://127.0.0.1:port.</summary>
    public string Url => app.Urls.First();

    /// <summary>The switch commands accepted, in order.</summary>
    public ConcurrentQueue<(string DeviceId, bool On, int? ToggleAfter)> Commands { get; } = new();

    public static async Task<ShellyCloudStandIn> StartAsync(string authKey)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        var standIn = new ShellyCloudStandIn(builder.Build(), authKey);
        standIn.app.MapPost("/v2/devices/api/set/switch", standIn.SetSwitchAsync);
        await standIn.app.StartAsync();
        return standIn;
    }

    /// <summary>A device on the cloud account, its relay on.</summary>
    public void AddDevice(string deviceId) => relays[deviceId] = true;

    /// <summary>The device's relay, or null for a device the cloud does not know.</summary>
    public bool? IsOn(string deviceId) => relays.TryGetValue(deviceId, out var on) ? on : null;

    public async ValueTask DisposeAsync() => await app.DisposeAsync();

    private async Task<IResult> SetSwitchAsync(HttpRequest request)
    {
        if (request.Query["auth_key"] != AuthKey)
            return Results.Json(new { isok = false, errors = new { wrong_auth_key = "Invalid auth_key" } }, statusCode: 401);

        JsonElement body;
        try
        {
            body = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body);
        }
        catch (JsonException)
        {
            return Results.Json(new { isok = false, errors = new { bad_request = "Invalid JSON" } }, statusCode: 400);
        }

        var deviceId = body.TryGetProperty("id", out var id) ? id.ToString() : string.Empty;
        if (!body.TryGetProperty("on", out var on) || on.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return Results.Json(new { isok = false, errors = new { bad_request = "Missing on" } }, statusCode: 400);
        if (!relays.ContainsKey(deviceId))
            return Results.Json(new { isok = false, errors = new { device_not_found = deviceId } }, statusCode: 404);

        int? toggleAfter = body.TryGetProperty("toggle_after", out var toggle) && toggle.TryGetInt32(out var seconds) ? seconds : null;
        relays[deviceId] = on.GetBoolean();
        Commands.Enqueue((deviceId, on.GetBoolean(), toggleAfter));
        if (toggleAfter is { } after)
            _ = Task.Delay(TimeSpan.FromSeconds(after)).ContinueWith(_ => relays[deviceId] = !on.GetBoolean());

        return Results.Json(new { isok = true });
    }
}
