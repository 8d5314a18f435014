using JalnoNia.Web.Domain;
using Microsoft.EntityFrameworkCore;

namespace JalnoNia.Web.Infrastructure.Repositories;

public abstract class BaseRepository<TEntity> where TEntity : class
{
    protected BaseRepository(TorrariaWebDbContext context)
    {
        Context = context;
    }

    protected TorrariaWebDbContext Context { get; }

    protected DbSet<TEntity> Set => Context.Set<TEntity>();

    public virtual async Task<TEntity?> FindAsync(string id, bool asNoTracking = false,
        CancellationToken cancellationToken = default)
    {
        var query = asNoTracking ? Set.AsNoTracking() : Set;
        return await query.FirstOrDefaultAsync(e => EF.Property<string>(e, "Id") == id, cancellationToken);
    }

    public virtual Task<List<TEntity>> ListAsync(bool asNoTracking = false, CancellationToken token = default) =>
        (asNoTracking ? Set.AsNoTracking() : Set).ToListAsync(token);

    public async Task AddAsync(TEntity entity, CancellationToken cancellationToken = default) =>
        await Set.AddAsync(entity, cancellationToken);

    public TEntity Update(TEntity entity, CancellationToken cancellationToken = default) => Set.Update(entity).Entity;

    public void Update(params TEntity[] entities) => Set.UpdateRange(entities);

    public async Task<bool> RemoveAsync(string id, CancellationToken cancellationToken = default)
    {
        var entity = await FindAsync(id, cancellationToken: cancellationToken);
        if (entity == null)
        {
            return false;
        }

        Set.Remove(entity);
        return true;
    }

    public async Task<EventLog> AddEventLogAsync(EventLog eventLog, CancellationToken cancellationToken = default)
    {
        await Context.EventLogs.AddAsync(eventLog, cancellationToken);
        return eventLog;
    }

    public Task<T?> GetEntityAsync<T>(string id, CancellationToken cancellationToken = default) where T : BaseEntity =>
        Context.Set<T>().FirstOrDefaultAsync(e => e.Id == id, cancellationToken);

    protected IQueryable<TEntity> GetFromSqlAsync(string sql, params object[] parameters) =>
        Set.FromSqlRaw(sql, parameters);

    protected IQueryable<T> GetFromSqlAsync<T>(string sql, params object[] parameters) where T : class =>
        Context.Set<T>().FromSqlRaw(sql, parameters);
}
