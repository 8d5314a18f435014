/*
 * Tests for the gamer and hoster account commands. Each command goes through the program fixture's
 * MediatR, and the database is read back through a separate scope to check what was stored. A few
 * helpers build the test data: they create a hoster (with its gamer) for a fresh GUID-based
 * Firebase id, or insert gaming PCs directly. Fresh ids, emails and nicknames keep the tests in
 * the shared "Program" collection from colliding over one database. Most tests also check the
 * refusal each command gives for an unknown id or invalid input.
 */
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Commands;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace JalnoNia.Web.Service.Tests;

/// <summary>Gamer and hoster accounts: the jobs run through the program's MediatR in a scope of its host.</summary>
[Collection("Program")]
public class AccountTests(ProgramFixture program)
{
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so ids, emails and nickname suffixes
    /// differ between tests sharing the database.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Builds the email as id@test, so a second hoster from this helper never hits the
    /// duplicate-email refusal checked below.
    /// </summary>
    private Task<Hoster> EnsureHosterAsync(string? nickname = null)
    {
        var firebaseId = NewId();
        return program.SendAsync(new EnsureHosterCommand(firebaseId, $"{firebaseId}@test", nickname));
    }

    /// <summary>
    /// Each query gets its own scope of the host, so it sees what the commands committed rather
    /// than entities tracked in a command's scope.
    /// </summary>
    private Task<T> InDbAsync<T>(Func<TorrariaWebDbContext, Task<T>> query) =>
        program.InScopeAsync(services => query(services.GetRequiredService<TorrariaWebDbContext>()));

    private Task<List<EventLog>> GamerLogsAsync(string gamerId) =>
        InDbAsync(db => db.EventLogs.AsNoTracking().Where(l => l.GamerId == gamerId).ToListAsync());

    /// <summary>
    /// Inserts the PC and its Agent straight through the context, without any command, so a test
    /// can start from any listing state; the same saved instance is returned so later steps can use
    /// its Id.
    /// </summary>
    private async Task<GamingPC> AddGamingPCAsync(string hosterId, GamingPCListingState listingState)
    {
        var pc = new GamingPC
        {
            HosterId = hosterId, ListingState = listingState, Created = DateTime.UtcNow, LastUpdate = DateTime.UtcNow,
            Agent = new Agent { CreatedAt = DateTime.UtcNow }
        };
        // The lambda returns SaveChangesAsync's Task<int>, so InDbAsync is used here with T as int
        // and the count is discarded.
        await InDbAsync(db =>
        {
            db.GamingPCs.Add(pc);
            return db.SaveChangesAsync();
        });
        return pc;
    }

    [Fact]
    public async Task EnsureHosterCreatesTheGamerOfANewFirebaseIdOnce()
    {
        var firebaseId = NewId();
        var hoster = await program.SendAsync(new EnsureHosterCommand(firebaseId, $"{firebaseId}@test", "Nick"));

        Assert.Equal(firebaseId, hoster.Gamer!.FirebaseId);
        Assert.Equal("Nick", hoster.Gamer.Nickname);
        Assert.Equal(Currency.USD, hoster.Gamer.Currency);
        Assert.Contains(await GamerLogsAsync(hoster.GamerId!), l => l.Description == "The gamer has been registered.");

        // A second call finds the hoster; a new Firebase id with another's email is refused.
        Assert.Equal(hoster.Id, (await program.SendAsync(new EnsureHosterCommand(firebaseId, "other@test", null))).Id);
        // An email already held by a gamer is refused under a new Firebase id.
        await Assert.ThrowsAsync<DuplicateGamerEmailException>(() =>
            program.SendAsync(new EnsureHosterCommand(NewId(), $"{firebaseId}@test", null)));
        // An unknown Firebase id with an empty email is refused with GamerNotFoundException rather
        // than creating a gamer.
        await Assert.ThrowsAsync<GamerNotFoundException>(() => program.SendAsync(new EnsureHosterCommand(NewId(), "", null)));
    }

