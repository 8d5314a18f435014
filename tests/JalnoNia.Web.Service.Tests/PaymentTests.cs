using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using JalnoNia._Common.CommandResults.Payments;
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Commands.Payments;
using JalnoNia.Web.Service.Events;
using MediatR;

namespace JalnoNia.Web.Service.Tests;

/// <summary>Buying credit with Stripe (job 17) against the Stripe and SendGrid stand-ins, and the credit-transaction event.</summary>
[Collection("Program")]
public class PaymentTests(ProgramFixture program)
{
    private static int nextAmount = 401;

    [Fact]
    public async Task InitGivesTheClientSecretOfOneOpenIntentAndRefusesAnAmountWithoutOffer()
    {
        var (gamer, offer) = await NewGamerAndOfferAsync(12.5m);

        var first = await InitAsync(gamer, offer.CreditAmount);
        var again = await InitAsync(gamer, offer.CreditAmount);

        Assert.Equal(first.ClientSecret, again.ClientSecret);
        var intent = Assert.Single(program.StripeApi.PaymentIntents, i => (string?)i["metadata"]!["gamerId"] == gamer.Id);
        Assert.Equal(first.ClientSecret, (string?)intent["client_secret"]);
        Assert.Equal((1250L, "usd", "requires_payment_method"), ((long)intent["amount"]!, (string?)intent["currency"], (string?)intent["status"]));
        Assert.StartsWith("cus_", (string?)intent["customer"]);
        await Assert.ThrowsAsync<RequestedCreditAmountNotAvailableException>(() => InitAsync(gamer, offer.CreditAmount + 1));
    }

    [Fact]
    public async Task PaidEventCreditsOnceExtendsTheOpenSessionAndMailsTheGamer()
    {
        var (gamer, offer) = await NewGamerAndOfferAsync(10m);
        var started = DateTime.UtcNow.AddMinutes(-30);
        var session = new GamingSession
        {
            GamerId = gamer.Id, State = GamingSessionState.ACTIVE, CreditPricePerHour = 60, Started = started,
            PlannedTermination = started.AddMinutes(31), Created = started, LastUpdate = started
        };
        await AddAsync<GamingSessionRepository, GamingSession>(session);
        var secret = (await InitAsync(gamer, offer.CreditAmount)).ClientSecret!;

        var paid = program.StripeApi.Pay(secret[..secret.IndexOf("_secret_", StringComparison.Ordinal)]);
        await ConfirmAsync(paid);
        await ConfirmAsync(paid);

        var (stored, transactions, storedSession) = await program.InScopeAsync(async services =>
        {
            var gamers = services.GetRequiredService<GamerRepository>();
            return (await gamers.FindAsync(gamer.Id, true), await gamers.GetCreditTransactionsAsync(gamer.Id, 0, 10),
                await services.GetRequiredService<GamingSessionRepository>().FindAsync(session.Id, true));
        });
        Assert.Equal(offer.CreditAmount, stored!.Credit);
        var transaction = Assert.Single(transactions);
        Assert.Equal((CreditTransactionType.CREDIT_PURCHASE, 10m, (decimal)offer.CreditAmount), (transaction.Type, transaction.CurrencyAmount!.Value, transaction.CreditAmount));
        // The session may now last as long as the credit pays for (a credit a minute at 60 an hour).
        Assert.Equal(offer.CreditAmount, storedSession!.MaximumLengthPaidMinutes);
        Assert.Equal(TerminationReason.NOT_ENOUGH_CREDIT, storedSession.TerminationReason);
        Assert.Equal(started.AddMinutes(offer.CreditAmount), storedSession.PlannedTermination!.Value, TimeSpan.FromSeconds(1));
        Assert.InRange(storedSession.PaidMinutes, 30, 31);
        var mail = Assert.Single(program.SendGridApi.Mails, m => m.To == gamer.Email);
        Assert.Equal(("payments@cloudplay.example", "Payment Confirmation"), (mail.From, mail.Subject));
        Assert.Contains(transaction.PaymentUniqueId!, mail.Text);

        // An offer only for new gamers is no longer open to this gamer; the paid intent is no longer the open one.
        var newGamersOffer = new CreditOffer { CreditAmount = Interlocked.Add(ref nextAmount, 2), OnlyForNewGamers = true, CurrencyPrice = { [Currency.USD] = 10m } };
        await AddAsync<CreditOfferRepository, CreditOffer>(newGamersOffer);
        await Assert.ThrowsAsync<RequestedCreditAmountNotAvailableException>(() => InitAsync(gamer, newGamersOffer.CreditAmount));
        Assert.NotEqual(secret, (await InitAsync(gamer, offer.CreditAmount)).ClientSecret);
    }

