/*
 * Handles UpdateNetBirdIpAddressCommand by loading the rig, listing every NetBird peer and keeping
 * those whose groups include the rig's group. Zero matches select no peer, one match selects that
 * peer, and several select the one with the latest parsed LastSeen. The rig changes only when the
 * selected peer's IP differs from the stored NetBirdIp. Only in that case can a geolocation lookup
 * be sent for the peer's connection IP. A rig id that is not found throws
 * GamingRigNotFoundException.
 */
using System.Globalization;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Clients.NetBird;
using JalnoNia.Web.Service.Clients.NetBird.Models;
using JalnoNia.Web.Service.Commands.IpGeolocation;
using JalnoNia._Common.Exceptions;
using MediatR;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Web.Service.Commands
{
    /// <summary>
    /// Refreshes a gaming rig's NetBird management IP from the NetBird Management API and
    /// persists it. Does nothing when the rig has no NetBirdGroupId. Clears NetBirdIp when no
    /// peer is in the rig's group. When the chosen peer exposes a public ConnectionIp,
    /// also updates the rig's geolocation (Latitude/Longitude).
    /// </summary>
    public class UpdateNetBirdIpAddressCommandHandler : IRequestHandler<UpdateNetBirdIpAddressCommand>
    {
        private IUnitOfWork _unitOfWork;
        private NetBirdClient _netBird;
        private IMediator _mediator;
        private readonly ILogger<UpdateNetBirdIpAddressCommandHandler> _logger;

        public UpdateNetBirdIpAddressCommandHandler(
            IUnitOfWork unitOfWork,
            NetBirdClient netBird,
            IMediator mediator,
            ILogger<UpdateNetBirdIpAddressCommandHandler> logger)
        {
            _unitOfWork = unitOfWork;
            _netBird = netBird;
            _mediator = mediator;
            _logger = logger;
        }

        private GamingRigRepository gamingRigRepository => _unitOfWork.GetRepository<GamingRigRepository>();

        public async Task Handle(UpdateNetBirdIpAddressCommand request, CancellationToken cancellationToken)
        {
            var rig = await gamingRigRepository.FindAsync(request.RigId, false, cancellationToken)
                ?? throw new GamingRigNotFoundException();

            // Without a group id no peer can be matched, so the stored IP is left untouched rather
            // than cleared.
            if (rig.NetBirdGroupId == null)
            {
                _logger.LogWarning("Gaming rig {RigId} has no NetBirdGroupId; cannot update NetBird IP.", rig.Id);
                return;
            }

            // Find every peer in the rig's group. Most rigs run a single NetBird peer, but a group
            // can hold more than one; we tolerate that and fold in the most recently seen peer.
            var peersInGroup = (await _netBird.ListPeersAsync(cancellationToken))
                .Where(p => p.Groups != null && p.Groups.Any(g => g.Id == rig.NetBirdGroupId))
                .ToList();

            NetBirdPeer? peer;
            switch (peersInGroup.Count)
            {
                case 0:
                    // A null peer makes newIp null, so a stored IP is cleared below.
                    peer = null;
                    _logger.LogInformation("No NetBird peers in group {GroupId} for rig {RigId}; clearing NetBirdIp.", rig.NetBirdGroupId, rig.Id);
                    break;
                case 1:
                    peer = peersInGroup[0];
                    break;
                default:
                    // Unparseable LastSeen values sort as DateTime.MinValue, and OrderByDescending
                    // is stable, so among equal times the peer listed first wins. For example,
                    // peers last seen at 10:00 and 10:05 yield the 10:05 peer.
                    peer = peersInGroup.OrderByDescending(p => ParseLastSeen(p.LastSeen)).First();
                    _logger.LogWarning("Multiple NetBird peers ({Count}) in group {GroupId} for rig {RigId}; using most recent peer {PeerId} ({Ip}).",
                        peersInGroup.Count, rig.NetBirdGroupId, rig.Id, peer.Id, peer.Ip);
                    break;
            }

            var newIp = peer?.Ip;

            // String inequality here is ordinal. An unchanged IP skips LastUpdate, geolocation and
            // the save, so a repeated run costs only the peer listing.
            if (rig.NetBirdIp != newIp)
            {
                rig.NetBirdIp = newIp;
                rig.LastUpdate = DateTime.UtcNow;

                // With no peer this is null too, so clearing the IP never triggers a lookup and
                // leaves the old coordinates in place.
                var publicIp = peer?.ConnectionIp;
                if (!string.IsNullOrWhiteSpace(publicIp))
                {
                    var geo = await _mediator.Send(new GetGeoLocationCommand(publicIp), cancellationToken);
                    // A null lookup result keeps the previous coordinates, but the new IP and
                    // LastUpdate are still saved.
                    if (geo is { } location)
                    {
                        rig.Latitude = location.Latitude;
                        rig.Longitude = location.Longitude;
                        _logger.LogInformation(
                            "Updated geolocation for rig {RigId} from public IP {PublicIp} to ({Latitude}, {Longitude}).",
                            rig.Id,
                            publicIp,
                            location.Latitude,
                            location.Longitude);
                    }
                }

                // One save covers the IP, LastUpdate and any new coordinates.
                await _unitOfWork.SaveChangesAsync(cancellationToken);
                _logger.LogInformation("Updated NetBirdIp for rig {RigId} to {Ip}.", rig.Id, newIp ?? "(null)");
            }
        }

        /// <summary>
        /// Parses LastSeen with the invariant culture and adjusts it to UTC. Null, empty or
        /// unparseable text becomes DateTime.MinValue, so such peers rank last when choosing the
        /// most recent.
        /// </summary>
        private static DateTime ParseLastSeen(string? lastSeen)
        {
            return DateTime.TryParse(lastSeen, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var parsed)
                ? parsed
                : DateTime.MinValue;
        }
    }
}
