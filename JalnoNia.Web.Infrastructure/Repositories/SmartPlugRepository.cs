using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using NanoidDotNet;
using Npgsql;

namespace JalnoNia.Web.Infrastructure.Repositories;

/// <summary>
/// The base type is the reset entity, but the plug rows are handled here too.
/// </summary>
public class SmartPlugRepository(TorrariaWebDbContext context) : BaseRepository<SmartPlugReset>(context) {
    public async Task<SmartPlug?> FindPlugAsync(string gamingPCId, CancellationToken token = default) {
        return await Context.SmartPlugs.FirstOrDefaultAsync(p => p.GamingPCId == gamingPCId, token);
    }

    public async Task AddPlugAsync(SmartPlug plug, CancellationToken token = default) {
        // Only stages the insert; nothing is written until SaveChanges.
        await Context.SmartPlugs.AddAsync(plug, token);
    }

    public async Task<List<SmartPlug>> GetPlugsAsync(CancellationToken token = default) {
        return await Context.SmartPlugs.AsNoTracking().ToListAsync(token);
    }

    public async Task<List<SmartPlug>> GetPlugsWithMachinesAsync(CancellationToken token = default) {
        return await Context.SmartPlugs.AsNoTracking()
            .Include(p => p.GamingPC)
            .OrderBy(p => p.GamingPC.InternalName)
            .ToListAsync(token);
    }

    /// <summary>
    /// Brings a plug in UNKNOWN or OFFLINE state back from a config push, provided its
    /// state has not changed since <c>unchangedSince</c>:
    /// - verified plugs become ONLINE,
    /// - unverified plugs become VERIFYING until a HA probe confirms them.
    /// </summary>
    public async Task<bool> MarkOnlineAsync(
        string gamingPCId,
        DateTime? unchangedSince,
        CancellationToken token = default) {
        var now = DateTime.UtcNow;
        // Only INITIALIZING or OFFLINE plugs change. Verified plugs become READY and unverified
        // ones ONLINE. With unchangedSince set, a plug whose state changed at or after that time,
        // or whose StateChangedAt is null, is left as is. This stops a stale push from overwriting
        // a newer transition. Returns true when a row was updated.
        return await Context.SmartPlugs
            .Where(p => p.GamingPCId == gamingPCId)
            .Where(p => p.State == SmartPlugState.INITIALIZING || p.State == SmartPlugState.OFFLINE)
            .Where(p => unchangedSince == null || p.StateChangedAt < unchangedSince)
            .ExecuteUpdateAsync(s => s
                .SetProperty(p => p.State,
                    p => p.VerifiedAt != null ? SmartPlugState.READY : SmartPlugState.ONLINE)
                .SetProperty(p => p.StateChangedAt, now), token) > 0;
    }

    /// <summary>Marks the plug OFFLINE, unless it is already known to be offline.</summary>
    public async Task<bool> MarkOfflineAsync(
        string gamingPCId,
        DateTime? unchangedSince,
        CancellationToken token = default) {
        var now = DateTime.UtcNow;
        // A plug already OFFLINE is left alone, so its StateChangedAt keeps the time it first went
        // offline.
        return await Context.SmartPlugs
            .Where(p => p.GamingPCId == gamingPCId)
            .Where(p => p.State != SmartPlugState.OFFLINE)
            .Where(p => unchangedSince == null || p.StateChangedAt < unchangedSince)
            .ExecuteUpdateAsync(s => s
                .SetProperty(p => p.State, SmartPlugState.OFFLINE)
                .SetProperty(p => p.StateChangedAt, now), token) > 0;
    }

