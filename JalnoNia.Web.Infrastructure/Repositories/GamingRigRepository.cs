using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia._Common.Constants;
using JalnoNia._Common.Enums;
using JalnoNia._Common.Exceptions;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace JalnoNia.Web.Infrastructure.Repositories;

/// <summary>
/// Queries for GamingRig rows. Lists filter and page in SQL, and the *ForReset methods share the
/// Smart Plug eligibility filter.
/// </summary>
public class GamingRigRepository : BaseRepository<GamingRig>
{
    public GamingRigRepository(TorrariaWebDbContext context) : base(context)
    {
    }

    /// <summary>
    /// Tracked by default, so the result can be modified and saved; pass asNoTracking for reads.
    /// </summary>
    public override Task<GamingRig> FindAsync(string id, bool asNoTracking = false,
        CancellationToken token = default)
    {
        var query = Context.Set<GamingRig>()
            .Include(i => i.GamingPC)
            .Include(i => i.GamingRigGames)
            .ThenInclude(gmg => gmg.Game)
            .AsQueryable();

        if (asNoTracking)
            query = query.AsNoTracking();

        return query.FirstOrDefaultAsync(i => i.Id == id, token);
    }

    public Task<GamingRig> GetOldestIdleAvailableForSteamUpdateAsync(TimeSpan idleThreshold,
        CancellationToken token = default)
    {
        var idleCutoff = DateTime.UtcNow - idleThreshold;

        return Context.GamingRigs
            .AsNoTracking()
            .Include(r => r.GamingPC)
            .Where(x => x.State == GamingRigState.AVAILABLE)
            .Where(x => x.GamingPC.Agent.Online)
            .Where(x => !x.GamingPC.PausedByHoster)
            .Where(x => x.RigStateChangedAt != null && x.RigStateChangedAt <= idleCutoff)
            .OrderBy(x => x.RigStateChangedAt)
            .FirstOrDefaultAsync(token);
    }

    public Task<List<GamingRig>> GetListAsync(GamingRigOfferSort sort, int page, int pageSize, string gameId,
        bool requireAgentOnline = false, bool requireNetBirdIp = false,
        double? latitude = default, double? longitude = default, double? radiusKm = default,
        CancellationToken token = default)
    {
        IQueryable<GamingRig> query = Context.GamingRigs
                .AsNoTracking()
                .Where(w => w.State == GamingRigState.AVAILABLE)
                .Where(w => w.GamingPC.ListingState == GamingPCListingState.APPROVED && !w.GamingPC.PausedByHoster)
                .Include("GamingPC")
                .Include(i => i.GamingRigGames)
            ;

        if (requireAgentOnline)
        {
            query = query.Where(w => w.GamingPC.Agent.Online);
        }

        if (!string.IsNullOrEmpty(gameId))
        {
            query = query.Where(w => w.GamingRigGames.Any(g => g.GameId == gameId));
        }

        if (requireNetBirdIp)
        {
            // Only list rigs that have a NetBird IP assigned.
            query = query.Where(w => w.NetBirdIp != null && w.NetBirdIp != "");
        }

        // Geo-radius filter: cheap bounding box pre-filter on the lat/lng
        // columns. Callers leave lat/lng/radiusKm null to skip it.
        if (latitude.HasValue && longitude.HasValue && radiusKm is > 0)
        {
            var lat = latitude.Value;
            var lng = longitude.Value;
            const double kmPerDegLat = 111.0;
            // A degree of latitude is about 111 km, but a degree of longitude shrinks by cos(lat).
            // For example, radiusKm 55.5 at lat 60 gives deltaLatDeg 0.5 and deltaLngDeg 55.5 /
            // (111 * 0.5) = 1.0.
            var deltaLatDeg = radiusKm.Value / kmPerDegLat;
            var cosLat = Math.Cos(lat * Math.PI / 180.0);
            // Guard against /0 at the poles — there the longitude span
            // covers the whole circle.
            var deltaLngDeg = Math.Abs(cosLat) < 1e-6
                ? 180.0
                : radiusKm.Value / (kmPerDegLat * Math.Abs(cosLat));

            var minLat = lat - deltaLatDeg;
            var maxLat = lat + deltaLatDeg;
            var minLng = lng - deltaLngDeg;
            var maxLng = lng + deltaLngDeg;

            // Rigs without stored coordinates never match while the geo filter is active.
            query = query.Where(w =>
                w.Latitude != null && w.Longitude != null &&
                w.Latitude >= minLat && w.Latitude <= maxLat &&
                w.Longitude >= minLng && w.Longitude <= maxLng);
        }

        // Tiebreak on Id: both sort columns are nullable and can tie. Without
        // a deterministic tiebreak SQL returns those ties in arbitrary order,
        // which lets page-spanning ties leak rows across pages. Id-asc as the
        // tiebreak stabilises the ordering for both primary sorts.
        query = sort switch
        {
            GamingRigOfferSort.price => query.OrderBy(x => x.CreditPricePerHour).ThenBy(a => a.Id),
            GamingRigOfferSort.performence => query.OrderByDescending(x => x.ALLAVIABenchmarkScore)
                .ThenBy(a => a.Id),
            _ => query
        };

        // page is zero-based. For example, page 2 with pageSize 20 skips 40 rows.
        return query.Skip(page * pageSize).Take(pageSize).ToListAsync(token);
    }


