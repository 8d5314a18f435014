/*
 * Exercises the unit of work against the program's database through ProgramFixture scopes. The
 * first test writes a gamer and an event log inside nested ExecuteInTransactionAsync calls, then
 * reads both back in a fresh scope, so the data must have been committed and not only tracked. The
 * second saves inside a transaction that throws, then checks from another scope that the saved
 * gamer is gone.
 */
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;

namespace JalnoNia.Web.Service.Tests;

/// <summary>
/// The shared "Program" collection gives these tests the same ProgramFixture instance and keeps
/// them from running in parallel with other classes in that collection.
/// </summary>
[Collection("Program")]
public class InfrastructureTests(ProgramFixture program)
{
    [Fact]
    public async Task UnitOfWorkSavesThroughRepositoryAndNestedTransactionJoins()
    {
        var gamer = new Gamer { Email = "uow@test", FirebaseId = Guid.NewGuid().ToString(), Created = DateTime.UtcNow, LastUpdate = DateTime.UtcNow };
        await program.InScopeAsync(async services =>
        {
            var unitOfWork = services.GetRequiredService<IUnitOfWork>();
            await unitOfWork.ExecuteInTransactionAsync(async () =>
            {
                await unitOfWork.GetRepository<GamerRepository>().AddAsync(gamer, default);
                // An inner transaction joins the open one.
                await unitOfWork.ExecuteInTransactionAsync(() =>
                    unitOfWork.GetRepository<GamerRepository>().AddEventLogAsync(new EventLog
                    {
                        Severity = EventLogSeverity.INFO, GamerId = gamer.Id, Created = DateTime.UtcNow,
                        Metadata = [new Metadata { Key = "k", Value = "v" }]
                    }, default));
            });
            // A directly injected repository shares the unit of work's context.
            Assert.Same(unitOfWork.GetRepository<GamerRepository>(), services.GetRequiredService<GamerRepository>());
            return 0;
        });

        // A second scope gets a new context, so these reads reach the database and show that the
        // outer transaction committed both rows.
        var (stored, log) = await program.InScopeAsync(async services =>
        {
            var repository = services.GetRequiredService<IUnitOfWork>().GetRepository<GamerRepository>();
            var logs = await services.GetRequiredService<EventLogRepository>().ListAsync(true);
            return (await repository.FindAsync(gamer.Id, true), logs.Single(l => l.GamerId == gamer.Id));
        });
        Assert.Equal("uow@test", stored!.Email);
        Assert.Equal("v", log.Metadata.Single().Value);
    }

    [Fact]
    public async Task FailedTransactionRollsBack()
    {
        var gamer = new Gamer { Email = "rollback@test", Created = DateTime.UtcNow, LastUpdate = DateTime.UtcNow };
        await Assert.ThrowsAsync<InvalidOperationException>(() => program.InScopeAsync<int>(async services =>
        {
            var unitOfWork = services.GetRequiredService<IUnitOfWork>();
            await unitOfWork.ExecuteInTransactionAsync(async () =>
            {
                await unitOfWork.GetRepository<GamerRepository>().AddAsync(gamer, default);
                // SaveChangesAsync flushes the gamer inside the transaction, so its absence later
                // shows a rollback and not changes that were never sent.
                await unitOfWork.SaveChangesAsync(default);
                throw new InvalidOperationException();
            });
            return 0;
        }));

        // The lookup runs in a new scope, using the Id the gamer carried into the failed
        // transaction. Null means the insert did not survive.
        Assert.Null(await program.InScopeAsync(services =>
            services.GetRequiredService<GamerRepository>().FindAsync(gamer.Id, true)));
    }
}
