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

/// <summary>
/// Locking reads here use raw SQL with FOR UPDATE NOWAIT. PostgreSQL raises an error at once
/// instead of waiting when another transaction holds the row lock. The lock lasts until the
/// caller's transaction ends, or only for the statement when no transaction is open.
/// </summary>
public class GamingSessionRepository(TorrariaWebDbContext context) : BaseRepository<GamingSession>(context)
{
    /// <summary>Termination reasons that indicate a problem worth an SRE's attention (client crashes).</summary>
    private static readonly TerminationReason[] IncidentTerminationReasons =
    [
        TerminationReason.SMART_PLUG_AGENT_NOT_RESPONDING, TerminationReason.SMART_PLUG_RIG_STUCK_IN_SESSION,
        TerminationReason.SMART_PLUG_RIG_STUCK_STOPPING, TerminationReason.RIG_RESTARTED
    ];

    /// <summary>
    /// Loads Gamer, GamingRig and GamingPC with the session. Returns null when no row has this id.
    /// The result is tracked unless asNoTracking is set.
    /// </summary>
    public override Task<GamingSession> FindAsync(string id, bool asNoTracking = false,
        CancellationToken token = default)
    {
        IQueryable<GamingSession> query = Context.GamingSessions
            .Include(i => i.Gamer)
            .Include(i => i.GamingRig)
            .Include(i => i.GamingPC);
        if (asNoTracking)
        {
            query = query.AsNoTracking();
        }

        return query.FirstOrDefaultAsync(i => i.Id == id, token);
    }

    public async Task<(List<GamingSession> Items, int Total)> GetListAsync(int page, int pageSize, GamingSessionSort sort,
        string gamerId, string gamingPCId, bool includeTerminated = false, bool incidentsOnly = false,
        CancellationToken token = default)
    {
        var query = Context.GamingSessions
            .Include(i => i.Gamer)
            .Include(i => i.GamingPC)
            .AsNoTracking();

        if (!includeTerminated)
        {
            query = query.Where(i => i.State != GamingSessionState.TERMINATED);
        }

        if (!string.IsNullOrWhiteSpace(gamerId))
        {
            query = query.Where(w => w.GamerId == gamerId);
        }

        if (!string.IsNullOrWhiteSpace(gamingPCId))
        {
            query = query.Where(w => w.GamingPCId == gamingPCId);
        }

        if (incidentsOnly)
        {
            // Sessions that were never started, are still open and were created more than 30 days
            // ago are dropped. This keeps abandoned rows out of the incident list.
            var recentSince = DateTime.UtcNow.AddDays(-30);
            // Any other open session is kept. A terminated one is kept only if it has a Terminated
            // time and either ended for an incident reason, or was a paid, started, unpenalised
            // session ended by the user.
            query = query.Where(w =>
                !(w.Started == null && w.State != GamingSessionState.TERMINATED && w.Created < recentSince) &&
                (w.State != GamingSessionState.TERMINATED ||
                 (w.Terminated != null &&
                  (IncidentTerminationReasons.Contains(w.TerminationReason) ||
                   (w.PaidMinutes > 0 && w.Started != null && w.StartupPenalty == null &&
                    w.TerminationReason == TerminationReason.TERMINATED_BY_USER)))));
        }

        // Counted before ordering and paging, so Total covers every matching row rather than just
        // the page.
        var total = await query.CountAsync(token);
        query = sort switch
        {
            GamingSessionSort.created => query.OrderByDescending(x => x.Created),
            GamingSessionSort.paidMinutes => query.OrderByDescending(x => x.PaidMinutes),
            GamingSessionSort.creditSpent => query.OrderByDescending(x => x.CreditSpent),
            _ => query.OrderByDescending(x => x.LastUpdate)
        };

        // page is zero-based: page 2 with pageSize 20 skips 40 rows and returns rows 41–60.
        var items = await query.Skip(page * pageSize).Take(pageSize).ToListAsync(token);
        return (items, total);
    }

    /// <summary>
    /// Paginated sessions for a Hoster: restricted to the Hoster's own GamingPCs, no incidents filter.
    /// </summary>
    public async Task<(List<GamingSession> Items, int Total)> GetListForHosterAsync(string hosterId, int page, int pageSize,
        GamingSessionSort sort, string gamingPCId, bool includeTerminated = false, CancellationToken token = default)
    {
        // The filter goes through the GamingPC navigation. A session with no GamingPC, or one on
        // another Hoster's PC, never matches.
        var query = Context.GamingSessions
            .Include(i => i.Gamer)
            .Include(i => i.GamingPC)
            .AsNoTracking()
            .Where(w => w.GamingPC.HosterId == hosterId);

        if (!includeTerminated)
        {
            query = query.Where(i => i.State != GamingSessionState.TERMINATED); // "En curso", never terminated
        }

        if (!string.IsNullOrWhiteSpace(gamingPCId))
        {
            query = query.Where(w => w.GamingPCId == gamingPCId);
        }

        var total = await query.CountAsync(token);
        query = sort switch
        {
            GamingSessionSort.created => query.OrderByDescending(x => x.Created),
            GamingSessionSort.paidMinutes => query.OrderByDescending(x => x.PaidMinutes),
            GamingSessionSort.creditSpent => query.OrderByDescending(x => x.CreditSpent),
            _ => query.OrderByDescending(x => x.LastUpdate)
        };

        var items = await query.Skip(page * pageSize).Take(pageSize).ToListAsync(token);

        return (items, total);
    }

