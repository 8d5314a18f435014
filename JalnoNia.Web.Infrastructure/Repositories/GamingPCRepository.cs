using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Npgsql;
using NpgsqlTypes;
using JalnoNia._Common.Enums;
using JalnoNia._Common.Constants;


namespace JalnoNia.Web.Infrastructure.Repositories;

public class GamingPCRepository : BaseRepository<GamingPC>
{
    public static readonly Expression<Func<GamingPC, bool>> Listed =
        pc => !pc.IsDeleted && pc.ListingState == GamingPCListingState.APPROVED && !pc.PausedByHoster && !pc.PausedByManager && !pc.MaintenanceHold;

    public static readonly TimeSpan PublicOfflineAfter = TimeSpan.FromMinutes(30);

    public GamingPCRepository(TorrariaWebDbContext context) : base(context)
    {
    }

    public Task<GamingPC?> FindWithGamesAsync(string id, bool asNoTracking = false, CancellationToken token = default)
    {
        IQueryable<GamingPC> query = Context.GamingPCs
            .Include(i => i.GamingPCGames)
                .ThenInclude(game => game.Game);

        if (asNoTracking)
        {
            query = query.AsNoTracking();
        }

        return query.FirstOrDefaultAsync(i => i.Id == id, token);
    }

    public Task<GamingPC?> FindForManagementAsync(string id, CancellationToken token = default)
        => Context.GamingPCs
            .AsNoTracking()
            .Include(i => i.GamingPCGames)
                .ThenInclude(game => game.Game)
            .Include(i => i.Hoster)
                .ThenInclude(hoster => hoster.Gamer)
            .FirstOrDefaultAsync(i => i.Id == id, token);

    public Task<List<GamingPC>> GetAllForManagementAsync(bool includeDeleted = false, CancellationToken token = default)
        => Context.GamingPCs
            .AsNoTracking()
            .Include(i => i.GamingPCGames)
            .Include(i => i.Hoster)
                .ThenInclude(hoster => hoster.Gamer)
            .Where(o => includeDeleted || !o.IsDeleted)
            .OrderBy(o => o.InternalName)
            .ToListAsync(token);

    public Task<List<GamingPC>> GetNamesAsync(CancellationToken token = default)
        => Context.GamingPCs
            .AsNoTracking()
            .OrderBy(pc => pc.InternalName)
            .ToListAsync(token);

    public Task<Dictionary<string, string?>> GetInternalNamesAsync(IReadOnlyCollection<string> ids, CancellationToken token = default)
        => Context.GamingPCs
            .AsNoTracking()
            .Where(pc => ids.Contains(pc.Id))
            .ToDictionaryAsync(pc => pc.Id, pc => pc.InternalName, token);


    public Task<GamingPC?> GetTrackedAsync(string id, CancellationToken token = default)
        => Context.GamingPCs
            .FirstOrDefaultAsync(i => i.Id == id, token);

    public async Task<GamingPC?> GetForUpdateAsync(string id, CancellationToken token = default)
    {
        NpgsqlParameter param = new NpgsqlParameter("@id", NpgsqlDbType.Varchar)
        {
            Value = id
        };

        if (await GetFromSqlAsync("SELECT * FROM gaming_p_cs WHERE id = @id FOR UPDATE NOWAIT", [param]).FirstOrDefaultAsync(token) == null)
        {
            return null;
        }

        return await Context.GamingPCs
            .Include(i => i.GamingPCGames)
            .FirstOrDefaultAsync(i => i.Id == id, token);
    }

    public Task<List<GamingPC>> GetListAsync(int page, int pageSize, GamingPCSort sort, bool includeDeleted = false, CancellationToken token = default)
    {
        IQueryable<GamingPC> query = Context.GamingPCs.AsNoTracking();
        if (sort == GamingPCSort.lastUpdate)
        {
            query = query.OrderByDescending(o => o.LastUpdate);
        }
        if (sort == GamingPCSort.internalName)
        {
            query = query.OrderBy(o => o.InternalName);
        }
        if (!includeDeleted)
        {
            query = query.Where(o => !o.IsDeleted);
        }
        return query.Skip(page * pageSize).Take(pageSize).ToListAsync(token);
    }