    public async Task<List<GamingRig>> GetListAsync(GamingRigSort sort, int page, int pageSize, string gamingPcId,
        bool includeDeleted = false, CancellationToken token = default)
    {
        var query = Context.GamingRigs
            .AsNoTracking()
            .Include(i => i.GamingPC)
            .Include(i => i.GamingRigGames)
            .ThenInclude(gmg => gmg.Game)
            .AsQueryable();

        query = sort switch
        {
            GamingRigSort.internalName => query.OrderBy(x => x.InternalName),
            GamingRigSort.lastUpdate => query.OrderByDescending(x => x.LastUpdate),
            _ => query
        };

        if (!includeDeleted)
        {
            query = query.Where(o => o.State != GamingRigState.DELETED);
        }

        if (!string.IsNullOrWhiteSpace(gamingPcId))
        {
            // A non-existent PC raises GamingPCNotFoundException, so callers can tell it apart
            // from a PC with no rigs.
            if (!await Context.GamingPCs.AnyAsync(a => a.Id == gamingPcId, token))
                throw new GamingPCNotFoundException();

            query = query.Where(w => w.GamingPCId == gamingPcId);
        }

        // page is zero-based, as in the offer list.
        return await query.Skip(page * pageSize).Take(pageSize)
            .ToListAsync(token);
    }

    public async Task<(List<GamingRig> rigs, int total)> GetListForHosterAsync(string hosterId, GamingRigSort sort,
        int page, int pageSize, string gamingPcId, bool includeDeleted = false, CancellationToken token = default)
    {
        // Scoped to rigs whose parent GamingPC's HosterId matches the JWT
        // subject.
        var query = Context.GamingRigs
            .AsNoTracking()
            .Include(i => i.GamingPC)
            .Include(i => i.GamingRigGames)
            .ThenInclude(gmg => gmg.Game)
            .AsQueryable();
        query = query.Where(w => w.GamingPC.HosterId == hosterId);

        // When `includeDeleted` is false we hide rigs the hoster has
        // soft-deleted; the "show deleted" toggle calls the same endpoint
        // with `includeDeleted=true` and gets them paginated like any other
        // rig.
        if (!includeDeleted)
        {
            query = query.Where(o => o.State != GamingRigState.DELETED);
        }

        // GamingPCId filter is opt-in — lets the hoster /rigs UI drop down
        // per-PC without requiring the param.
        if (!string.IsNullOrWhiteSpace(gamingPcId))
        {
            query = query.Where(w => w.GamingPCId == gamingPcId);
        }

        // Total count of matching rigs, taken before paging.
        var total = await query.CountAsync(token);

        // With no explicit sort, the most recently updated rigs come first.
        query = sort switch
        {
            GamingRigSort.internalName => query.OrderBy(x => x.InternalName),
            _ => query.OrderByDescending(x => x.LastUpdate)
        };

        // Skip and Take apply after the count, so total and rigs can differ in size.
        var rigs = await query.Skip(page * pageSize).Take(pageSize)
            .ToListAsync(token);

        return (rigs, total);
    }

