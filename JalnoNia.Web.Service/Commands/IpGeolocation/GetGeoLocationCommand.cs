/*
 * Turns an IP address into latitude and longitude by calling ipgeolocation.io through a MediatR
 * handler. The handler checks the input and the configured keys, picks a key at random and sends a
 * GET request. It then parses the coordinates from the JSON body. When the input, the response or
 * the parsing fails, it logs the problem and returns null.
 */
namespace JalnoNia.Web.Service.Commands.IpGeolocation;

using System.Globalization;
using System.Text;
using System.Text.Json;
using JalnoNia._Common.Options;
using MediatR;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

public record GetGeoLocationCommand : IRequest<GeoLocation?>
{
  public string IpAddress { get; init; }

  public GetGeoLocationCommand(string IpAddress)
  {
    this.IpAddress = IpAddress;
  }
}

public class GetGeoLocationCommandHandler : IRequestHandler<GetGeoLocationCommand, GeoLocation?>
{
  private readonly IHttpClientFactory httpClientFactory;
  private readonly ILogger<GetGeoLocationCommandHandler> logger;
  private readonly IpGeoLocationOptions options;

  public GetGeoLocationCommandHandler(
    IHttpClientFactory httpClientFactory,
    IOptions<IpGeoLocationOptions> options,
    ILogger<GetGeoLocationCommandHandler> logger)
  {
    this.httpClientFactory = httpClientFactory;
    this.logger = logger;
    this.options = options.Value;
  }

  public async Task<GeoLocation?> Handle(GetGeoLocationCommand request, CancellationToken cancellationToken)
  {
    var ipAddress = request.IpAddress;

    if (string.IsNullOrWhiteSpace(ipAddress))
    {
      this.logger.LogWarning("Cannot resolve geolocation: IP address was not provided.");
      return null;
    }

    // With an empty key array, Next(0) returns 0 and indexing the array would throw outside the
    // try block, so this case returns early.
    if (this.options.ApiKeys.Length == 0)
    {
      this.logger.LogWarning(
        "Cannot resolve geolocation for {Ip}: no ipgeolocation.io API keys configured.",
        ipAddress);
      return null;
    }

    // Picks a key at random on each call. For example, with three keys Next(3) yields 0, 1 or 2,
    // which spreads requests across the keys.
    var apiKey = this.options.ApiKeys[Random.Shared.Next(this.options.ApiKeys.Length)];
    // The IP is escaped so that characters such as the colons in IPv6 addresses don't break the
    // query string. Only the two coordinate fields are requested.
    var url = $"{this.options.BaseUrl}?apiKey={apiKey}&ip={Uri.EscapeDataString(ipAddress)}&fields=latitude,longitude";

    var httpClient = this.httpClientFactory.CreateClient();

    try
    {
      var response = await httpClient.GetAsync(url, cancellationToken);
      // The body is read before the status check so that a failed response can be logged with its
      // content.
      var body = await response.Content.ReadAsStringAsync(cancellationToken);

      if (!response.IsSuccessStatusCode)
      {
        this.logger.LogError(
          "ipgeolocation.io returned {StatusCode} for {Ip}: {Body}",
          response.StatusCode,
          ipAddress,
          body);
        return null;
      }

      // A body that isn't valid JSON throws here, and the catch below turns that into null.
      using var document = JsonDocument.Parse(body);
      var root = document.RootElement;

      // The checks short-circuit, so a missing latitude skips the rest and a bad value in either
      // field fails the whole lookup.
      if (!root.TryGetProperty("latitude", out var latitudeElement) ||
          !root.TryGetProperty("longitude", out var longitudeElement) ||
          !TryParseCoordinate(latitudeElement, out var latitude) ||
          !TryParseCoordinate(longitudeElement, out var longitude))
      {
        this.logger.LogError("ipgeolocation.io response for {Ip} did not contain valid coordinates: {Body}", ipAddress, body);
        return null;
      }

      return new GeoLocation(latitude, longitude);
    }
    catch (Exception ex)
    {
      this.logger.LogError(ex, "Failed to resolve geolocation for {Ip}.", ipAddress);
      return null;
    }
    finally
    {
      httpClient.Dispose();
    }
  }

  /// <summary>
  /// Accepts a JSON number or a numeric string such as "51.5", parsed with the invariant culture. A
  /// JSON null gives false, while an object, array or boolean makes GetString throw, which Handle
  /// catches and turns into null.
  /// </summary>
  private static bool TryParseCoordinate(JsonElement element, out double value)
  {
    if (element.ValueKind == JsonValueKind.Number)
    {
      value = element.GetDouble();
      return true;
    }

    return double.TryParse(element.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
  }
}