    public async Task<(List<GamingPC> Items, int TotalCount)> GetListForHosterAsync(string hosterId, int page, int pageSize, GamingPCSort sort, bool includeDeleted = false, CancellationToken token = default)
    {
        IQueryable<GamingPC> query = Context.GamingPCs.AsNoTracking()
            .Include(o => o.SmartPlug)
            .Include(o => o.GamingPCGames)
                .ThenInclude(game => game.Game)
            .Where(o => o.HosterId == hosterId);

        if (!includeDeleted)
        {
            query = query.Where(o => !o.IsDeleted);
        }

        int totalCount = await query.CountAsync(token);

        if (sort == GamingPCSort.internalName)
        {
            query = query.OrderBy(o => o.InternalName);
        }
        else
        {
            query = query.OrderByDescending(o => o.LastUpdate);
        }

        List<GamingPC> items = await query.Skip(page * pageSize).Take(pageSize).ToListAsync(token);
        return (items, totalCount);
    }

    public Task<GamingPC?> FindForHosterAsync(string id, string hosterId, bool asNoTracking = false, CancellationToken token = default)
    {
        IQueryable<GamingPC> query = Context.GamingPCs
            .Include(o => o.SmartPlug)
            .Include(o => o.GamingPCGames)
                .ThenInclude(game => game.Game);

        if (asNoTracking)
        {
            query = query.AsNoTracking();
        }

        return query.FirstOrDefaultAsync(i => i.Id == id && i.HosterId == hosterId, token);
    }

    /// <summary>
    /// Picks the longest-idle, online, available GamingPC that is not paused or on maintenance hold,
    /// for SteamCmd self-update dispatch.
    /// </summary>
    public Task<GamingPC?> GetOldestIdleAvailableForSteamUpdateAsync(TimeSpan idleThreshold, CancellationToken token = default)
    {
        DateTime idleCutoff = DateTime.UtcNow - idleThreshold;
        return Context.GamingPCs
            .AsNoTracking()
            .Where(x => x.State == GamingPCState.AVAILABLE)
            .Where(x => x.Agent.Online)
            .Where(x => !x.PausedByHoster && !x.PausedByManager && !x.MaintenanceHold)
            .Where(x => x.StateChangedAt != null && x.StateChangedAt <= idleCutoff)
            .OrderBy(x => x.StateChangedAt)
            .FirstOrDefaultAsync(token);
    }

    public Task<List<GamingPC>> GetOfferedListAsync(RigOfferSort sort, int page, int pageSize, string? gameId, bool requireAgentOnline = false, bool requireNetBirdIp = false, double? latitude = null, double? longitude = null, double? radiusKm = null, CancellationToken token = default)
    {
        IQueryable<GamingPC> query = Context.GamingPCs.AsNoTracking()
            .Where(w => w.State == GamingPCState.AVAILABLE)
            .Where(Listed)
            .Include(i => i.GamingPCGames);

        if (requireAgentOnline)
        {
            query = query.Where(w => w.Agent.Online);
        }

        if (!string.IsNullOrEmpty(gameId))
        {
            query = query.Where(w => w.GamingPCGames.Any(g => g.GameId == gameId));
        }

        if (requireNetBirdIp)
        {
            query = query.Where(w => w.NetBirdIp != null && w.NetBirdIp != "");
        }

        if (latitude.HasValue && longitude.HasValue && radiusKm.HasValue && radiusKm.Value > 0)
        {
            double lat = latitude.Value;
            double lng = longitude.Value;
            double dLat = radiusKm.Value / 111.0;
            double cos = Math.Cos(lat * Math.PI / 180.0);
            double dLng = Math.Abs(cos) < 1e-6 ? 180.0 : radiusKm.Value / (111.0 * Math.Abs(cos));
            double minLat = lat - dLat;
            double maxLat = lat + dLat;
            double minLng = lng - dLng;
            double maxLng = lng + dLng;

            query = query.Where(w =>
                w.Latitude != null && w.Longitude != null &&
                w.Latitude >= minLat && w.Latitude <= maxLat &&
                w.Longitude >= minLng && w.Longitude <= maxLng);
        }

        query = sort switch
        {
            RigOfferSort.price => query.OrderBy(x => x.CreditPricePerHour).ThenBy(a => a.Id),
            RigOfferSort.stableCreationOrder => query.OrderBy(a => a.Id),
            _ => query
        };

        return query.Skip(page * pageSize).Take(pageSize).ToListAsync(token);
    }