    /// <summary>
    /// Returns a single rig scoped to the supplied hoster, or <c>null</c> if
    /// either the rig doesn't exist OR the parent <see cref="GamingPC"/> is
    /// owned by a different hoster. Guards rig actions against cross-hoster
    /// mutation.
    /// </summary>
    /// <param name="id">GamingRig identifier.</param>
    /// <param name="hosterId">JWT subject — the only acceptable owner.</param>
    /// <param name="asNoTracking">
    /// True: read-only path. False: write path where EF must track for the
    /// subsequent UPDATE.
    /// </param>
    /// <param name="token">Cancellation.</param>
    public Task<GamingRig> FindForHosterAsync(string id, string hosterId, bool asNoTracking = false,
        CancellationToken token = default)
    {
        var query = Context.GamingRigs
            .Include(i => i.GamingPC)
            .Include(i => i.GamingRigGames)
            .ThenInclude(gmg => gmg.Game)
            .AsQueryable();

        if (asNoTracking)
            query = query.AsNoTracking();

        // GamingRig has no direct HosterId; the owner is GamingPC.HosterId.
        return query.FirstOrDefaultAsync(i => i.Id == id && i.GamingPC.HosterId == hosterId, token);
    }


    public async Task<List<GamingRig>> GetForCheckAsync(CancellationToken token = default)
    {
        // INITIALIZING and STOPPING_SESSION rigs are due after 10 minutes without an update,
        // RESETTING rigs after 1 minute. Resetting rigs whose PC is MAINTENANCE_FAILED are left
        // out.
        return await Context.GamingRigs.AsNoTracking().Include(i => i.GamingPC)
            .Where(w => ((w.State == GamingRigState.INITIALIZING || w.State == GamingRigState.STOPPING_SESSION) &&
                         w.LastUpdate < DateTime.UtcNow.AddMinutes(-10)) ||
                        (w.State == GamingRigState.RESETTING && w.LastUpdate < DateTime.UtcNow.AddMinutes(-1) &&
                         w.GamingPC.State != GamingPCState.MAINTENANCE_FAILED))
            .ToListAsync(token);
    }

    public async Task<List<GamingRig>> GetResetFailedAsync(CancellationToken token = default)
    {
        // Returns ERROR rigs whose last update is more than a minute old.
        return await Context.GamingRigs.AsNoTracking()
            .Where(w => w.State == GamingRigState.ERROR && w.LastUpdate < DateTime.UtcNow.AddMinutes(-1))
            .ToListAsync(token);
    }

