/*
 * Queries games through the database context: the list methods load each game's GamingPCGames and
 * sort by Ccu, highest first, while the id-based methods filter by a set of ids.
 */
using JalnoNia.Web.Domain;
using Microsoft.EntityFrameworkCore;

namespace JalnoNia.Web.Infrastructure.Repositories;

public class GameRepository(TorrariaWebDbContext context) : BaseRepository<Game>(context)
{
    public override async Task<List<Game>> ListAsync(bool asNoTracking = false, CancellationToken token = default)
    {
        return await Context.Games
            .Include(g => g.GamingPCGames)
            .OrderByDescending(g => g.Ccu)
            .ToListAsync(token);
    }

    /// <summary>
    /// Like ListAsync, but keeps only games whose Available flag is set.
    /// </summary>
    public async Task<List<Game>> ListAvailableAsync(CancellationToken token = default)
    {
        return await Context.Games.Include(g => g.GamingPCGames)
            .Where(g => g.Available)
            .OrderByDescending(g => g.Ccu)
            .ToListAsync(token);
    }

    /// <summary>
    /// Returns only ids of stored games marked unavailable, so ids with no matching game are
    /// omitted.
    /// </summary>
    public async Task<List<string>> ListUnavailableIdsAsync(IEnumerable<string> ids,
        CancellationToken token = default)
    {
        var requested = ids.Distinct().ToArray();

        return await Context.Games
            .Where(g => requested.Contains(g.Id) && !g.Available)
            .Select(g => g.Id)
            .ToListAsync(token);
    }

    /// <summary>
    /// Unlike the list methods, this loads no GamingPCGames and leaves the order unspecified.
    /// </summary>
    public async Task<List<Game>> ListByIdsAsync(string[] ids, bool asNoTracking = false,
        CancellationToken token = default)
    {
        return await Context.Games
            .Where(g => ids.Contains(g.Id))
            .ToListAsync(token);
    }
}