    /// <summary>
    /// Single session for a Hoster; only if it belongs to one of the Hoster's GamingPCs.
    /// </summary>
    public Task<GamingSession> FindForHosterAsync(string id, string hosterId, CancellationToken token = default)
    {
        // Returns null both when the id is unknown and when the session runs on another Hoster's
        // PC. The caller cannot tell these apart.
        return Context.GamingSessions
            .Include(i => i.GamingPC)
            .AsNoTracking()
            .FirstOrDefaultAsync(i => i.Id == id && i.GamingPC.HosterId == hosterId, token);
    }

    /// <summary>
    /// Per-GamingPC play statistics, keyed by GamingPCId. "Recent" = sessions started within the window.
    /// </summary>
    public Task<Dictionary<string, PlayStats>> GetPlayStatsByGamingPCAsync(DateTime recentSince,
        CancellationToken token = default) =>
        AggregatePlayStatsAsync(PlayedSessions().Where(s => s.GamingPCId != null).GroupBy(s => s.GamingPCId), recentSince, token);

    /// <summary>
    /// Per-Hoster play statistics (sessions that ran on ANY of the Hoster's GamingPCs), keyed by HosterId. Sessions whose
    /// GamingPC has no Hoster are excluded.
    /// </summary>
    public Task<Dictionary<string, PlayStats>> GetPlayStatsByHosterAsync(DateTime recentSince,
        CancellationToken token = default) =>
        AggregatePlayStatsAsync(PlayedSessions().Where(s => s.GamingPC.HosterId != null).GroupBy(s => s.GamingPC.HosterId), recentSince, token);

    /// <summary>Sessions actually started, across any state — the raw rows behind the play stats.</summary>
    private IQueryable<GamingSession> PlayedSessions() =>
        Context.GamingSessions.AsNoTracking().Where(s => s.Started != null);

    /// <summary>
    /// Aggregates the given (already grouped) sessions into a play-stats dictionary keyed by <typeparamref name="TKey"/>.
    /// "Recent" = sessions started since <paramref name="recentSince"/>.
    /// </summary>
    private static async Task<Dictionary<TKey, PlayStats>> AggregatePlayStatsAsync<TKey>(IQueryable<IGrouping<TKey, GamingSession>> groups,
        DateTime recentSince, CancellationToken token)
    {
        // Minutes are summed as long so totals across many sessions do not overflow int. A session
        // started before recentSince adds 0 to both recent sums.
        var rows = await groups.Select(g => new
        {
            Key = g.Key,
            Sessions = g.Count(),
            PlayedMinutes = g.Sum(s => s.PaidMinutes + (long) s.FreeMinutes),
            RecentPlayedMinutes = g.Sum(s => s.Started >= recentSince ? s.PaidMinutes + (long) s.FreeMinutes : 0L),
            RecentPriceMinutes = g.Sum(s => s.Started >= recentSince ? s.CreditPricePerHour * (long) (s.PaidMinutes + s.FreeMinutes) : 0L)
        }).ToListAsync(token);

        // Keys are unique because the rows come from GROUP BY. A key with no started sessions is
        // absent rather than mapped to zero stats.
        return rows.ToDictionary(r => r.Key,
            r => new PlayStats(r.Sessions, r.PlayedMinutes, r.RecentPlayedMinutes, r.RecentPriceMinutes));
    }

    public Task<DateTime?> GetLastTerminatedAsync(string gamingPCId, CancellationToken token = default)
    {
        // Max over the nullable Terminated column gives null when the PC has no sessions or none
        // has terminated.
        return Context.GamingSessions.Where(w => w.GamingPCId == gamingPCId).MaxAsync(m => m.Terminated, token);
    }

    /// <summary>
    /// "Over" sessions (Maintaining): those in state Over (Maintaining), ordered by their scheduled NextCheck moment.
    /// </summary>
    public Task<List<GamingSession>> GetForCheckAsync(CancellationToken token = default)
    {
        // Every session that is not TERMINATED is returned, earliest NextCheck first. They are
        // untracked, with GamingPC loaded.
        return Context.GamingSessions
            .Include(i => i.GamingPC)
            .Where(w => w.State != GamingSessionState.TERMINATED)
            .OrderBy(o => o.NextCheck)
            .AsNoTracking()
            .ToListAsync(token);
    }

