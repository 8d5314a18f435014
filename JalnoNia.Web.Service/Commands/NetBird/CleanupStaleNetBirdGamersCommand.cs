using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Clients.NetBird;

namespace JalnoNia.Web.Service.Commands;

public class CleanupStaleNetBirdGamersCommand : IRequest;

/// <summary>
/// Removes the NetBird setup key and group of gamers who have not been active for <see cref="StaleAfter"/>,
/// and clears them on the gamer; RegisterNetBirdGamerCommand makes new ones when the gamer comes back.
/// A gamer whose key or group NetBird refuses to delete keeps them and is tried again next time.
/// </summary>
public class CleanupStaleNetBirdGamersCommandHandler : IRequestHandler<CleanupStaleNetBirdGamersCommand>
{
    /// <summary>
    /// The repository gets the cutoff now minus 30 days; gamers found by it are cleaned up.
    /// </summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromDays(30);

    private readonly IUnitOfWork _unitOfWork;
    private readonly NetBirdClient _netBird;
    private readonly ILogger<CleanupStaleNetBirdGamersCommandHandler> _logger;

    public CleanupStaleNetBirdGamersCommandHandler(IUnitOfWork unitOfWork, NetBirdClient netBird,
        ILogger<CleanupStaleNetBirdGamersCommandHandler> logger)
    {
        _unitOfWork = unitOfWork;
        _netBird = netBird;
        _logger = logger;
    }

    private GamerRepository gamerRepository => _unitOfWork.GetRepository<GamerRepository>();

    public async Task Handle(CleanupStaleNetBirdGamersCommand request, CancellationToken cancellationToken)
    {
        var staleGamers = await gamerRepository.GetStaleNetBirdGamersAsync(DateTime.UtcNow - StaleAfter, cancellationToken);

        foreach (var gamer in staleGamers)
        {
            try
            {
                // The setup key names the group among its auto groups, so it goes first.
                if (gamer.NetBirdSetupKeyId is not null)
                {
                    // A 404 means the key is already gone, so it is cleared as if the delete had
                    // succeeded.
                    try { await _netBird.DeleteSetupKeyAsync(gamer.NetBirdSetupKeyId, cancellationToken); }
                    catch (NetBirdApiException ex) when (ex.StatusCode == 404) { }

                    // Reached only after a delete or a 404; any other NetBird error skips the
                    // clearing and the group step, so the ids stay for the next run.
                    gamer.NetBirdSetupKeyId = null;
                    gamer.NetBirdSetupKey = null;
                }

                if (gamer.NetBirdGroupId is not null)
                {
                    try { await _netBird.DeleteGroupAsync(gamer.NetBirdGroupId, cancellationToken); }
                    catch (NetBirdApiException ex) when (ex.StatusCode == 404) { }

                    gamer.NetBirdGroupId = null;
                }
            }
            catch (NetBirdApiException ex)
            {
                _logger.LogWarning(ex, "Could not clean up NetBird for stale gamer {GamerId}: {StatusCode} {Body}",
                    gamer.Id, ex.StatusCode, ex.ResponseBody);
            }

            // Saved per gamer, so gamers already handled keep their cleared ids if a later one
            // throws; a gamer whose key went but whose group failed is saved with only the key
            // cleared.
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }

        _logger.LogInformation("NetBird cleanup went through {Count} stale gamers.", staleGamers.Count);
    }
}