    /// <summary>Records the outcome of a HA connectivity probe on the plug.</summary>
    public async Task<bool> RecordVerificationAsync(
        string gamingPCId,
        bool confirmed,
        CancellationToken token = default) {
        var now = DateTime.UtcNow;
        var query = Context.SmartPlugs.Where(p => p.GamingPCId == gamingPCId);

        // Within one UPDATE every SET expression reads the pre-update row. The StateChangedAt test
        // therefore sees the old State whatever the order of the setters. Because VerifiedAt is
        // always written, this returns true whenever the plug row exists, even if State does not
        // change.
        return confirmed
            ? await query.ExecuteUpdateAsync(s => s
                .SetProperty(p => p.VerifiedAt, (DateTime?) now)
                .SetProperty(p => p.StateChangedAt,
                    p => p.State == SmartPlugState.ONLINE ? now : p.StateChangedAt)
                .SetProperty(p => p.State,
                    p => p.State == SmartPlugState.ONLINE
                        ? SmartPlugState.READY
                        : p.State), token) > 0
            : await query.ExecuteUpdateAsync(s => s
                .SetProperty(p => p.VerifiedAt, (DateTime?) null)
                .SetProperty(p => p.StateChangedAt,
                    p => p.State == SmartPlugState.READY ? now : p.StateChangedAt)
                .SetProperty(p => p.State,
                    p => p.State == SmartPlugState.READY
                        ? SmartPlugState.ONLINE
                        : p.State), token) > 0;
    }

