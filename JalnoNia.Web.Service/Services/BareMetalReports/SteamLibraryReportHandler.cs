/*
 * Turns an agent's Steam library report into catalogue size updates. It reduces the reported apps
 * to one size per application id, loads the catalogue games with those ids as tracked entities,
 * overwrites the sizes that differ and saves only when something changed. A report with no usable
 * apps returns before any database access.
 */
using JalnoNia._Bus.Model;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Web.Service.Services.BareMetalReports;

/// <summary>
/// Consumes SteamLibraryReportMessage: copies each installed application's on-disk size onto
/// the matching catalogue Game.
/// </summary>
public class SteamLibraryReportHandler : BareMetalReportHandler<SteamLibraryReportMessage> {
    private readonly IUnitOfWork unitOfWork;
    private readonly ILogger<SteamLibraryReportHandler> logger;

    public SteamLibraryReportHandler(IUnitOfWork unitOfWork, ILogger<SteamLibraryReportHandler> logger) {
        this.unitOfWork = unitOfWork;
        this.logger     = logger;
    }


    /// <inheritdoc/>
    protected override async Task HandleAsync(SteamLibraryReportMessage statusMessage, CancellationToken cancellationToken) {
        // Apps that are only partly installed or have zero size are dropped, and a duplicate id
        // keeps its largest size; two entries for one id at 10 and 12 bytes give 12.
        Dictionary<string, long> sizes = statusMessage.Apps
                                                      .Where(app => app.FullyInstalled && app.SizeOnDiskBytes > 0)
                                                      .GroupBy(app => app.AppId)
                                                      .ToDictionary(group => group.Key, group => group.Max(app => app.SizeOnDiskBytes));

        if (sizes.Count == 0) {
            return;
        }

        // Tracking is on so the SizeBytes writes below are picked up by SaveChangesAsync. Ids with
        // no catalogue game are simply absent from the list, so every game returned has a key in
        // sizes.
        List<Domain.Game> games = await unitOfWork.GetRepository<GameRepository>()
                                                  .ListByIdsAsync(sizes.Keys.ToArray(), asNoTracking: false, cancellationToken);
        int changed = 0;
        foreach (Domain.Game game in games.Where(game => game.SizeBytes != sizes[game.Id])) {
            game.SizeBytes = sizes[game.Id];
            changed++;
        }

        if (changed > 0) {
            await unitOfWork.SaveChangesAsync(cancellationToken);
        }

        logger.LogInformation(
            "Steam library of agent {AgentId}: {Apps} apps, {Games} catalogue games, {Changed} sizes updated.",
            statusMessage.AgentId, statusMessage.Apps.Count, games.Count, changed);
    }
}