    /// <summary>
    /// Smart Plug auto-reset candidates. Restricts auto-reset to rigs whose
    /// <c>GamingPC</c> has a <c>SmartPlug</c> with consecutive resets below
    /// the cap and no pending or recent reset. Applied at the SQL layer so
    /// non-eligible rigs are not materialised into memory.
    ///
    /// Two further exclusions:
    /// (a) rigs whose PC is not in the Listing state (e.g. being wound down
    ///     by their hoster) — Smart-Plug cycling them would defeat the
    ///     wind-down.
    /// (b) <c>Starting_Failed</c> rigs are already in a terminal state
    ///     requiring operator intervention.
    /// </summary>
    private IQueryable<GamingRig> WhereSmartPlugResettable(IQueryable<GamingRig> query)
    {
        // The startup window threshold lives in Constants.SmartPlug.
        var startupCutoff =
            DateTime.UtcNow - Constants.SmartPlug.AgentStartupThreshold;

        return query
            .Where(x => x.GamingPC.ListingState ==
                        GamingPCListingState.APPROVED) // (a) hoster keeps the PC listed
            .Where(x => x.State != GamingRigState.ERROR) // (b) rig in terminal failed-state awaiting operator
            .Where(x => x.GamingPC.SmartPlug != null)
            .Where(x => x.GamingPC.SmartPlug!.State == SmartPlugState.READY ||
                        x.GamingPC.SmartPlug.State == SmartPlugState.ONLINE ||
                        x.GamingPC.SmartPlug.LegacyCloudId != null)
            .Where(x => x.GamingPC.SmartPlug!.ConsecutiveResets < Constants.SmartPlug.MaxConsecutiveResets)
            // Skip rigs with a pending reset, or a reset created or completed
            // within the agent startup window.
            .Where(x => !Context.SmartPlugResets
                .Any(r =>
                    r.GamingPCId == x.GamingPCId
                    && (r.State == SmartPlugResetState.PENDING
                        || r.Created > startupCutoff
                        || r.CompletedAt > startupCutoff)))
            // Skip rigs whose latest reset failed and which have not hosted
            // a gaming session since that reset.
            .Where(x => !Context.SmartPlugResets
                .Where(r => r.GamingPCId == x.GamingPCId)
                .OrderByDescending(r => r.Created)
                .Take(1)
                .Any(r => r.State == SmartPlugResetState.FAILED
                          && !Context.GamingSessions.Any(s =>
                              s.GamingRig.GamingPCId == x.GamingPCId && s.Created > r.Created)));
    }

    public async Task<List<GamingRig>> GetAllInactiveForReset(CancellationToken token = default)
    {
        var inactivityCutoff =
            DateTime.UtcNow - Constants.SmartPlug.AgentInactivityResetInterval;

        var query = Context.GamingRigs
            .AsNoTracking()
            .Include(i => i.GamingPC)
            .Where(x => x.State != GamingRigState.INACTIVE)
            .Where(x => !x.GamingPC.Agent.Online)
            .Where(x => x.GamingPC.Agent.OnlineChangedAt < inactivityCutoff)
            .AsQueryable();

        return await WhereSmartPlugResettable(query).ToListAsync(token);
    }

    /// <summary>
    /// Detects the "Wazuh-stopped" agent state: the agent is online and
    /// reporting heartbeats, but its Wazuh agent service has not reported
    /// running for longer than the caller's threshold. Unlike
    /// <see cref="GetAllInactiveForReset"/>, this catches agents whose
    /// heartbeat path keeps them Online while the Wazuh EDR daemon is down.
    /// </summary>
    public async Task<List<GamingRig>> GetWazuhStoppedInGamingSession(
        TimeSpan stoppedFor,
        TimeSpan heartbeatFreshness,
        CancellationToken token = default)
    {
        // One clock read, so both cutoffs are measured from the same instant.
        var now = DateTime.UtcNow;
        var stoppedCutoff = now - stoppedFor;
        var heartbeatCutoff = now - heartbeatFreshness;

        var query = Context.GamingRigs
            .AsNoTracking()
            .Include(i => i.GamingPC)
            .Where(x => x.State == GamingRigState.GAMING_SESSION)
            .Where(x => x.GamingPC.Agent.Online)
            .Where(x => x.GamingPC.Agent.WazuhRunning == false)
            .Where(x => x.GamingPC.Agent.LastStatusUpdate != null &&
                        x.GamingPC.Agent.LastStatusUpdate >= heartbeatCutoff)
            // The most recent Wazuh-running report is older than the
            // threshold — i.e. Wazuh has been stopped for longer than the
            // caller's chosen window.
            .Where(x => x.GamingPC.Agent.LastWazuhRunningReport != null &&
                        x.GamingPC.Agent.LastWazuhRunningReport < stoppedCutoff)
            // Only flag once Wazuh has been observed running at least once
            // since the agent's last online transition — otherwise a fresh
            // agent boot would immediately fire this signal before the
            // first Wazuh-running heartbeat lands.
            .Where(x => x.GamingPC.Agent.LastWazuhRunningReport >
                        x.GamingPC.Agent.OnlineChangedAt)
            // Likewise, Wazuh must have been seen running since the last
            // Smart Plug reset, if there was one.
            .Where(x => x.GamingPC.SmartPlug == null ||
                        x.GamingPC.SmartPlug.LastResetAt == null ||
                        x.GamingPC.Agent.LastWazuhRunningReport > x.GamingPC.SmartPlug.LastResetAt);

        return await query.ToListAsync(token);
    }