    private IQueryable<GamingPC> PublicGamingPCs()
        => Context.GamingPCs.AsNoTracking()
            .Where(pc => !pc.IsDeleted && pc.ListingState == GamingPCListingState.APPROVED);

    /// <summary>Public listing ordering: ready-to-play PCs first, then all others; PCs offline longer than <see cref="PublicOfflineAfter"/> go last.</summary>
    public async Task<List<GamingPC>> GetPublicListAsync(string? gameId, int page, int pageSize, CancellationToken token = default)
    {
        DateTime offlineCutoff = DateTime.UtcNow - PublicOfflineAfter;
        IQueryable<GamingPC> query = PublicGamingPCs()
            .Include(i => i.GamingPCGames)
            .Include(i => i.Hoster);

        if (!string.IsNullOrEmpty(gameId))
        {
            query = query.Where(pc => pc.GamingPCGames.Any(g => g.GameId == gameId));
        }

        return await query
            .OrderBy(pc => !pc.Agent.Online && pc.Agent.OnlineChangedAt < offlineCutoff ? 2
                : pc.State == GamingPCState.AVAILABLE && !pc.PausedByHoster && !pc.PausedByManager && !pc.MaintenanceHold
                    && pc.Agent.Online && pc.NetBirdIp != null && pc.NetBirdIp != ""
                    ? 0 : 1)
            .ThenBy(pc => pc.CreditPricePerHour)
            .ThenBy(pc => pc.Id)
            .Skip(page * pageSize)
            .Take(pageSize)
            .ToListAsync(token);
    }

    public Task<GamingPC?> FindPublicAsync(string id, CancellationToken token = default)
        => PublicGamingPCs()
            .Include(i => i.GamingPCGames)
                .ThenInclude(game => game.Game)
            .Include(i => i.Hoster)
            .FirstOrDefaultAsync(pc => pc.Id == id, token);

    public Task<List<GamingPC>> GetPublicListForHosterAsync(string hosterId, CancellationToken token = default)
        => PublicGamingPCs()
            .Where(pc => pc.HosterId == hosterId)
            .Include(i => i.GamingPCGames)
            .Include(i => i.Hoster)
            .OrderBy(pc => pc.Created)
            .ThenBy(pc => pc.Id)
            .ToListAsync(token);

    public async Task<GamingPC?> GetNextOfferedAsync(string id, RigOfferSort sort, CancellationToken token = default)
    {
        GamingPC curr = await Context.GamingPCs.AsNoTracking().FirstAsync(x => x.Id == id, token);
        IQueryable<GamingPC> query = Context.GamingPCs.AsNoTracking()
            .Where(w => w.State == GamingPCState.AVAILABLE)
            .Where(Listed);
        query = sort switch
        {
            RigOfferSort.price => query.OrderBy(x => x.CreditPricePerHour).ThenBy(a => a.Id),
            RigOfferSort.stableCreationOrder => query.OrderBy(a => a.Id),
            _ => query
        };

        return sort switch
        {
            RigOfferSort.price => await query.FirstOrDefaultAsync(x => x.CreditPricePerHour > curr.CreditPricePerHour || (x.CreditPricePerHour == curr.CreditPricePerHour && x.Id.CompareTo(curr.Id) > 0), token),
            RigOfferSort.stableCreationOrder => await query.FirstOrDefaultAsync(x => x.Id.CompareTo(curr.Id) > 0, token),
            _ => null
        };
    }

