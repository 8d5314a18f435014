/*
 * Integration tests check that the unit of work commits its work through repositories, joins
 * nested transactions, rolls back on failure, and that a data migration links gamers to users.
 * Each test writes in one service scope and reads back in a fresh scope, so results come from the
 * database rather than from a tracked context.
 */
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Migrations;
using JalnoNia.Web.Infrastructure.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace JalnoNia.Web.Service.Tests;

/// <summary>
/// Tests in the "Program" collection share one ProgramFixture and xUnit does not run them in
/// parallel with each other.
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
            // InScopeAsync expects a result, so a dummy zero is returned.
            return 0;
        });

        // A second scope gives a fresh context, so the gamer and its log must have been committed
        // to be found.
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
        // The exception has to escape ExecuteInTransactionAsync and InScopeAsync for ThrowsAsync
        // to pass.
        await Assert.ThrowsAsync<InvalidOperationException>(() => program.InScopeAsync<int>(async services =>
        {
            var unitOfWork = services.GetRequiredService<IUnitOfWork>();
            await unitOfWork.ExecuteInTransactionAsync(async () =>
            {
                await unitOfWork.GetRepository<GamerRepository>().AddAsync(gamer, default);
                // Saving before the throw means a row really reaches the database, so finding
                // nothing afterwards shows a rollback rather than unsaved changes.
                await unitOfWork.SaveChangesAsync(default);
                throw new InvalidOperationException();
            });
            return 0;
        }));

        Assert.Null(await program.InScopeAsync(services =>
            services.GetRequiredService<GamerRepository>().FindAsync(gamer.Id, true)));
    }

    [Fact]
    public async Task AddUserGamerRelationLinksExistingGamersToTheirUsers()
    {
        var linked = await program.InScopeAsync(async services =>
        {
            // The migration runs on temporary tables of its time, in a transaction that is rolled back.
            var database = services.GetRequiredService<TorrariaWebDbContext>().Database;
            // The transaction is disposed without a commit, so the temporary tables and the
            // migration's changes are undone.
            await using var transaction = await database.BeginTransactionAsync();
            await database.ExecuteSqlRawAsync(
                "CREATE TEMP TABLE users (id text PRIMARY KEY, email text NOT NULL, status text);" +
                "CREATE TEMP TABLE gamers (id text PRIMARY KEY, email text NOT NULL UNIQUE, status text);" +
                "INSERT INTO users VALUES ('u1', 'a@test', 'ACTIVE');" +
                "INSERT INTO gamers VALUES ('g1', 'a@test', 'ACTIVE'), ('g2', 'b@test', 'ACTIVE');");
            // The migration's operations are turned into provider SQL and run against the
            // temporary tables instead of the real schema.
            foreach (var command in database.GetService<IMigrationsSqlGenerator>().Generate(new AddUserGamerRelation().UpOperations))
                await database.ExecuteSqlRawAsync(command.CommandText);
            // EF Core maps a scalar SqlQueryRaw result from a column named "Value", hence the
            // alias.
            return await database.SqlQueryRaw<string>("SELECT user_id AS \"Value\" FROM gamers ORDER BY id").ToListAsync();
        });
        // g1 gets user u1 through the shared email, while g2, which has no matching user, ends up
        // with user_id "g2".
        Assert.Equal(["u1", "g2"], linked);
    }
}