    [Fact]
    public async Task HosterMaxRigsAndNickname()
    {
        var hoster = await EnsureHosterAsync();
        var other = await EnsureHosterAsync();

        // The hoster id is set through SetHosterId, not through the object initializer like
        // MaxRigs.
        var maxRigs = new UpdateHosterCommand { MaxRigs = 12 };
        maxRigs.SetHosterId(hoster.Id);
        Assert.Equal(12, (await program.SendAsync(maxRigs)).MaxRigs);

        Task<Hoster> SetNickname(Hoster h, string nickname)
        {
            var command = new UpdateHosterNicknameCommand { Nickname = nickname };
            command.SetHosterId(h.Id);
            return program.SendAsync(command);
        }

        var name = "Rig" + NewId()[..8];
        // The padded input comes back without its spaces, so the command trims the nickname before
        // storing it.
        Assert.Equal(name, (await SetNickname(hoster, $"  {name} ")).Nickname);
        await Assert.ThrowsAsync<InvalidHosterNicknameException>(() => SetNickname(other, "x"));
        await Assert.ThrowsAsync<HosterNicknameReservedException>(() => SetNickname(other, "The Elnerel Team"));
        await Assert.ThrowsAsync<HosterNicknameReservedException>(() => SetNickname(other, "M.O.G"));
        // The upper-cased copy of a taken name is refused, so the uniqueness check ignores case.
        await Assert.ThrowsAsync<HosterNicknameTakenException>(() => SetNickname(other, name.ToUpperInvariant()));

        // The read-back confirms that both updates were saved, not only set on the returned
        // entity.
        var stored = await InDbAsync(db => db.Hosters.AsNoTracking().SingleAsync(h => h.Id == hoster.Id));
        Assert.Equal((12, name), (stored.MaxRigs, stored.Nickname));
        // An empty nickname clears it.
        Assert.Null((await SetNickname(hoster, " ")).Nickname);
    }

    [Fact]
    public async Task OfTwoHostersRacingForOneNicknameOneIsRefused()
    {
        var name = "Race" + NewId()[..8];
        // Four new hosters ask at once for one name, half in its original case and half
        // lowercased. Because case is ignored, all four compete for the same name. Each attempt
        // yields true if it was stored and false on HosterNicknameTakenException; any other
        // exception fails Task.WhenAll.
        var attempts = await Task.WhenAll(Enumerable.Range(0, 4).Select(async i =>
        {
            var command = new UpdateHosterNicknameCommand { Nickname = i % 2 == 0 ? name : name.ToLowerInvariant() };
            command.SetHosterId((await EnsureHosterAsync()).Id);
            try { await program.SendAsync(command); return true; }
            catch (HosterNicknameTakenException) { return false; }
        }));

        // Exactly one of the four attempts may succeed.
        Assert.Single(attempts, won => won);
    }

    [Fact]
    public async Task DeleteHosterOnlyWithoutGamingPCs()
    {
        var hoster = await EnsureHosterAsync();
        Assert.Equal(hoster.Id, (await program.SendAsync(new DeleteHosterCommand(hoster.Id))).Id);
        Assert.False(await InDbAsync(db => db.Hosters.AnyAsync(h => h.Id == hoster.Id)));
        // Deleting an id that is already gone is refused as not found.
        await Assert.ThrowsAsync<HosterNotFoundException>(() => program.SendAsync(new DeleteHosterCommand(hoster.Id)));

        var owner = await EnsureHosterAsync();
        var pc = await AddGamingPCAsync(owner.Id, GamingPCListingState.APPROVED);
        // One APPROVED PC is enough to block the delete.
        await Assert.ThrowsAsync<HosterHasGamingPCsException>(() => program.SendAsync(new DeleteHosterCommand(owner.Id)));

        // Its deleted PCs no longer hold it.
        await program.SendAsync(new DeleteGamingPCCommand(pc.Id));
        // After DeleteGamingPCCommand the hoster can go, and the PC row stays in the table with
        // its HosterId cleared.
        await program.SendAsync(new DeleteHosterCommand(owner.Id));
        Assert.Null((await InDbAsync(db => db.GamingPCs.AsNoTracking().SingleAsync(p => p.Id == pc.Id))).HosterId);
    }