    public async Task<List<GamingSession>> GetGamingSessionsByGamerIdAsync(string gamerId, int page, int pageSize,
        bool asNoTracking = false, bool includeActive = false, CancellationToken token = default)
    {
        // Sorting is newest first; page is zero-based and no total is returned.
        IQueryable<GamingSession> records = Context.GamingSessions
            .Include(i => i.Gamer)
            .Include(i => i.GamingPC)
            .Where(x => x.GamerId == gamerId)
            .OrderByDescending(x => x.Created);

        // By default only finished sessions are listed; includeActive adds open ones.
        if (!includeActive)
        {
            records = records.Where(i => i.State == GamingSessionState.TERMINATED).AsQueryable();
        }
        
        if (asNoTracking)
        {
            records = records.AsNoTracking().AsQueryable();
        }
        
        return await records.Skip(page * pageSize).Take(pageSize).ToListAsync(token);
    }

    public async Task<GamingSession> GetForUpdateAsync(string id, CancellationToken token = default)
    {
        var gamingSession = new NpgsqlParameter("@id", NpgsqlTypes.NpgsqlDbType.Varchar) {Value = id};
        return await GetFromSqlAsync("SELECT * FROM gaming_sessions where id = @id FOR UPDATE NOWAIT",
            gamingSession).FirstOrDefaultAsync(token);
    }

    /// <summary>
    /// Returns the current state of a session or null when the session doesn't exist. This is meant to be called ON
    /// READ_COMMITTED (which is the standard level) as it uses a locking read, which doesn't create a snapshot. If it is
    /// called on a higher isolation level, concurrency exceptions may be raised.
    /// </summary>
    /// <returns>A task to be awaited for</returns>
    public async Task<GamingSessionState?> GetCurrentStateForUpdateAsync(string id, CancellationToken token = default)
    {
        // Only the state is needed, so the row is not attached to the context. The FOR UPDATE lock
        // is still taken.
        var gamingSession = new NpgsqlParameter("@id", NpgsqlTypes.NpgsqlDbType.Varchar) { Value = id };
        var record = await GetFromSqlAsync("SELECT * FROM gaming_sessions where id = @id FOR UPDATE NOWAIT",
            gamingSession).AsNoTracking().FirstOrDefaultAsync(token);

        return record?.State;
    }
    
    public async Task<GamingSession> GetForUpdateByGamingPCIdAsync(string gamingPCId,
        CancellationToken token = default)
    {
        var gamingSession = new NpgsqlParameter("@gamingPCId", NpgsqlTypes.NpgsqlDbType.Varchar) {Value = gamingPCId};
        // Every open session of the PC is locked, and the newest by Created is returned.
        return await GetFromSqlAsync(
                "SELECT * FROM gaming_sessions WHERE gaming_pc_id = @gamingPCId AND state != 'TERMINATED' FOR UPDATE NOWAIT",
                gamingSession)
            .OrderByDescending(o => o.Created)
            .FirstOrDefaultAsync(token);
    }

    public async Task<GamingSession> GetForUpdateByGamerIdAsync(string gamerId,
        CancellationToken token = default)
    {
        var gamer = new NpgsqlParameter("@gamerId", NpgsqlTypes.NpgsqlDbType.Varchar) {Value = gamerId};
        // All of the gamer's sessions are locked, terminated ones included. The newest is returned
        // whatever its state.
        return await GetFromSqlAsync("SELECT * FROM gaming_sessions where gamer_id = @gamerId FOR UPDATE NOWAIT", gamer)
            .OrderByDescending(o => o.Created)
            .FirstOrDefaultAsync(token);
    }

    public async Task<List<GamingSession>> GetForUpdateListAsync(string gamerId, CancellationToken token = default)
    {
        var gamer = new NpgsqlParameter("@gamerId", NpgsqlTypes.NpgsqlDbType.Varchar) {Value = gamerId};
        // Locks and returns every session of the gamer in no fixed order.
        return await GetFromSqlAsync("SELECT * FROM gaming_sessions where gamer_id = @gamerId FOR UPDATE NOWAIT", gamer)
            .ToListAsync(token);
    }

    public Task<GamingSession> GetGamingSessionByGamerIdAsync(string gamerId, CancellationToken token = default)
    {
        return Context.GamingSessions
            .Include(g => g.GamingPC)
            .Include(g => g.GamingRig)
            .FirstOrDefaultAsync(w => w.GamerId == gamerId && w.State != GamingSessionState.TERMINATED, token);
    }

