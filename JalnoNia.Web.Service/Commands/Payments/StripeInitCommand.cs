/*
 * Starts a card payment for a credit offer and returns the client secret of a Stripe payment
 * intent. It checks that the current user has a gamer and that the requested offer exists and is
 * open to them. It then reuses the first Stripe customer tagged with the gamer's id or creates
 * one. It reuses an open intent with the same amount, currency, gamer and credit amount, or
 * creates one. The gamerId and creditAmount metadata set here are what the webhook confirmation
 * later reads to grant the credit.
 */
using JalnoNia._Common;
using JalnoNia._Common.CommandResults.Payments;
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using Stripe;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace JalnoNia.Web.Service.Commands.Payments
{
    public class StripeInitCommandHandler(
        CurrentUser user,
        CustomerService customerService,
        PaymentIntentService paymentIntentService,
        CreditOfferRepository creditOfferRepository,
        GamerRepository gamerRepository
    ) : IRequestHandler<StripeInitCommand, StripeInitResponse>
    {
        public async Task<StripeInitResponse> Handle(StripeInitCommand request, CancellationToken cancellationToken)
        {
            var response = new StripeInitResponse();

            var gamer = await gamerRepository.GetGamerByFirebaseIdAsync(user.Id, cancellationToken);
            if (gamer == null)
            {
                throw new GamerNotFoundException();
            }

            var creditOffer = await creditOfferRepository.GetCreditOfferByAmount(request.CreditAmount);

            var hasCreditTransaction = await gamerRepository.HasCreditTransaction(gamer.Id, cancellationToken);

            // An offer marked OnlyForNewGamers is refused once the gamer has any credit
            // transaction.
            if (creditOffer == null || (creditOffer.OnlyForNewGamers && hasCreditTransaction)) { throw new RequestedCreditAmountNotAvailableException(); }

            // Patterns: https://docs.stripe.com/payments/accept-a-payment?platform=web&ui=elements&mobile-ui=payment-element#manage-post-payment-events-with-webhooks
            //
            // 1. Get a Stripe Customer ID
            // 2. Find a Stripe pending payment
            // 3. Create a new Stripe pending payment if not found

            // Step 1: Get a Stripe Customer ID
            var customers = await FindCustomer(gamer, cancellationToken);
            string customerId;
            // Only the first search hit is used; Limit 1 keeps the search to one result.
            if (customers.Any())
            {
                customerId = customers.First().Id;
            }
            else
            {
                var newCustomer = await CreateCustomer(gamer, cancellationToken);
                customerId = newCustomer.Id;
            }

            // Step 2: Find a Stripe pending payment
            var paymentIntents = await FindPaymentIntent(gamer, creditOffer, cancellationToken);
            // Reusing an intent that is still open keeps repeated requests for the same offer from
            // piling up unpaid intents.
            if (paymentIntents.Any())
            {
                response.ClientSecret = paymentIntents.First().ClientSecret;
            }
            else
            {
                // Step 3: Create a new Stripe pending payment
                var newPaymentIntent = await CreatePaymentIntent(request, creditOffer, gamer, customerId, cancellationToken);
                response.ClientSecret = newPaymentIntent.ClientSecret;
            }

            return response;
        }

        private async Task<PaymentIntent> CreatePaymentIntent(StripeInitCommand request, CreditOffer creditOffer, Gamer gamer, string customerId, CancellationToken cancellationToken)
        {
            var paymentIntentOptions = new PaymentIntentCreateOptions
            {
                Amount = (long)(creditOffer.CurrencyPrice[gamer.Currency] * 100m), // Amount is in cents
                Currency = gamer!.Currency.ToString(),
                Customer = customerId,
                SetupFutureUsage = "on_session",
                Metadata = new Dictionary<string, string>
                {
                    { "gamerId", gamer.Id },
                    { "creditAmount", request.CreditAmount.ToString() }
                },
                AutomaticPaymentMethods = new PaymentIntentAutomaticPaymentMethodsOptions
                {
                    Enabled = true
                }
            };
            var paymentIntent = await paymentIntentService.CreateAsync(paymentIntentOptions, cancellationToken: cancellationToken);
            return paymentIntent;
        }

        private async Task<StripeSearchResult<PaymentIntent>> FindPaymentIntent(Gamer gamer, CreditOffer creditOffer, CancellationToken cancellationToken)
        {
            var options = new PaymentIntentSearchOptions
            {
                Query = "-status:'succeeded' AND -status:'canceled' " +
                    $"AND amount:'{creditOffer.CurrencyPrice[gamer.Currency] * 100}' " +
                    $"AND currency:'{gamer.Currency}' " +
                    "AND metadata['gamerId']:'" + EscapeSearchValue(gamer.Id) + "' " +
                    $"AND metadata['creditAmount']:'{creditOffer.CreditAmount}'",
                Limit = 1
            };

            return await paymentIntentService.SearchAsync(options, cancellationToken: cancellationToken);
        }

        private async Task<Customer> CreateCustomer(Gamer gamer, CancellationToken cancellationToken)
        {
            var customerOptions = new CustomerCreateOptions
            {
                Name = user.Name,
                Metadata = new Dictionary<string, string>
                {
                    { "gamerId", gamer.Id }
                }
            };
            var customer = await customerService.CreateAsync(customerOptions, cancellationToken: cancellationToken);
            return customer;
        }

        private async Task<StripeSearchResult<Customer>> FindCustomer(Gamer gamer, CancellationToken cancellationToken)
        {
            var options = new CustomerSearchOptions()
            {
                Query = "metadata['gamerId']:'" + EscapeSearchValue(gamer.Id) + "'",
                Limit = 1
            };

            return await customerService.SearchAsync(options, cancellationToken: cancellationToken);
        }

        private static string EscapeSearchValue(string? value)
        {
            // Backslashes are doubled before quotes are escaped, so the added escape characters
            // are not doubled again: a'b becomes a\'b. Null becomes an empty value.
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
        }

    }

    /// <summary>
    /// CreditAmount must match a credit offer's amount, or the handler throws
    /// RequestedCreditAmountNotAvailableException.
    /// </summary>
    public class StripeInitCommand : IRequest<StripeInitResponse>
    {
        [Required]
        public int CreditAmount { get; set; }
    }
}