    /// <summary>
    /// Applies the shared SmartPlug reset predicate to a base query:
    ///   • listing state Listed
    ///   • state != Repairing
    ///   • SmartPlug exists
    ///   • hardware capability present (S11 control or legacy cloud)
    ///   • hardware-reset cap not exhausted (ConsecutiveResets &lt; 3)
    ///   • no reset of this PC that is still sent, or was created or completed within the agent startup threshold
    ///   • the most recent reset is not PaymentRequired without a gaming session started after it
    /// Callers add their own trigger predicate (offline cutoff, stuck cutoff, etc.).
    /// </summary>
    private IQueryable<GamingPC> WhereSmartPlugResettable(IQueryable<GamingPC> query)
    {
        DateTime startupCutoff = DateTime.UtcNow - Constants.SmartPlug.AgentStartupThreshold;

        return query
            .Where(x => x.ListingState == GamingPCListingState.APPROVED)
            .Where(x => x.State != GamingPCState.RESETTING)
            .Where(x => x.SmartPlug != null)
            .Where(x => x.SmartPlug!.State == SmartPlugState.READY || x.SmartPlug!.State == SmartPlugState.ONLINE || x.SmartPlug!.LegacyCloudId != null)
            .Where(x => x.SmartPlug!.ConsecutiveResets < Constants.SmartPlug.MaxConsecutiveResets)
            .Where(x => !Context.SmartPlugResets.Any(r => r.GamingPCId == x.Id
                && (r.State == SmartPlugResetState.PENDING
                    || r.Created > startupCutoff
                    || r.CompletedAt > startupCutoff)))
            .Where(x => !Context.SmartPlugResets
                .Where(r => r.GamingPCId == x.Id)
                .OrderByDescending(r => r.Created)
                .Take(1)
                .Any(r => r.State == SmartPlugResetState.FAILED
                    && !Context.GamingSessions.Any(s => s.GamingPCId == x.Id && s.Created > r.Created)));
    }

    /// <summary>
    /// GamingPCs that are not paused or on maintenance hold and whose agents have been offline
    /// for longer than <see cref="Constants.SmartPlug.AgentInactivityResetInterval"/>.
    /// </summary>
    public async Task<List<GamingPC>> GetAllInactiveForReset(CancellationToken token = default)
    {
        DateTime inactivityCutoff = DateTime.UtcNow - Constants.SmartPlug.AgentInactivityResetInterval;

        IQueryable<GamingPC> query = Context.GamingPCs.AsNoTracking()
            .Where(x => !x.IsDeleted && !x.PausedByHoster && !x.PausedByManager && !x.MaintenanceHold)
            .Where(x => !x.Agent.Online)
            .Where(x => x.Agent.OnlineChangedAt < inactivityCutoff);

        return await WhereSmartPlugResettable(query).ToListAsync(token);
    }

    /// <summary>
    /// GamingPCs in a gaming session whose agents are online but the WSL Wazuh daemon has been stopped
    /// for at least <paramref name="stoppedFor"/>, still send heartbeats (so the agent socket is alive),
    /// last reported Wazuh running after they went online, and have not been reset since that report.
    /// </summary>
    public async Task<List<GamingPC>> GetWazuhStoppedInGamingSession(TimeSpan stoppedFor, TimeSpan heartbeatFreshness, CancellationToken token = default)
    {
        DateTime now = DateTime.UtcNow;
        DateTime stoppedCutoff = now - stoppedFor;
        DateTime heartbeatCutoff = now - heartbeatFreshness;

        return await Context.GamingPCs.AsNoTracking()
            .Where(x => x.State == GamingPCState.GAMING_SESSION)
            .Where(x => x.Agent.Online)
            .Where(x => !x.Agent.WazuhRunning)
            .Where(x => x.Agent.LastStatusUpdate != null && x.Agent.LastStatusUpdate >= heartbeatCutoff)
            .Where(x => x.Agent.LastWazuhRunningReport != null && x.Agent.LastWazuhRunningReport < stoppedCutoff)
            .Where(x => x.Agent.LastWazuhRunningReport > x.Agent.OnlineChangedAt)
            .Where(x => x.SmartPlug == null || x.SmartPlug.LastResetAt == null || x.Agent.LastWazuhRunningReport > x.SmartPlug.LastResetAt)
            .ToListAsync(token);
    }

    /// <summary>
    /// GamingPCs that entered Blocked state after their agent last changed online status and whose
    /// StateChangedAt is older than <see cref="Constants.SmartPlug.AgentInactivityResetInterval"/>.
    /// </summary>
    public async Task<List<GamingPC>> GetAllBlockedForReset(CancellationToken token = default)
    {
        DateTime inactivityCutoff = DateTime.UtcNow - Constants.SmartPlug.AgentInactivityResetInterval;

        IQueryable<GamingPC> query = Context.GamingPCs.AsNoTracking()
            .Where(x => x.State == GamingPCState.STOPPING_SESSION)
            .Where(x => x.StateChangedAt > x.Agent.OnlineChangedAt)
            .Where(x => x.StateChangedAt < inactivityCutoff);

        return await WhereSmartPlugResettable(query).ToListAsync(token);
    }

