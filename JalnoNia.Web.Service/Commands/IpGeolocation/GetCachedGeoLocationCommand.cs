/*
 * Looks up the latitude and longitude for an IP address through a memory cache. On a miss it sends
 * a GetGeoLocationCommand via MediatR and caches only a found location, for the configured number
 * of hours under a "geo:" key. Blank input returns null without touching the cache.
 */
using Microsoft.Extensions.Caching.Memory;
using MediatR;
using Microsoft.Extensions.Options;
using JalnoNia._Common.Options;

namespace JalnoNia.Web.Service.Commands.IpGeolocation;

public record GetCachedGeoLocationCommand(string IpAddress) : IRequest<GeoLocation?>;

public readonly record struct GeoLocation(double Latitude, double Longitude);

public class GetCachedGeoLocationCommandHandler(
    IMemoryCache cache,
    IMediator mediator,
    IOptions<IpGeoLocationOptions> options
) : IRequestHandler<GetCachedGeoLocationCommand, GeoLocation?>
{

    public async Task<GeoLocation?> Handle(GetCachedGeoLocationCommand request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.IpAddress))
        {
            return null;
        }

        var cacheKey = "geo:" + request.IpAddress;
        if (cache.TryGetValue(cacheKey, out GeoLocation cached))
        {
            return cached;
        }

        GeoLocation? result = await mediator.Send(new GetGeoLocationCommand(request.IpAddress), cancellationToken);
        if (result.HasValue)
        {
            // A null result is not cached, so an unresolved address is asked for again on every
            // call.
            cache.Set(cacheKey, result.Value, TimeSpan.FromHours(options.Value.CacheTtlHours));
        }

        return result;
    }
}
