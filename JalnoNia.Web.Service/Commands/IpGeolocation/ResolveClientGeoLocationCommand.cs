/*
 * Finds a client's coordinates, first from the public IP seen on the HTTP request and, if that
 * fails, from the connection IP of a NetBird peer in the gamer's group. Each lookup goes through
 * GetCachedGeoLocationCommand via MediatR. The result records which IP succeeded and whether it
 * came from "http" or "netbird". When both lookups fail, the handler logs a warning and returns
 * null.
 */
namespace JalnoNia.Web.Service.Commands.IpGeolocation;

using System.Globalization;
using MediatR;
using Microsoft.Extensions.Logging;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Service.Clients.NetBird;
using JalnoNia.Web.Service.Clients.NetBird.Models;

public record ClientGeoLocation(double Latitude, double Longitude, string PublicIp, string Source);

public record ResolveClientGeoLocationCommand : IRequest<ClientGeoLocation>
{
  public string? FirebaseUserId { get; init; }
  public string? HttpPublicIp { get; init; }

  public ResolveClientGeoLocationCommand(string? FirebaseUserId, string? HttpPublicIp)
  {
    this.FirebaseUserId = FirebaseUserId;
    this.HttpPublicIp = HttpPublicIp;
  }
}

public class ResolveClientGeoLocationCommandHandler : IRequestHandler<ResolveClientGeoLocationCommand, ClientGeoLocation>
{
  private IUnitOfWork unitOfWork;
  private NetBirdClient netBird;
  private IMediator mediator;
  private ILogger<ResolveClientGeoLocationCommandHandler> logger;

  public ResolveClientGeoLocationCommandHandler(
    IUnitOfWork unitOfWork,
    NetBirdClient netBird,
    IMediator mediator,
    ILogger<ResolveClientGeoLocationCommandHandler> logger)
  {
    this.unitOfWork = unitOfWork;
    this.netBird = netBird;
    this.mediator = mediator;
    this.logger = logger;
  }

  /// <summary>
  /// The repository is fetched from the unit of work on each access instead of being stored in a
  /// field.
  /// </summary>
  private Infrastructure.Repositories.GamerRepository gamerRepository => this.unitOfWork.GetRepository<Infrastructure.Repositories.GamerRepository>();

  public async Task<ClientGeoLocation> Handle(ResolveClientGeoLocationCommand request, CancellationToken cancellationToken)
  {
    // The HTTP IP is tried first. The NetBird path needs a database read and a full peer listing,
    // so it runs only when the HTTP IP is blank or yields no location.
    if (!string.IsNullOrWhiteSpace(request.HttpPublicIp))
    {
      var geo = await this.mediator.Send(new GetCachedGeoLocationCommand(request.HttpPublicIp), cancellationToken);

      if (geo != null)
        return new ClientGeoLocation(geo.Value.Latitude, geo.Value.Longitude, request.HttpPublicIp, "http");
    }

    var netBirdPublicIp = await this.ResolveGamerNetBirdPublicIpAsync(request.FirebaseUserId, cancellationToken);

    if (netBirdPublicIp != null)
    {
      var geo = await this.mediator.Send(new GetCachedGeoLocationCommand(netBirdPublicIp), cancellationToken);

      if (geo != null)
        return new ClientGeoLocation(geo.Value.Latitude, geo.Value.Longitude, netBirdPublicIp, "netbird");
    }

    this.logger.LogWarning(
      "Could not resolve client geolocation (httpIp={HttpIp}, firebaseUserId={User}).",
      request.HttpPublicIp ?? "(none)",
      request.FirebaseUserId ?? "(none)");

    // Callers get null when neither IP could be geolocated, so they must check for it.
    return null;
  }

  /// <summary>
  /// Returns null for a blank user id, an unknown gamer, a gamer without a NetBird group, or no
  /// matching peer. Otherwise it returns the best-ranked peer's ConnectionIp.
  /// </summary>
  private async Task<string?> ResolveGamerNetBirdPublicIpAsync(string? firebaseUserId, CancellationToken ct)
  {
    if (string.IsNullOrWhiteSpace(firebaseUserId))
      return null;

    var gamer = await this.gamerRepository.GetGamerByFirebaseIdAsync(firebaseUserId, ct);

    if (gamer?.NetBirdGroupId == null)
      return null;

    // All peers are listed, and group membership is filtered locally.
    var peers = await this.netBird.ListPeersAsync(ct);

    // Of the peers in the gamer's group that have a connection IP, connected ones rank first, then
    // the most recently seen. For example, a connected peer last seen yesterday beats a
    // disconnected one seen a minute ago.
    var candidate = peers
      .Where(p =>
        !string.IsNullOrWhiteSpace(p.ConnectionIp)
        && p.Groups != null
        && p.Groups.Any(g => g.Id == gamer.NetBirdGroupId))
      .OrderByDescending(p => p.Connected)
      .ThenByDescending(p => ParseLastSeen(p.LastSeen))
      .FirstOrDefault();

    return candidate?.ConnectionIp;
  }

  /// <summary>
  /// An unparseable or null timestamp becomes DateTime.MinValue, so that peer sorts last instead of
  /// throwing. AdjustToUniversal converts offsets to UTC so that times from different zones compare
  /// correctly.
  /// </summary>
  private static DateTime ParseLastSeen(string lastSeen)
  {
    return DateTime.TryParse(lastSeen, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var parsed)
      ? parsed
      : DateTime.MinValue;
  }
}