    /// <summary>
    /// Finds GamingPCs whose state has been stuck at Blocked for longer than
    /// <see cref="Constants.SmartPlug.AgentStateStuckThreshold"/>, so they qualify for hardware reset.
    /// </summary>
    public async Task<List<GamingPC>> GetAllAgentStateStuckForReset(CancellationToken token = default)
    {
        DateTime stateStuckCutoff = DateTime.UtcNow - Constants.SmartPlug.AgentStateStuckThreshold;

        IQueryable<GamingPC> query = Context.GamingPCs.AsNoTracking()
            .Where(x => x.State == GamingPCState.STOPPING_SESSION)
            .Where(x => x.StateChangedAt < stateStuckCutoff);

        return await WhereSmartPlugResettable(query).ToListAsync(token);
    }

    public async Task<int> GetNextRigNumberAsync(CancellationToken token = default)
    {
        List<string> internalNames = await Context.GamingPCs.AsNoTracking()
            .Where(r => r.InternalName != null && r.InternalName.StartsWith("PC-"))
            .Select(r => r.InternalName!)
            .ToListAsync(token);

        int maxNumber = 0;
        foreach (string internalName in internalNames)
        {
            if (int.TryParse(internalName.Substring("PC-".Length), out int value) && value > maxNumber)
            {
                maxNumber = value;
            }
        }

        return maxNumber + 1;
    }

    /// <summary>
    /// Atomically merges heartbeat probe results into the agent's status JSONB in the database,
    /// then applies the same patch to the in-memory <see cref="GamingPC"/> graph so the caller
    /// sees the merged value.
    ///
    /// Why raw SQL:
    /// <para>
    /// The JSONB <c>status</c> is updated with Postgres's <c>||</c> operator
    /// (<c>COALESCE(status, jsonb_build_object()) || @patch</c>). The merge is performed inside the
    /// UPDATE statement against the row's current value, so the database serializes it
    /// against any concurrent heartbeat for the same agent. There is no read-modify-write
    /// round-trip through EF — and therefore no window where new keys can be silently
    /// dropped from the persisted JSONB even though the in-memory deserialized snapshot
    /// contained them.
    /// </para>
    ///
    /// Side effects after the UPDATE:
    /// <list type="bullet">
    /// <item><description>
    ///   <see cref="Agent.Status"/> on the entity graph is replaced with the merged
    ///   document read back from the DB by a follow-up query, so any subsequent code in
    ///   the process sees the same blob the DB persisted.
    /// </description></item>
    /// <item><description>
    ///   <see cref="Agent.LastStatusUpdate"/> is updated to <c>@now</c>.
    /// </description></item>
    /// <item><description>
    ///   The EF change tracker entries for <see cref="Agent.Status"/> and
    ///   <see cref="Agent.LastStatusUpdate"/> are fixed up (OriginalValue +
    ///   IsModified=false) so the next <c>SaveChangesAsync</c> in the same request does
    ///   not issue a conflicting UPDATE that would overwrite the merge with a
    ///   client-wins value. Other properties of the entity stay tracked normally, so any
    ///   business-logic field changes elsewhere in the request are still persisted.
    /// </description></item>
    /// </list>
    /// </summary>
    /// <param name="gamingPC">The tracked <see cref="GamingPC"/> whose Agent identifies the row.</param>
    /// <param name="results">Probe results to merge as top-level keys in the persisted JSONB status.</param>
    /// <param name="token">Cancellation token.</param>
    /// <returns>
    /// The post-merge JSONB <c>status</c> document, or <c>null</c> if the agent row no longer exists
    /// (concurrent DELETE between the caller's SELECT and this UPDATE).
    /// </returns>
    public async Task<JsonDocument?> MergeStatusAsync(GamingPC gamingPC, IReadOnlyDictionary<string, bool> results, CancellationToken token = default)
    {
        DateTime now = DateTime.UtcNow;
        NpgsqlParameter patchParam = new NpgsqlParameter("@patch", NpgsqlDbType.Jsonb)
        {
            Value = JsonSerializer.Serialize(results)
        };
        NpgsqlParameter nowParam = new NpgsqlParameter("@now", NpgsqlDbType.TimestampTz)
        {
            Value = now
        };
        NpgsqlParameter idParam = new NpgsqlParameter("@id", NpgsqlDbType.Varchar)
        {
            Value = gamingPC.Id
        };

        int affected = await Context.Database.ExecuteSqlRawAsync(
            "UPDATE agents SET status = COALESCE(status, jsonb_build_object()) || @patch, last_status_update = @now WHERE id = @id",
            [patchParam, nowParam, idParam],
            token);

        if (affected == 0)
        {
            return null;
        }

        JsonDocument? merged = await Context.GamingPCs
            .AsNoTracking()
            .Where(pc => pc.Id == gamingPC.Id)
            .Select(pc => pc.Agent.Status)
            .FirstOrDefaultAsync(token);

        gamingPC.Agent.Status = merged;
        gamingPC.Agent.LastStatusUpdate = now;

        EntityEntry<Agent>? agentEntry = Context.Entry(gamingPC).Reference(pc => pc.Agent).TargetEntry;
        if (agentEntry != null && agentEntry.State != EntityState.Detached)
        {
            agentEntry.Property(a => a.Status).OriginalValue = merged;
            agentEntry.Property(a => a.Status).IsModified = false;
            agentEntry.Property(a => a.LastStatusUpdate).OriginalValue = now;
            agentEntry.Property(a => a.LastStatusUpdate).IsModified = false;
        }

        return merged;
    }

