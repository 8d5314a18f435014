/*
 * Reads and updates gamer data through the EF Core context. It covers paged, filtered listing,
 * lookups by external id or email, credit transaction history and open-session lookup. Listing and
 * id lookup skip change tracking, while the other queries return tracked entities. AddCreditAsync
 * writes the balance straight to the database and then aligns the tracked gamer with it.
 * GetForUpdateAsync locks the gamer row and fails at once if another transaction already holds
 * that lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalnoNia._Common.Enums;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace JalnoNia.Web.Infrastructure.Repositories;

public class GamerRepository : BaseRepository<Gamer>
{
    public GamerRepository(TorrariaWebDbContext context) : base(context) { }

    /// <summary>
    /// The page number is zero-based: page 2 with pageSize 20 skips 40 rows.
    /// </summary>
    public async Task<(List<Gamer>, int)> GetListAsync(
        int page, int pageSize,
        GamerSort gamerSort,
        string search = null,
        bool bannedOnly = false,
        bool activeOnly = false,
        CancellationToken cancellationToken = default)
    {
        var query = Context.Gamers.AsNoTracking();

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The search text is trimmed, its wildcards are escaped and it is wrapped in %, so
            // "a_b" matches a literal "a_b" anywhere in the value. ILike makes the match
            // case-insensitive. A row matches on email, on nickname (skipped when null) or on id.
            var pattern = $"%{EscapeLikePattern(search.Trim())}%";
            query = query.Where(g =>
                EF.Functions.ILike(g.Email, pattern) ||
                (g.Nickname != null && EF.Functions.ILike(g.Nickname, pattern)) ||
                EF.Functions.ILike(g.Id, pattern));
        }

        if (bannedOnly)
            query = query.Where(g => g.IsBanned);

        // Here "active" means the gamer has positive credit or at least one gaming session.
        if (activeOnly)
            query = query.Where(g => g.Credit > 0 || g.GamingSessions.Any());

        // The count runs before sorting and paging, so it is the total number of filtered matches,
        // not the size of the page.
        var totalCount = await query.CountAsync(cancellationToken);

        // Any other sort value leaves the query unordered, so the rows that land on each page are
        // not guaranteed to be stable between calls.
        query = gamerSort switch
        {
            GamerSort.email => query.OrderBy(x => x.Email),
            GamerSort.lastUpdate => query.OrderByDescending(x => x.LastUpdate),
            _ => query
        };

        var list = await query
            .Skip(page * pageSize)
            .Take(pageSize)
            .ToListAsync(cancellationToken);

        return (list, totalCount);
    }

    /// <summary>
    /// Backslash is escaped first because otherwise the backslashes added for % and _ would be
    /// doubled. For example, "50%_" becomes "50\%\_".
    /// </summary>
    private static string EscapeLikePattern(string value)
    {
        return value
            .Replace("\\", "\\\\")
            .Replace("%", "\\%")
            .Replace("_", "\\_");
    }

    /// <summary>
    /// Take(1) inside Include loads at most one session, which is enough to tell whether the gamer
    /// has any.
    /// </summary>
    public Task<Gamer> GetGamerByFirebaseIdAsync(string firebaseId, CancellationToken cancellationToken = default)
    {
        return Context.Gamers
            .Include(x => x.GamingSessions.Take(1))
            .FirstOrDefaultAsync(x => x.FirebaseId == firebaseId, cancellationToken);
    }

    public Task<string> FindIdByFirebaseIdAsync(string firebaseId, CancellationToken cancellationToken = default)
    {
        return Context.Gamers
            .AsNoTracking()
            .Where(x => x.FirebaseId == firebaseId)
            .Select(x => x.Id)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Both sides are lowered, so the match ignores case. If two rows differ only by case,
    /// whichever row comes back first is returned.
    /// </summary>
    public Task<Gamer> GetGamerByEmailAsync(string email, CancellationToken cancellationToken = default)
    {
        return Context.Gamers
            .Include(x => x.GamingSessions.Take(1))
            .FirstOrDefaultAsync(x => x.Email.ToLower() == email.ToLower(), cancellationToken);
    }

    public Task<List<CreditTransaction>> GetCreditTransactionsAsync(string gamerId, int page, int pageSize, CancellationToken cancellationToken = default)
    {
        return Context.CreditTransactions
            .Where(x => x.GamerId.Equals(gamerId))
            .OrderByDescending(o => o.Created)
            .Skip(page * pageSize)
            .Take(pageSize)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// This only stages the insert; nothing reaches the database until the context is saved.
    /// </summary>
    public async Task<CreditTransaction> CreditTransactionAddAsync(CreditTransaction creditTransaction, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(creditTransaction);
        return (await Context.CreditTransactions.AddAsync(creditTransaction, cancellationToken)).Entity;
    }

    public Task<bool> HasCreditTransaction(string gamerId, CancellationToken cancellationToken = default)
    {
        return Context.CreditTransactions.AnyAsync(x => x.GamerId.Equals(gamerId), cancellationToken);
    }

    public Task<Gamer> GetGamerWithSessions(string gamerId, CancellationToken cancellationToken = default)
    {
        return Context.Gamers
            .Include(g => g.GamingSessions)
            .Include(g => g.CreditTransactions)
            .FirstOrDefaultAsync(x => x.Id.Equals(gamerId), cancellationToken);
    }

    /// <summary>
    /// A session counts as open in any state other than TERMINATED.
    /// </summary>
    public Task<GamingSession> GetOpenGamingSessionAsync(string gamerId, CancellationToken cancellationToken = default)
    {
        return Context.GamingSessions
            .Include(gs => gs.GamingPC)
            .FirstOrDefaultAsync(x => x.GamerId.Equals(gamerId) &&
                                      x.State != GamingSessionState.TERMINATED, cancellationToken);
    }
    
    /// <summary>
    /// Returns gamers not updated since the threshold that still hold NetBird credentials
    /// (a setup key or a group).
    /// </summary>
    public Task<List<Gamer>> GetStaleNetBirdGamersAsync(DateTime threshold, CancellationToken cancellationToken = default)
    {
        return Context.Gamers
            .Where(g => 
                g.LastUpdate < threshold && 
                (g.NetBirdSetupKeyId != null || g.NetBirdGroupId != null))
            .ToListAsync(cancellationToken);
    }
    
    public async Task AddCreditAsync(Gamer gamer, decimal amount, CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;

        // The increment runs in SQL as Credit = Credit + amount, so concurrent additions are not
        // lost. It executes immediately and bypasses change tracking.
        await Context.Gamers
            .Where(g => g.Id == gamer.Id)
            .ExecuteUpdateAsync(s => s
                    .SetProperty(g => g.Credit, g => g.Credit + amount)
                    .SetProperty(g => g.LastUpdate, now),
                cancellationToken);

        // The tracked gamer still holds the old credit. Setting both current and original to the
        // new value keeps a later save from writing Credit again. For example, with a tracked
        // credit of 10 and an amount of 5, the database and the entity both end up at 15.
        var entry = Context.Entry(gamer);
        var prop = entry.Property(g => g.Credit);
        prop.CurrentValue += amount;
        prop.OriginalValue = prop.CurrentValue;
    }
    
    public Task<Gamer> GetForUpdateAsync(string id, CancellationToken cancellationToken = default)
    {
        // With NOWAIT, PostgreSQL raises an error at once if the row is already locked instead of
        // waiting. The lock lasts until the surrounding transaction ends.
        var parameters = new NpgsqlParameter("@id", NpgsqlTypes.NpgsqlDbType.Varchar){ Value = id,};
        
        return GetFromSqlAsync("SELECT * FROM gamers where id = @id FOR UPDATE NOWAIT", parameters)
            .FirstOrDefaultAsync(cancellationToken);
    }
}
