using System.Net.Http.Json;
using JalnoNia._Common.Options;
using JalnoNia.Web.Domain;
using Microsoft.Extensions.Options;

namespace JalnoNia.Web.Service.SmartPlugs.Legacy;

/// <summary>
/// Resets a plug that is known only to the Shelly cloud (its <see cref="SmartPlug.LegacyCloudId"/>): the cloud's HTTP
/// switch call, as ShellyResetCommand makes it.
/// </summary>
public class LegacyShellyCloudReset(
    IOptions<ShellyOptions> shellyOptions,
    IHttpClientFactory httpClientFactory,
    ILogger<LegacyShellyCloudReset> logger)
{
    public async Task<SmartPlugCommandResult> ResetAsync(SmartPlug plug, TimeSpan offFor, CancellationToken cancellationToken)
    {
        var options = shellyOptions.Value;
        if (string.IsNullOrWhiteSpace(options.Server) || string.IsNullOrWhiteSpace(options.AuthKey))
            return SmartPlugCommandResult.Failure("The Shelly cloud is not configured on this server.");

        var url = $"{options.Server}/v2/devices/api/set/switch?auth_key={options.AuthKey}";
        var payload = new { id = plug.LegacyCloudId, on = false, toggle_after = (int)offFor.TotalSeconds };

        using var httpClient = httpClientFactory.CreateClient();
        try
        {
            using var response = await httpClient.PostAsJsonAsync(url, payload, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                logger.LogInformation("Shelly cloud reset sent for GamingPC {GamingPCId}", plug.GamingPCId);
                return SmartPlugCommandResult.Success;
            }

            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            return SmartPlugCommandResult.Failure($"The Shelly cloud refused the reset ({(int)response.StatusCode}): {body}");
        }
        catch (HttpRequestException exception)
        {
            return SmartPlugCommandResult.Failure("The Shelly cloud could not be reached: " + exception.Message);
        }
    }
}
