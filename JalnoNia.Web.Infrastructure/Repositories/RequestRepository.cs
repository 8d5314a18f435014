/*
 * Reads Request rows through the EF Core context inherited from the base repository. Existence
 * checks, counts and latest lookups filter by agent id, request type and a creation cutoff, while
 * the paged list filters by agent only when one is given. Every query except the lookup by message
 * id uses AsNoTracking, so only that method returns an entity the context tracks for later saving.
 */
using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace JalnoNia.Web.Infrastructure.Repositories;

public class RequestRepository(TorrariaWebDbContext context) :
    BaseRepository<Request>(context)
{
    /// <summary>
    /// Returns null when no request carries this message id.
    /// </summary>
    public async Task<Request?> GetRequestByMessageIdAsync(Guid messageId)
    {
        return await Context.Requests.FirstOrDefaultAsync(e => e.MessageId == messageId);
    }

    public async Task<bool> HasPendingRequestAsync(
        string agentId,
        string type,
        DateTime createdSince,
        CancellationToken token = default)
    {
        // Only Pending requests count here; the cutoff is inclusive.
        return await Context.Requests
            .AsNoTracking()
            .AnyAsync(
                e => e.AgentId == agentId &&
                     e.Type == type &&
                     e.State == RequestStatus.Pending &&
                     e.Created >= createdSince,
                token);
    }

    public async Task<bool> HasActiveRequestAsync(
        string agentId,
        string type,
        DateTime createdSince,
        CancellationToken token = default)
    {
        // Unlike the pending check, Processing requests also count as active.
        return await Context.Requests
            .AsNoTracking()
            .AnyAsync(
                e => e.AgentId == agentId &&
                     e.Type == type &&
                     (e.State == RequestStatus.Pending ||
                      e.State == RequestStatus.Processing) &&
                     e.Created >= createdSince,
                token);
    }

    public async Task<int> CountAsync(
        string agentId,
        string[] types,
        DateTime createdSince,
        CancellationToken token = default)
    {
        // Requests in any state are counted; an empty types array matches nothing and yields zero.
        return await Context.Requests
            .AsNoTracking()
            .CountAsync(
                e => e.AgentId == agentId &&
                     types.Contains(e.Type) &&
                     e.Created >= createdSince,
                token);
    }

    public async Task<Request?> GetLatestAsync(
        string agentId,
        string[] types,
        CancellationToken token = default)
    {
        // Newest by Created wins; null when the agent has no request of these types.
        return await Context.Requests
            .AsNoTracking()
            .Where(e => e.AgentId == agentId && types.Contains(e.Type))
            .OrderByDescending(e => e.Created)
            .FirstOrDefaultAsync(token);
    }

    public async Task<(List<Request> items, int totalCount)> GetListAsync(
        int page,
        int pageSize,
        string? agentId,
        CancellationToken token = default)
    {
        IQueryable<Request> query = Context.Requests.AsNoTracking();

        // A null, empty or whitespace agentId leaves the list unfiltered.
        if (!string.IsNullOrWhiteSpace(agentId))
        {
            query = query.Where(e => e.AgentId == agentId);
        }

        // Page is zero-based: page 2 with pageSize 20 skips 40 rows and returns rows 41 to 60.
        var asyncRequest = await query
            .OrderByDescending(o => o.LastUpdate)
            .Skip(page * pageSize)
            .Take(pageSize)
            .ToListAsync(token);

        // Counts the filtered query without Skip and Take, giving the total across all pages.
        var requestCount = await query.CountAsync(token);

        return (asyncRequest, requestCount);
    }
}