    public async Task<List<GamingRig>> GetAllBlockedForReset(CancellationToken token = default)
    {
        var inactivityCutoff =
            DateTime.UtcNow - Constants.SmartPlug.AgentInactivityResetInterval;

        var query = Context.GamingRigs
            .AsNoTracking()
            .Include(i => i.GamingPC)
            .Where(x => x.State == GamingRigState.STOPPING_SESSION)
            .Where(x => x.RigStateChangedAt > x.GamingPC.Agent.OnlineChangedAt)
            .Where(x => x.RigStateChangedAt < inactivityCutoff)
            .AsQueryable();

        return await WhereSmartPlugResettable(query).ToListAsync(token);
    }

    public async Task<List<GamingRig>> GetAllAgentStateStuckForReset(CancellationToken token = default)
    {
        var stateStuckCutoff =
            DateTime.UtcNow - Constants.SmartPlug.AgentStateStuckThreshold;

        var query = Context.GamingRigs
            .AsNoTracking()
            .Include(i => i.GamingPC)
            .Where(x => x.State == GamingRigState.STOPPING_SESSION)
            .Where(x => x.RigStateChangedAt < stateStuckCutoff)
            .AsQueryable();

        return await WhereSmartPlugResettable(query).ToListAsync(token);
    }

    public async Task<GamingRig> GetNextAsync(string id, GamingRigOfferSort sort, CancellationToken token = default)
    {
        // FirstAsync throws when the current id does not exist, rather than returning null.
        var curr = await Context.GamingRigs.AsNoTracking().FirstAsync(x => x.Id == id, token);

        var query = Context.GamingRigs
            .AsNoTracking()
            .Where(w => w.State == GamingRigState.AVAILABLE)
            .Where(w => w.GamingPC.ListingState == GamingPCListingState.APPROVED && !w.GamingPC.PausedByHoster);

        // Tiebreak on Id mirrors GetListAsync. The next-neighbour query encodes
        // the same sort plus `id > curr.Id` among equal sort values to walk forward.
        query = sort switch
        {
            GamingRigOfferSort.price => query.OrderBy(x => x.CreditPricePerHour).ThenBy(a => a.Id),
            GamingRigOfferSort.performence => query.OrderByDescending(x => x.ALLAVIABenchmarkScore)
                .ThenBy(a => a.Id),
            _ => query
        };

        // Price sorts ascending, so the next rig has a higher price. Performance sorts descending,
        // so the next rig has a lower score. On equal values the next rig has a greater Id,
        // matching the ThenBy(Id) order. Unknown sorts return null.
        return sort switch
        {
            GamingRigOfferSort.price => await query.FirstOrDefaultAsync(
                x => x.CreditPricePerHour > curr.CreditPricePerHour ||
                     (x.CreditPricePerHour == curr.CreditPricePerHour && x.Id.CompareTo(curr.Id) > 0),
                token),
            GamingRigOfferSort.performence => await query.FirstOrDefaultAsync(
                x => x.ALLAVIABenchmarkScore < curr.ALLAVIABenchmarkScore ||
                     (x.ALLAVIABenchmarkScore == curr.ALLAVIABenchmarkScore && x.Id.CompareTo(curr.Id) > 0), token),
            _ => null
        };
    }