    public async Task DeletePermanentlyAsync(string id, CancellationToken token = default)
    {
        await Context.Database.ExecuteSqlInterpolatedAsync(
            $"DELETE FROM event_logs WHERE gaming_pc_id = {id} OR gaming_session_id IN (SELECT id FROM gaming_sessions WHERE gaming_pc_id = {id})",
            token);
        await Context.Database.ExecuteSqlInterpolatedAsync(
            $"DELETE FROM smart_plug_resets WHERE gaming_pc_id = {id}",
            token);
        await Context.Database.ExecuteSqlInterpolatedAsync(
            $"DELETE FROM smart_plugs WHERE gaming_pc_id = {id}",
            token);
        await Context.Database.ExecuteSqlInterpolatedAsync(
            $"DELETE FROM requests WHERE agent_id = {id}",
            token);
        await Context.Database.ExecuteSqlInterpolatedAsync(
            $"DELETE FROM gaming_pc_games WHERE gaming_pc_id = {id}",
            token);
        await Context.Database.ExecuteSqlInterpolatedAsync(
            $"DELETE FROM gaming_sessions WHERE gaming_pc_id = {id}",
            token);
        await Context.Database.ExecuteSqlInterpolatedAsync(
            $"DELETE FROM agents WHERE id = {id}",
            token);
        await Context.Database.ExecuteSqlInterpolatedAsync(
            $"DELETE FROM gaming_p_cs WHERE id = {id}",
            token);
    }

    public Task<List<GamingRig>> GetActiveGamingRigsAsync(string gamingPCId, CancellationToken token = default)
        => Context.GamingRigs
            .Where(r => r.GamingPCId == gamingPCId && r.State != GamingRigState.DELETED && r.State != GamingRigState.INACTIVE)
            .ToListAsync(token);

    public Task<List<GamingRig>> GetGamingRigsAsync(string gamingPCId, CancellationToken token = default, bool includeDeleted = false)
        => Context.GamingRigs
            .Where(r => r.GamingPCId == gamingPCId && (includeDeleted || r.State != GamingRigState.DELETED))
            .OrderBy(r => r.Seq)
            .ToListAsync(token);

    public Task<List<GamingPC>> GetAllForMaintenance(CancellationToken token = default)
        => Context.GamingPCs.AsNoTracking()
            .Where(pc => !pc.IsDeleted)
            .ToListAsync(token);

    public Task<List<GamingPC>> GetGamingPCsInStateAsync(GamingPCState state, CancellationToken token = default)
        => Context.GamingPCs.AsNoTracking()
            .Where(pc => !pc.IsDeleted && pc.State == state)
            .ToListAsync(token);
}