    /// <summary>
    /// Since gaming sessions cannot be edited if the GamingPC is not paired and each GamingPCs has only one gaming_session,
    /// finally there is no objection to return the GamingPC in the same call. Also note that the record is locked with
    /// SELECT FOR UPDATE
    /// </summary>
    /// <returns>A tuple, where the item1 contains the session record and item2 contains the gamingPC, or (null, null)
    /// when the gamer has no session. Meanwhile the gaming session owns the gamingPCId foreign key.
    /// </returns>
    public async Task<(GamingSession, GamingRig, GamingPC)> GetGamingSessionByGamerIdForEditAsync(string gamerId,
        CancellationToken token = default)
    {
        // The session row is locked before the PC row. With no session for the gamer, nothing else
        // is read or locked.
        var gamingSession = await GetForUpdateByGamerIdAsync(gamerId, token);
        if (gamingSession == null)
        {
            return (null, null, null);
        }

        // The rig is read tracked but without a row lock.
        var gamingRig = await Context.GamingRigs.FirstOrDefaultAsync(r => r.Id == gamingSession.GamingRigId, token);

        var gamingPCId = new NpgsqlParameter("@gamingPCId", NpgsqlTypes.NpgsqlDbType.Varchar)
        {
            Value = gamingSession.GamingPCId
        };

        // Null when the session has no GamingPCId or the PC row is gone. Otherwise the row is
        // locked with NOWAIT like the session.
        var gamingPC = await GetFromSqlAsync<GamingPC>(
            "SELECT * FROM gaming_p_cs WHERE id = @gamingPCId FOR UPDATE NOWAIT",
            gamingPCId).FirstOrDefaultAsync(token);

        return (gamingSession, gamingRig, gamingPC);
    }

    public Task<GamingSession> GetGamingSessionByGamingPCIdAsync(string gamingPCId, CancellationToken token = default)
    {
        return Context.GamingSessions.Where(w =>
                w.GamingPCId == gamingPCId && w.State != GamingSessionState.TERMINATED)
            .AsNoTracking()
            .OrderByDescending(o => o.Created)
            .FirstOrDefaultAsync(token);
    }

    /// <summary>
    /// Most recent session for a GamingPC regardless of state (a Hoster needs to see terminated ones too, to know why the
    /// PC is offline). Returns null when the GamingPC has never been used.
    /// </summary>
    public Task<GamingSession> GetLastGamingSessionByGamingPCIdAsync(string gamingPCId, CancellationToken token = default)
    {
        return Context.GamingSessions
            .Where(w => w.GamingPCId == gamingPCId)
            .AsNoTracking()
            .OrderByDescending(o => o.Created)
            .FirstOrDefaultAsync(token);
    }

    /// <summary>
    /// Session count and last-session timestamp of a GamingPC. Returns (0, null) when the PC has never been used.
    /// </summary>
    public async Task<(int Sessions, DateTime? LastSessionAt)> GetSessionSummaryByGamingPCIdAsync(string gamingPCId,
        CancellationToken token = default)
    {
        // Grouping a single PC id yields at most one group. With no sessions the summary is null,
        // which maps to (0, null).
        var summary = await Context.GamingSessions
            .Where(w => w.GamingPCId == gamingPCId)
            .GroupBy(g => g.GamingPCId)
            .Select(s => new { Sessions = s.Count(), LastSessionAt = s.Max(m => (DateTime?) m.Created) })
            .FirstOrDefaultAsync(token);
        return summary == null ? (0, null) : (summary.Sessions, summary.LastSessionAt);
    }

    public Task<GamingSession> GetForUpdateByGamingRigIdAsync(string gamingRigId,
        CancellationToken token = default)
    {
        var gamingSession = new NpgsqlParameter("@gamingRigId", NpgsqlTypes.NpgsqlDbType.Varchar) {Value = gamingRigId};
        // Locks every open session of the rig and returns the newest by Created.
        return GetFromSqlAsync(
                "SELECT * FROM gaming_sessions WHERE gaming_rig_id = @gamingRigId AND state != 'TERMINATED' FOR UPDATE NOWAIT",
                gamingSession)
            .OrderByDescending(o => o.Created)
            .FirstOrDefaultAsync(token);
    }

    public Task<GamingSession> GetGamingSessionByGamingRigIdAsync(string gamingRigId, CancellationToken token = default)
    {
        return Context.GamingSessions.Where(w =>
                w.GamingRigId == gamingRigId && w.State != GamingSessionState.TERMINATED)
            .AsNoTracking()
            .OrderByDescending(o => o.Created)
            .FirstOrDefaultAsync(token);
    }

    public Task<GamingSession> GetLastGamingSessionByGamingRigIdAsync(string gamingRigId, CancellationToken token = default)
    {
        return Context.GamingSessions
            .Where(w => w.GamingRigId == gamingRigId)
            .AsNoTracking()
            .OrderByDescending(o => o.Created)
            .FirstOrDefaultAsync(token);
    }
}