    public async Task<GamingRig> GetByVMName(string vmName, CancellationToken token = default)
    {
        // Tracked and without related data; null when no rig has this VM name.
        return await Context.GamingRigs.FirstOrDefaultAsync(x => x.VmName == vmName, token);
    }

    public async Task<GamingRig> GetForUpdateAsync(string id, CancellationToken token = default)
    {
        var noWaitParam = new NpgsqlParameter("@id", NpgsqlTypes.NpgsqlDbType.Varchar)
        {
            Value = id
        };

        // FOR UPDATE NOWAIT makes PostgreSQL fail at once with an error if another transaction
        // already holds this row's lock, instead of waiting. The lock lasts only as long as the
        // caller's transaction, so without an open transaction it is released when this statement
        // ends.
        var exists = await GetFromSqlAsync("SELECT * FROM gaming_rigs where id = @id FOR UPDATE NOWAIT", noWaitParam)
            .FirstOrDefaultAsync(token);
        if (exists == null)
        {
            return null;
        }

        // The raw locking read is only an existence check; this second query loads the same row
        // with its games and PC through the context, tracked, so the caller's changes become an
        // UPDATE.
        var retValue = await Context.GamingRigs
            .Include(gr => gr.GamingRigGames)
            .Include(gr => gr.GamingPC)
            .FirstOrDefaultAsync(gr => gr.Id == id, token);
        return retValue;
    }


    public async Task<int> GetNextRigNumberAsync(CancellationToken token = default)
    {
        // The numeric suffix cannot be parsed in SQL, so all matching names are loaded and scanned
        // in memory.
        var lastRig = await Context.GamingRigs
            .AsNoTracking()
            .Where(r => r.InternalName != null && r.InternalName.StartsWith("PC-"))
            .Select(r => r.InternalName)
            .ToListAsync(token);

        var maxNumber = 0;
        foreach (var name in lastRig)
        {
            // Non-numeric suffixes are skipped. For example, PC-3, PC-12 and PC-abc give a maximum
            // of 12, so 13 is returned; with no matching names the result is 1.
            if (int.TryParse(name.Substring("PC-".Length), out var num) && num > maxNumber)
                maxNumber = num;
        }

        return maxNumber + 1;
    }


    /// <summary>
    /// Narrow read used to verify the caller-supplied GamingPCId corresponds
    /// to a rig before touching Smart Plug credentials. Returns null when the
    /// PC isn't managed by any rig.
    /// </summary>
    public async Task<string> FindIdByGamingPcIdAsync(string gamingPCId, CancellationToken token = default)
    {
        return await Context.GamingRigs
            .AsNoTracking()
            .Where(x => x.GamingPCId == gamingPCId)
            .Select(x => x.Id)
            .FirstOrDefaultAsync(token);
    }

    public async Task<GamingRig> FindByGamingPcIdAsync(string gamingPCId, CancellationToken token = default)
    {
        // Tracked, with the PC and games loaded, for callers that modify the rig.
        return await Context.GamingRigs
            .Include(gr => gr.GamingPC)
            .Include(gr => gr.GamingRigGames)
            .ThenInclude(gmg => gmg.Game)
            .FirstOrDefaultAsync(x => x.GamingPCId == gamingPCId, token);
    }

    public Task<List<GamingRig>> GetForUpdateByGamingPcIdAsync(string gamingPCId, CancellationToken token = default)
    {
        var gamingPcParam = new NpgsqlParameter("@gamingPCId", NpgsqlTypes.NpgsqlDbType.Varchar) { Value = gamingPCId };
        // Plain FOR UPDATE, unlike GetForUpdateAsync, waits for competing locks on these rows
        // instead of failing. Every rig of the PC is returned, possibly none.
        return GetFromSqlAsync("SELECT * FROM gaming_rigs WHERE gaming_pc_id = @gamingPCId FOR UPDATE", gamingPcParam)
            .Include(gr => gr.GamingRigGames)
            .Include(gr => gr.GamingPC)
            .ToListAsync(token);
    }
}