    [Fact]
    public async Task UpdateGamerChangesNicknameAndRefusesAnUnsupportedCurrency()
    {
        var gamer = (await EnsureHosterAsync()).Gamer!;

        // A lowercase "usd" is accepted, so the currency code is matched without regard to case.
        var updated = await program.SendAsync(new UpdateGamerCommand { Id = gamer.FirebaseId!, Nickname = "Renamed", Currency = "usd" });
        Assert.Equal("Renamed", updated.Nickname);
        Assert.Contains(await GamerLogsAsync(gamer.Id), l => l.Description == "Gamer updated his/her profile.");

        // Currency has only USD, so any other currency is refused as unsupported, before or after credit moved.
        await program.SendAsync(ManualCredit(gamer.Id, 5m));
        await Assert.ThrowsAsync<UnsupportedCurrencyException>(() =>
            program.SendAsync(new UpdateGamerCommand { Id = gamer.FirebaseId!, Currency = "EUR" }));
        await Assert.ThrowsAsync<GamerNotFoundException>(() =>
            program.SendAsync(new UpdateGamerCommand { Id = NewId(), Currency = "USD" }));
    }

    [Fact]
    public async Task BanBansTheHostersGamingPCsAndUnbanRestoresTheirListing()
    {
        var hoster = await EnsureHosterAsync();
        var approved = await AddGamingPCAsync(hoster.Id, GamingPCListingState.APPROVED);
        var pending = await AddGamingPCAsync(hoster.Id, GamingPCListingState.PENDING);
        // The score is set to 7 with a direct update, so the ban's reset to 0 shows in the
        // assertion below.
        await InDbAsync(db => db.Gamers.Where(g => g.Id == hoster.GamerId).ExecuteUpdateAsync(s => s.SetProperty(g => g.Score, 7)));

        // The acting user's name passed to SendAsync is what ends up in BannedBy.
        var banned = await program.SendAsync(new SetGamerBanCommand { GamerId = hoster.GamerId!, IsBanned = true, Reason = "cheating" },
            userId: "manager", name: "Mia Manager");
        Assert.True(banned.IsBanned);
        Assert.Equal(("cheating", "Mia Manager", 0), (banned.BanReason, banned.BannedBy, banned.Score));

        var states = await InDbAsync(db => db.GamingPCs.AsNoTracking().Where(pc => pc.HosterId == hoster.Id)
            .ToDictionaryAsync(pc => pc.Id, pc => pc.ListingState));
        // The approved PC and the pending one both turn BANNED.
        Assert.All(states.Values, s => Assert.Equal(GamingPCListingState.BANNED, s));

        var unbanned = await program.SendAsync(new SetGamerBanCommand { GamerId = hoster.GamerId!, IsBanned = false },
            userId: "manager", name: "Mia Manager");
        Assert.False(unbanned.IsBanned);
        Assert.Null(unbanned.BannedBy);

        states = await InDbAsync(db => db.GamingPCs.AsNoTracking().Where(pc => pc.HosterId == hoster.Id)
            .ToDictionaryAsync(pc => pc.Id, pc => pc.ListingState));
        // Unbanning gives each PC back the state it had before the ban, not one common state.
        Assert.Equal(GamingPCListingState.APPROVED, states[approved.Id]);
        Assert.Equal(GamingPCListingState.PENDING, states[pending.Id]);
        Assert.Contains(await GamerLogsAsync(hoster.GamerId!), l => l.Description == "Gamer was unbanned." && l.ManagerFullName == "Mia Manager");

        await Assert.ThrowsAsync<GamerNotFoundException>(() =>
            program.SendAsync(new SetGamerBanCommand { GamerId = NewId(), IsBanned = true }));
    }