    /// <summary>
    /// Makes the board's PENDING reset due now.
    /// No-op if the reset is already due.
    /// </summary>
    public async Task<bool> MakePendingResetDueAsync(string gamingPCId, CancellationToken token = default) {
        var now = DateTime.UtcNow;
        // Only a PENDING reset scheduled in the future is moved. True means it was pulled forward
        // to now.
        return await Context.SmartPlugResets
            .Where(r => r.GamingPCId == gamingPCId &&
                        r.State == SmartPlugResetState.PENDING &&
                        r.NextAttemptAt > now)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.NextAttemptAt, now), token) > 0;
    }

    /// <summary>
    /// Creates a reset request, or returns the request that is already in flight.
    /// Assumes the caller has already checked that the board does not have a gaming session.
    /// </summary>
    public async Task<SmartPlugReset> RequestResetAsync(
        string gamingPCId,
        SmartPlugResetReason reason,
        string requestedBy,
        string? gamingSessionId,
        CancellationToken token = default) {
        // The partial unique index allows at most one PENDING row per board, so
        // concurrent requests never create two resets. It is not expressible as an
        // EF attribute, hence raw SQL for the insert.
        var id = Nanoid.Generate("_-0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ", 10);
        // The same timestamp is used for created and next_attempt_at, so a new reset is due
        // immediately.
        var now = DateTime.UtcNow;
        const SmartPlugResetState pending = SmartPlugResetState.PENDING;
        // The values are sent as parameters. When a PENDING reset already exists for the PC, the
        // insert is skipped and that row keeps its own reason and requester.
        await Context.Database.ExecuteSqlInterpolatedAsync($"""
            INSERT INTO smart_plug_resets (id, gaming_pc_id, gaming_session_id, reason, requested_by, state, attempts, next_attempt_at, created)
            VALUES ({id}, {gamingPCId}, {gamingSessionId}, {reason}, {requestedBy}, {pending}, 0, {now}, {now})
            ON CONFLICT (gaming_pc_id) WHERE state = 'PENDING' DO NOTHING
            """, token);
        // Returns the tracked PENDING row, new or existing. FirstAsync throws if no PENDING row
        // exists for the PC by the time of this read.
        return await Context.SmartPlugResets.FirstAsync(r =>
            r.GamingPCId == gamingPCId && r.State == SmartPlugResetState.PENDING, token);
    }

    /// <summary>
    /// Due PENDING reset ids plus the next future attempt time across all boards.
    /// </summary>
    public async Task<(List<string> DueIds, DateTime? NextAttemptAt)> GetDueAsync(
        DateTime now,
        CancellationToken token = default) {
        // The same filter feeds two round trips: due ids, and the earliest future attempt.
        var pending = Context.SmartPlugResets.AsNoTracking()
            .Where(r => r.State == SmartPlugResetState.PENDING);
        // Oldest due reset first.
        var due = await pending.Where(r => r.NextAttemptAt <= now)
            .OrderBy(r => r.NextAttemptAt)
            .Select(r => r.Id)
            .ToListAsync(token);
        // Null when no PENDING reset is scheduled after now.
        var nextAttemptAt = await pending.Where(r => r.NextAttemptAt > now)
            .MinAsync(r => (DateTime?) r.NextAttemptAt, token);
        return (due, nextAttemptAt);
    }

    /// <summary>
    /// Locks the reset with <c>FOR UPDATE SKIP LOCKED</c> and returns it, or <c>null</c>
    /// if another instance holds the lock or the reset is no longer due. Runs within
    /// the caller's transaction.
    /// </summary>
    public async Task<SmartPlugReset?> ClaimDueAsync(string id, DateTime now, CancellationToken token = default) {
        var idParam = new NpgsqlParameter("@id", NpgsqlTypes.NpgsqlDbType.Varchar) {Value = id};
        var nowParam = new NpgsqlParameter("@now", NpgsqlTypes.NpgsqlDbType.TimestampTz) {Value = now};
        const string sql =
            "SELECT * FROM smart_plug_resets WHERE id = @id AND state = 'PENDING' AND next_attempt_at <= @now FOR UPDATE SKIP LOCKED";
        // A row locked by another transaction is skipped rather than waited for, so two workers
        // never claim the same reset. State and due time are rechecked under the lock. The filter
        // on id yields at most one row.
        var claimed = await GetFromSqlAsync(sql, [idParam, nowParam]).ToListAsync(token);
        return claimed.SingleOrDefault();
    }

    /// <summary>Machine state facts used to complete or fail a reset.</summary>
    public async Task<SmartPlugMachineState> GetMachineStateAsync(
        string gamingPCId,
        DateTime since,
        CancellationToken token = default) {
        // False when the PC does not exist. Deleted PCs still report their agent.
        var agentOnline = await Context.GamingPCs
            .Where(p => p.Id == gamingPCId)
            .Select(p => p.Agent.Online)
            .FirstOrDefaultAsync(token);
        // Null both for a missing PC and for a deleted one.
        var rigState = await Context.GamingPCs
            .Where(r => r.Id == gamingPCId && !r.IsDeleted)
            .Select(r => (GamingPCState?) r.State)
            .FirstOrDefaultAsync(token);
        var sessions = Context.GamingSessions.Where(s => s.GamingPC.Id == gamingPCId);
        var sessionOpen = await sessions.AnyAsync(s => s.State != GamingSessionState.TERMINATED, token);
        // Counts sessions created strictly after since, in any state.
        var sessionStarted = await sessions.AnyAsync(s => s.Created > since, token);
        return new SmartPlugMachineState(agentOnline, rigState, sessionOpen, sessionStarted);
    }

    /// <summary>Completed resets in the given window, for the daily summary.</summary>
    public async Task<List<SmartPlugReset>> GetDoneBetweenAsync(
        DateTime from,
        DateTime to,
        CancellationToken token = default) {
        // The window is half-open, from inclusive and to exclusive, so adjacent windows never
        // count a reset twice.
        return await Context.SmartPlugResets.AsNoTracking()
            .Where(r => r.State == SmartPlugResetState.DONE && r.CompletedAt >= from && r.CompletedAt < to)
            .ToListAsync(token);
    }

    /// <summary>
    /// Sets the consecutive-resets count of the board's smart plug back to zero.
    /// </summary>
    public async Task ResetConsecutiveResetsAsync(string gamingPCId, CancellationToken token = default) {
        // Plugs already at zero are filtered out, so no write happens for them.
        await Context.SmartPlugs
            .Where(p => p.GamingPCId == gamingPCId && p.ConsecutiveResets != 0)
            .ExecuteUpdateAsync(s => s.SetProperty(p => p.ConsecutiveResets, 0), token);
    }

    /// <summary>The Smart Plug Manager view: reset records, newest first.</summary>
    public async Task<(List<SmartPlugReset> Resets, int TotalCount)> GetListAsync(
        int page,
        int pageSize,
        string? gamingPCId,
        bool troubledOnly,
        CancellationToken token = default) {
        var query = Context.SmartPlugResets.AsNoTracking().AsQueryable();
        if (!string.IsNullOrWhiteSpace(gamingPCId)) {
            query = query.Where(r => r.GamingPCId == gamingPCId);
        }

        if (troubledOnly) {
            // Troubled means failed, or needing more than one attempt.
            query = query.Where(r => r.State == SmartPlugResetState.FAILED || r.Attempts > 1);
        }

        // GamingPC is included only on the page query; the count runs on the plain filter.
        var resets = await query.Include(r => r.GamingPC)
            .OrderByDescending(r => r.Created)
            .Skip(page * pageSize)
            .Take(pageSize)
            .ToListAsync(token);
        var totalCount = await query.CountAsync(token);
        return (resets, totalCount);
    }
}