    [Fact]
    public async Task ConfirmRefusesOtherEventsBadMetadataAndUnknownGamers()
    {
        var (gamer, offer) = await NewGamerAndOfferAsync(10m);
        var secret = (await InitAsync(gamer, offer.CreditAmount)).ClientSecret!;
        var paid = JsonNode.Parse(program.StripeApi.Pay(secret[..secret.IndexOf("_secret_", StringComparison.Ordinal)]))!;

        string With(Action<JsonNode> change)
        {
            var copy = paid.DeepClone();
            change(copy);
            return copy.ToJsonString();
        }

        await Assert.ThrowsAsync<IncorrectStripeWebhookRequestException>(() => ConfirmAsync(With(e => e["type"] = "payment_intent.created")));
        await Assert.ThrowsAsync<InvalidPaymentMetadataException>(() => ConfirmAsync(With(e => e["data"]!["object"]!["metadata"]!["creditAmount"] = "many")));
        await Assert.ThrowsAsync<UnknownStripeCustomerException>(() => ConfirmAsync(With(e => e["data"]!["object"]!["metadata"]!["gamerId"] = "no-such-gamer")));
        await Assert.ThrowsAsync<IncorrectStripeWebhookRequestException>(() => ConfirmAsync("not json"));
        Assert.Equal(0, (await program.InScopeAsync(s => s.GetRequiredService<GamerRepository>().FindAsync(gamer.Id, true)))!.Credit);
    }

    [Fact]
    public async Task CreditTransactionCreatedEventLogsTheManagersChange()
    {
        var (gamer, _) = await NewGamerAndOfferAsync(1m);

        await program.InScopeAsync(async services =>
        {
            services.GetRequiredService<CurrentUser>().Name = "Manager Mia";
            await services.GetRequiredService<IMediator>().Publish(new CreditTransactionCreatedEvent(gamer.Id, 25m));
            return 0;
        });

        var log = Assert.Single(await program.InScopeAsync(s => s.GetRequiredService<EventLogRepository>().ListAsync(true)), l => l.GamerId == gamer.Id);
        Assert.Equal((EventLogSeverity.INFO, "Manager Mia", "25"), (log.Severity, log.ManagerFullName, log.Metadata.Single().Value));
    }

    private async Task<(Gamer, CreditOffer)> NewGamerAndOfferAsync(decimal price)
    {
        var id = Guid.NewGuid().ToString("N");
        var gamer = new Gamer { FirebaseId = id, Email = $"{id}@gamer.test", Nickname = "Gamer", Currency = Currency.USD, Created = DateTime.UtcNow, LastUpdate = DateTime.UtcNow };
        var offer = new CreditOffer { CreditAmount = Interlocked.Add(ref nextAmount, 2), CurrencyPrice = { [Currency.USD] = price } };
        await AddAsync<GamerRepository, Gamer>(gamer);
        await AddAsync<CreditOfferRepository, CreditOffer>(offer);
        return (gamer, offer);
    }

    private Task AddAsync<TRepository, TEntity>(TEntity entity) where TRepository : BaseRepository<TEntity> where TEntity : class =>
        program.InScopeAsync(async services =>
        {
            var unitOfWork = services.GetRequiredService<IUnitOfWork>();
            await unitOfWork.GetRepository<TRepository>().AddAsync(entity);
            await unitOfWork.SaveChangesAsync(default);
            return 0;
        });

    private Task<StripeInitResponse> InitAsync(Gamer gamer, int creditAmount) =>
        program.SendAsync(new StripeInitCommand { CreditAmount = creditAmount }, gamer.FirebaseId, gamer.Email, "Gamer Name");

    private Task ConfirmAsync(string webhookBody) =>
        program.SendAsync(new StripeConfirmCommand(new MemoryStream(Encoding.UTF8.GetBytes(webhookBody)), IPAddress.Loopback));
}