    [Fact]
    public async Task ChangeGamerScoreAddsPointsOrSetsTheTargetAndSkipsBannedGamers()
    {
        var gamer = (await EnsureHosterAsync()).Gamer!;
        var session = new GamingSession { GamerId = gamer.Id, State = GamingSessionState.TERMINATED, Created = DateTime.UtcNow, LastUpdate = DateTime.UtcNow };
        await InDbAsync(db =>
        {
            db.GamingSessions.Add(session);
            return db.SaveChangesAsync();
        });

        // The way its senders call it: gamer and session loaded in the job's scope.
        Task<(int Gamer, int Session)> ChangeScore(GamerScoreType type) => program.InScopeAsync(async services =>
        {
            // Gamer and session are loaded through this scope's unit of work, so the command gets
            // entities tracked where it runs.
            var unitOfWork = services.GetRequiredService<IUnitOfWork>();
            var g = await unitOfWork.GetRepository<GamerRepository>().FindAsync(gamer.Id);
            var s = await unitOfWork.GetRepository<GamingSessionRepository>().GetForUpdateAsync(session.Id);
            await services.GetRequiredService<IMediator>().Send(new ChangeGamerScoreCommand(g!, s!, type));
            // The scores are read in a separate scope to see what the command saved.
            return await InDbAsync(async db => (
                (await db.Gamers.AsNoTracking().SingleAsync(x => x.Id == gamer.Id)).Score,
                (await db.GamingSessions.AsNoTracking().SingleAsync(x => x.Id == session.Id)).GamerScore));
        });

        // Both scores start at 0 and then go 10, 0 and -40 in turn, the gamer's and the session's
        // always changing together.
        Assert.Equal((10, 10), await ChangeScore(GamerScoreType.PaidMinutesOver60));
        Assert.Equal((0, 0), await ChangeScore(GamerScoreType.Stuck));
        Assert.Equal((-40, -40), await ChangeScore(GamerScoreType.TosViolation));

        // This ban sets BannedBy in the command itself instead of passing a user to SendAsync.
        await program.SendAsync(new SetGamerBanCommand { GamerId = gamer.Id, IsBanned = true, BannedBy = "test" });
        // The ban has already reset the gamer's score to 0, and after it a score change moves
        // neither value: the gamer stays at 0 and the session keeps -40.
        Assert.Equal((0, -40), await ChangeScore(GamerScoreType.PaidMinutesOver30));
    }

    /// <summary>
    /// The gamer id is set through SetGamerId, in the same way hoster commands use SetHosterId.
    /// </summary>
    private static CreateCreditTransactionGamerCommand ManualCredit(string gamerId, decimal amount)
    {
        var command = new CreateCreditTransactionGamerCommand { CreditAmount = amount, InternalNote = "goodwill" };
        command.SetGamerId(gamerId);
        return command;
    }

    [Fact]
    public async Task ManualCreditTransactionAddsToTheBalance()
    {
        var gamer = (await EnsureHosterAsync()).Gamer!;

        // The two changes add up: 25.5 plus -5 leaves a credit of 20.5.
        await program.SendAsync(ManualCredit(gamer.Id, 25.5m), userId: "manager", name: "Mia Manager");
        await program.SendAsync(ManualCredit(gamer.Id, -5m), userId: "manager", name: "Mia Manager");

        Assert.Equal(20.5m, await InDbAsync(db => db.Gamers.Where(g => g.Id == gamer.Id).Select(g => g.Credit).SingleAsync()));
        var transactions = await InDbAsync(db => db.CreditTransactions.AsNoTracking().Where(t => t.GamerId == gamer.Id).ToListAsync());
        // The amounts are sorted because the query gives the rows in no fixed order.
        Assert.Equal(new[] { -5m, 25.5m }, transactions.Select(t => t.CreditAmount).Order());
        Assert.All(transactions, t => Assert.Equal(CreditTransactionType.MANUAL_CHANGE, t.Type));
        // The metadata holds the amount as the string "25.5".
        Assert.Contains(await GamerLogsAsync(gamer.Id), l => l.ManagerFullName == "Mia Manager"
            && l.Metadata.Any(m => m.Key == "creditAmount" && m.Value == "25.5"));

        // A credit change for an unknown gamer id is refused.
        await Assert.ThrowsAsync<GamerNotFoundException>(() => program.SendAsync(ManualCredit(NewId(), 1m)));
    }
}
