using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia._Common.Enums;
using Microsoft.EntityFrameworkCore;

namespace JalnoNia.Web.Infrastructure.Repositories;

/// <summary>
/// Hoster data plus the GamingPC and GamingRig lookups tied to Hoster ownership.
/// </summary>
public class HosterRepository : BaseRepository<Hoster>
{
    public HosterRepository(TorrariaWebDbContext context) : base(context)
    {
    }

    /// <summary>
    /// Вернуть страницу значений таблицы Hoster с учетом переданных предикатов.
    /// </summary>
    /// <param name="page">Страница выборки (смешение offset / pageSize)</param>
    /// <param name="pageSize">Максимальный размер страницы</param>
    /// <param name="sort">Вариант сортировки результата</param>
    /// <param name="search">Подстрока для частичного совпадения по Email / Nickname / Id / GamerId</param>
    /// <param name="withMachinesOnly">Если true — вернуть только хосты, у которых есть игровые ПК</param>
    /// <param name="token">Токен отмены операции</param>
    public async Task<(List<Hoster> Items, int TotalCount)> GetListAsync(
        int page, int pageSize,
        HosterSort sort,
        string? search = null,
        bool withMachinesOnly = false,
        CancellationToken token = default)
    {
        // The owning Gamer is loaded with each Hoster, since search and sort read its fields.
        IQueryable<Hoster> query = Context.Hosters.AsNoTracking().Include(h => h.Gamer);

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The backslash is escaped first so the escapes added for % and _ are not doubled.
            // User wildcards then match literally: "a_b%" becomes "%a\_b\%%".
            var pattern = $"%{search.Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_")}%";
            query = query.Where(h =>
                 EF.Functions.ILike(h.Gamer.Email, pattern)
                 || (h.Gamer.Nickname != null && EF.Functions.ILike(h.Gamer.Nickname, pattern))
                 || (h.Nickname != null && EF.Functions.ILike(h.Nickname, pattern))
                 || EF.Functions.ILike(h.Id, pattern)
                 || EF.Functions.ILike(h.GamerId, pattern));
        }

        if (withMachinesOnly)
        {
            // Only PCs that are not deleted count towards "has machines".
            query = query.Where(h => Context.GamingPCs
                .Any(pc => pc.HosterId == h.Id && !pc.IsDeleted));
        }

        // Credit ties are ordered by Email, giving credit pages a stable order. Email sorts
        // ascending, the others descending.
        query = sort switch
        {
            HosterSort.email => query.OrderBy(x => x.Gamer.Email),
            HosterSort.credit => query.OrderByDescending(x => x.Credit).ThenBy(x => x.Gamer.Email),
            _ => query.OrderByDescending(x => x.LastUpdate)
        };

        var totalCount = await query.CountAsync(token);
        // page is zero-based: page 3 with pageSize 10 skips 30.
        var items = await query.Skip(page * pageSize).Take(pageSize).ToListAsync(token);
        return (items, totalCount);
    }

    /// <summary>
    /// Получить хоста по FirebaseId связанного Gamer-а
    /// </summary>
    /// <param name="firebaseId">Firebase UID гемера</param>
    /// <param name="token">Токен отмены операции</param>
    public Task<Hoster?> GetByFirebaseIdAsync(string firebaseId, CancellationToken token = default) =>
        Context.Hosters
            .AsNoTracking()
            .Include(h => h.Gamer)
            .FirstOrDefaultAsync(h => h.Gamer.FirebaseId == firebaseId, token);

    /// <summary>
    /// Найти id хоста (владельца GamingPC.Id == gamingPCId), возвращает null если не найден
    /// </summary>
    /// <param name="gamingPCId">Id GamingPC</param>
    /// <param name="token">Токен отмены операции</param>
    public Task<string?> FindIdByGamingPCIdAsync(string gamingPCId, CancellationToken token = default) =>
        Context.GamingPCs
            .Where(r => r.Id == gamingPCId)
            .Select(r => r.HosterId)
            .FirstOrDefaultAsync(token);

    /// <summary>
    /// Атомарно увеличить Credit и обновить LastUpdate через ExecuteUpdate
    /// </summary>
    /// <param name="hosterId">Id записи Hoster</param>
    /// <param name="amount">Сумма начисления</param>
    /// <param name="token">Токен отмены операции</param>
    public Task AddCreditAsync(string hosterId, decimal amount, CancellationToken token = default)
    {
        // One UPDATE computes Credit + amount in SQL, so concurrent additions are not lost. It
        // bypasses the change tracker, so a Hoster already loaded in this context keeps its old
        // Credit. An unknown id updates nothing and raises no error.
        var now = DateTime.UtcNow;
        return Context.Hosters
            .Where(h => h.Id == hosterId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(h => h.Credit, h => h.Credit + amount)
                .SetProperty(h => h.LastUpdate, now),
            token);
    }

    /// <summary>
    /// Найти хоста с обязательным наличием хотя бы одного опубликованного игрового ПК и незаблокированным owner-ом
    /// </summary>
    /// <param name="id">Id записи Hoster</param>
    /// <param name="token">Токен отмены операции</param>
    public Task<Hoster?> FindPublicAsync(string id, CancellationToken token = default) =>
        Context.Hosters.AsNoTracking()
            .Where(h => h.Id == id && !h.Gamer.IsBanned)
            .Where(h => Context.GamingPCs.Any(pc => pc.HosterId == h.Id
                                                    && !pc.IsDeleted
                                                    && (int)pc.ListingState == (int)GamingPCListingState.APPROVED))
            .FirstOrDefaultAsync(token);

    /// <summary>
    /// Проверить занят ли nickname другим хостом (без учета регистра через ToLower)
    /// </summary>
    /// <param name="nickname">Проверяемый nickname</param>
    /// <param name="hosterId">Id собственной записи Hoster (исключается из проверки)</param>
    /// <param name="token">Токен отмены операции</param>
    public Task<bool> IsNicknameTakenAsync(string nickname, string hosterId, CancellationToken token = default)
    {
        // EF.Functions.ILike не локале-безопасен: PG применяет non-C collation и матчит кириллицу случайно.
        // Через ToLower.
        var lowered = nickname.ToLowerInvariant();
        // lower() runs in the database against the invariant-lowered input. The Hoster's own row
        // and null nicknames never count as taken.
        return Context.Hosters.AnyAsync(h =>
            h.Id != hosterId && h.Nickname != null && h.Nickname.ToLower() == lowered,
        token);
    }
    
    /// <summary>
    /// Найти запись по id с нагрузкой владельца-геймера
    /// </summary>
    /// <param name="id">Id записи Hoster</param>
    /// <param name="asNoTracking">Флаг AsNoTracking</param>
    /// <param name="token">Токен отмены операции</param>
    public override Task<Hoster?> FindAsync(string id, bool asNoTracking = false, CancellationToken token = default)
    {
        // Loads the owning Gamer with the Hoster. Returns null when no row matches.
        IQueryable<Hoster> query = Context.Hosters.Include(h => h.Gamer);
        if (asNoTracking)
            query = query.AsNoTracking();
        
        return query.FirstOrDefaultAsync(h => h.Id == id, token);
    }

    /// <summary>
    /// Подсчет количества игровых ПК хоста
    /// </summary>
    /// <param name="hosterId">Id записи Hoster</param>
    /// <param name="token">Токен отмены операции</param>
    public Task<int> CountGamingPCsAsync(string hosterId, CancellationToken token = default)
        => Context.GamingPCs.CountAsync(x => x.HosterId == hosterId && !x.IsDeleted, token);

    /// <summary>The hoster's deleted gaming PCs stop holding it: their HosterId is cleared.</summary>
    public Task<int> ReleaseDeletedGamingPCsAsync(string hosterId, CancellationToken token = default)
        => Context.GamingPCs.Where(x => x.HosterId == hosterId && x.IsDeleted)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.HosterId, (string?)null), token);

    /// <summary>
    /// Подсчет количества игровых ПК по состоянию публикации для набора хостов одним запросом GROUP BY
    /// </summary>
    /// <param name="hosterIds">Список id записей Hoster</param>
    /// <param name="token">Токен отмены операции</param>
    public async Task<Dictionary<string, Dictionary<GamingPCListingState, int>>> CountGamingPCsByListingAsync(
        IReadOnlyCollection<string> hosterIds, CancellationToken token = default)
    {
        // One GROUP BY query over non-deleted PCs. A Hoster with no such PCs is absent from the
        // result, and a listing state with no PCs is absent from its inner dictionary.
        var flat = await Context.GamingPCs
            .Where(pc => pc.HosterId != null && hosterIds.Contains(pc.HosterId) && !pc.IsDeleted)
            .GroupBy(pc => new { pc.HosterId, pc.ListingState })
            .Select(g => new { g.Key.HosterId, g.Key.ListingState, Count = g.Count() })
            .ToListAsync(token);

        // Null HosterIds were excluded by the query, so the ! operator holds here.
        return flat
            .GroupBy(r => r.HosterId!)
            .ToDictionary(g => g.Key,
                g => g.ToDictionary(r => r.ListingState, r => r.Count));
    }
    
    /// <summary>
    /// Получить все не удалённые ПК гемера
    /// </summary>
    /// <param name="gamerId">Id учетной записи гемера</param> 
    /// <param name="token">Токен отмены операции</param>
    public Task<List<GamingPC>> GetGamingPCsByGamerIdAsync(string gamerId, CancellationToken token = default)
        => Context.GamingPCs
            .Where(pc => pc.Hoster != null && pc.Hoster.GamerId == gamerId && !pc.IsDeleted)
            .ToListAsync(token);

    /// <summary>
    /// Null when the rig does not exist or its PC has no Hoster.
    /// </summary>
    public Task<string?> FindIdByGamingRigIdAsync(string gamingRigId, CancellationToken token = default) =>
        Context.GamingRigs
            .Where(r => r.Id == gamingRigId)
            .Select(r => r.GamingPC!.HosterId)
            .FirstOrDefaultAsync(token);
}
