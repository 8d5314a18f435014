using JalnoNia.Web.Domain;
using Microsoft.EntityFrameworkCore;

namespace JalnoNia.Web.Infrastructure.Repositories;

public class EventLogRepository(TorrariaWebDbContext context) : BaseRepository<EventLog>(context)
{
    /// <summary>The latest log of the gaming PC that recorded the listing state a ban replaced.</summary>
    public async Task<EventLog?> GetLatestListingBanAsync(string gamingPCId, CancellationToken token = default)
    {
        var logs = await Context.EventLogs.AsNoTracking()
            .Where(l => l.GamingPCId == gamingPCId)
            .OrderByDescending(l => l.Created)
            .ToListAsync(token);
        return logs.FirstOrDefault(l => l.Metadata.Any(m => m.Key == "previousListingState"));
    }

    /// <summary>The latest log of the gaming PC whose metadata has the given key.</summary>
    public async Task<EventLog?> GetLatestWithMetadataAsync(string gamingPCId, string key, CancellationToken token = default)
    {
        var logs = await Context.EventLogs.AsNoTracking()
            .Where(l => l.GamingPCId == gamingPCId)
            .OrderByDescending(l => l.Created)
            .ToListAsync(token);
        return logs.FirstOrDefault(l => l.Metadata.Any(m => m.Key == key));
    }
}
