/*
 * Hands out repositories that share one DbContext and wraps work in a database transaction. Only
 * the call that opened the transaction saves changes and commits, after its operation finishes.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace JalnoNia.Web.Infrastructure;

public interface IUnitOfWork
{
    TRepository GetRepository<TRepository>();
    Task SaveChangesAsync(CancellationToken cancellationToken);
    Task ExecuteInTransactionAsync(Func<Task> operation, CancellationToken cancellationToken = default);
    Task<TResult> ExecuteInTransactionAsync<TResult>(Func<Task<TResult>> operation, CancellationToken cancellationToken = default);
}

/// <summary>
/// The scoped unit of work: repositories share its context; an inner ExecuteInTransactionAsync joins the
/// transaction already open.
/// </summary>
public class UnitOfWork : IUnitOfWork
{
	private readonly TorrariaWebDbContext context;
	private readonly ConcurrentDictionary<Type, object> repositories = new();

	public UnitOfWork(TorrariaWebDbContext context)
	{
		this.context = context;
	}

	/// <summary>
	/// Each repository type is built once through a public constructor that takes the context, then
	/// reused; a type without such a constructor throws on first request.
	/// </summary>
	public TRepository GetRepository<TRepository>() =>
		(TRepository)repositories.GetOrAdd(typeof(TRepository), type => Activator.CreateInstance(type, context)!);

	public Task SaveChangesAsync(CancellationToken cancellationToken) => context.SaveChangesAsync(cancellationToken);

	public Task ExecuteInTransactionAsync(Func<Task> operation, CancellationToken cancellationToken = default) =>
		ExecuteInTransactionAsync(async () =>
		{
			// The true result is discarded; it only lets the void overload reuse the generic one.
			await operation();
			return true;
		}, cancellationToken);

	public async Task<TResult> ExecuteInTransactionAsync<TResult>(Func<Task<TResult>> operation,
		CancellationToken cancellationToken = default)
	{
		if (context.Database.CurrentTransaction != null)
		{
			return await operation();
		}

		// If the operation or the save throws, the transaction is disposed without a commit and
		// rolls back; the cancellation token reaches EF but not the operation.
		await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
		var result = await operation();
		await context.SaveChangesAsync(cancellationToken);
		await transaction.CommitAsync(cancellationToken);
		return result;
	}
}
