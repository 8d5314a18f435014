/*
 * Processes a Stripe payment_intent.succeeded webhook. It reads and parses the request body,
 * validates the event and its payment intent, and finds the gamer from the intent's metadata. If
 * the intent id is not yet among the gamer's credit transactions, one transaction records the
 * purchase, adds the credit and writes an event log. Any session not yet terminated is then
 * re-timed against the gamer's credit in a second transaction, and a confirmation email is sent
 * through SendGrid. Validation failures throw; a repeated intent id returns early without changes.
 */
using JalnoNia._Common.Exceptions;
using JalnoNia._Common.Options;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Services;
using MediatR;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SendGrid;
using SendGrid.Helpers.Mail;
using Stripe;
using System.Net;

namespace JalnoNia.Web.Service.Commands.Payments
{
    public class StripeConfirmCommandHandler(
        ILogger<StripeConfirmCommandHandler> logger,
        IOptions<SendGridOptions> sendgridOptions,
        ISendGridClient sendGridClient,
        IStripeSecurityService stripeSecurityService,
        IUnitOfWork unitOfWork,
        IOptions<SessionSettingsOptions> sessionSettingsOptions
    ) : IRequestHandler<StripeConfirmCommand>
    {

        /// <summary>
        /// These repository properties ask the unit of work on every access, so each one works
        /// within that unit of work's shared context and transactions.
        /// </summary>
        private GamerRepository gamerRepository => unitOfWork.GetRepository<GamerRepository>();

        private CreditTransactionRepository creditTransactionRepository => unitOfWork.GetRepository<CreditTransactionRepository>();

        private EventLogRepository eventLogRepository => unitOfWork.GetRepository<EventLogRepository>();

        private GamingSessionRepository gamingSessionRepository => unitOfWork.GetRepository<GamingSessionRepository>();

        private SessionSettingsOptions sessionSettings => sessionSettingsOptions.Value;

        private string FromEmail { get; } = sendgridOptions.Value.FromEmail;

        private string FromName { get; } = sendgridOptions.Value.FromName;


        public async Task Handle(StripeConfirmCommand request, CancellationToken cancellationToken)

        {
            // A missing or unreadable body can't hold an event, so it is rejected before any
            // parsing.
            if (request.Stream == null || !request.Stream.CanRead)
            {
                throw new IncorrectStripeWebhookRequestException();
            }

            if (!stripeSecurityService.IsAllowed(request.RemoteIpAddress))
            {
                logger.LogError("Stripe webhook came from {RemoteIp}, which is not one of Stripe's webhook addresses.", request.RemoteIpAddress);
            }

            Event stripeEvent;
            string json;
            try
            {
                json = await new StreamReader(request.Stream).ReadToEndAsync(cancellationToken);
                logger.LogDebug("Received stripe event of {Length} characters", json.Length);
                // Passing false turns off Stripe.net's API version mismatch check, so events sent
                // with a different API version still parse.
                stripeEvent = EventUtility.ParseEvent(json, false);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error parsing Stripe event");
                throw new IncorrectStripeWebhookRequestException();
            }

            // Every other event type is rejected; only a succeeded payment intent grants credit.
            if (stripeEvent.Type != "payment_intent.succeeded")
            {
                throw new IncorrectStripeWebhookRequestException();
            }

            if (stripeEvent.Data.Object is not PaymentIntent paymentIntent)
            {
                throw new IncorrectStripeWebhookRequestException();
            }

            if (string.IsNullOrEmpty(paymentIntent.Id))
            {
                throw new IncorrectStripeWebhookRequestException();
            }

            if (paymentIntent.Currency == null)
            {
                throw new IncorrectStripeWebhookRequestException();
            }

            if (paymentIntent.Amount <= 0)
            {
                throw new IncorrectStripeWebhookRequestException();
            }

            // Validates the customer ID
            if (string.IsNullOrEmpty(paymentIntent.CustomerId))
            {
                throw new UnknownStripeCustomerException();
            }

            // Validates the metadata
            if (!paymentIntent.Metadata.TryGetValue("gamerId", out string? gamerId) || string.IsNullOrEmpty(gamerId)) { throw new InvalidPaymentMetadataException(); }
            // Both metadata keys are the ones StripeInitCommandHandler writes when it creates the
            // intent.
            if (!paymentIntent.Metadata.TryGetValue("creditAmount", out string? creditAmountStr) || string.IsNullOrEmpty(creditAmountStr)) { throw new InvalidPaymentMetadataException(); }
            if (!int.TryParse(creditAmountStr, out int creditAmount)) { throw new InvalidPaymentMetadataException(); }

            // Validates the currency
            if (!Enum.TryParse(paymentIntent.Currency, true, out Currency currency)) { throw new InvalidPaymentMetadataException(); }
            // The gamer comes from the gamerId metadata, not from the Stripe customer id, which is
            // only checked for presence.
            Gamer? gamer = await gamerRepository.GetGamerWithSessions(gamerId, cancellationToken);
            if (gamer == null)
            {
                throw new UnknownStripeCustomerException();
            }

            // The payment must be in the currency stored on the gamer, because prices and later
            // amounts assume it.
            if (gamer.Currency != currency)
            {
                throw new PaymentCurrencyMismatchException();
            }

            // Process the payment information
            // Only if this payment has not been processed already
            if (gamer.CreditTransactions.Any(e => e.PaymentUniqueId == paymentIntent.Id))
            {
                return;
            }

            // The purchase row, the credit increase and the event log are saved together, so a
            // failure leaves none of them recorded.
            await unitOfWork.ExecuteInTransactionAsync(async () =>
            {
                var creditTransaction = new CreditTransaction
                {
                    GamerId = gamerId,
                    CreditAmount = creditAmount,
                    Created = DateTime.UtcNow,
                    Type = CreditTransactionType.CREDIT_PURCHASE,
                    Currency = currency,
                    CurrencyAmount = paymentIntent.Amount / 100m, // Stripe uses cents
                    PaymentUniqueId = paymentIntent.Id
                };
                await creditTransactionRepository.AddAsync(creditTransaction, cancellationToken);

                await gamerRepository.AddCreditAsync(gamer, creditAmount, cancellationToken);

                var eventLog = new EventLog
                {
                    Severity = EventLogSeverity.INFO,
                    GamerId = gamerId,
                    Description = "The gamer purchased the credit.",
                    Metadata =
                    [
                        new Metadata { Key = "creditAmount", Value = creditAmount.ToString() }
                    ],
                    Created = DateTime.UtcNow
                };
                await eventLogRepository.AddAsync(eventLog, cancellationToken);

                await unitOfWork.SaveChangesAsync(cancellationToken);
            }, cancellationToken);

            // Only the first session not yet TERMINATED is re-timed, taken from the sessions
            // loaded with the gamer.
            var gamingSession = gamer.GamingSessions.FirstOrDefault(e => e.State != GamingSessionState.TERMINATED);
            if (gamingSession != null)
            {
                // Elapsed time is rounded up to whole minutes: 12.2 minutes since start counts as
                // 13.
                var paidMinutes = Convert.ToInt32(Math.Ceiling((DateTime.UtcNow - gamingSession.Started!.Value).TotalMinutes));
                // The cost is rounded up to four decimals: 13 minutes at 5 credits per hour is
                // 1.08333…, scaled by 10000 to 10833.33, ceiled to 10834, giving 1.0834.
                var creditSpent = Math.Ceiling(paidMinutes * (gamingSession.CreditPricePerHour / 60m) * 10000) / 10000;

                // Minutes the credit can buy, truncated: 10 credits at 4 per hour is 2.5 hours, so
                // 150 minutes. If MaximumSessionLength is 120, the cap applies and the reason is
                // MAX_SESSION_LENGTH; if it were 200, the 150 stays and the reason is
                // NOT_ENOUGH_CREDIT.
                int maximumLengthPaidMinutes = (int)((gamer.Credit / gamingSession.CreditPricePerHour) * 60);
                TerminationReason terminationReason;
                if (sessionSettings.MaximumSessionLength <= maximumLengthPaidMinutes)
                {
                    maximumLengthPaidMinutes = (int)sessionSettings.MaximumSessionLength;
                    terminationReason = TerminationReason.MAX_SESSION_LENGTH;
                }
                else
                {
                    terminationReason = TerminationReason.NOT_ENOUGH_CREDIT;
                }

                DateTime? plannedTermination = gamingSession.PlannedTermination;
                DateTime? nextCheck = gamingSession.NextCheck;
                // Only an ACTIVE session gets a new planned end and a check one minute from now;
                // other states keep their stored values.
                if (gamingSession.State == GamingSessionState.ACTIVE)
                {
                    plannedTermination = gamingSession.Started.Value.AddMinutes(maximumLengthPaidMinutes);
                    nextCheck = DateTime.UtcNow.AddMinutes(1);
                }

                await unitOfWork.ExecuteInTransactionAsync(async () =>
                {
                    // The state is read again under an update lock inside the transaction, so a
                    // session terminated after it was loaded is left untouched.
                    var currentState = await gamingSessionRepository.GetCurrentStateForUpdateAsync(gamingSession.Id, cancellationToken);
                    if (currentState == null || currentState == GamingSessionState.TERMINATED)
                    {
                        return;
                    }
                    
                    gamingSession.MaximumLengthPaidMinutes = maximumLengthPaidMinutes;
                    gamingSession.TerminationReason = terminationReason;
                    gamingSession.PaidMinutes = paidMinutes;
                    gamingSession.CreditSpent = creditSpent;
                    gamingSession.LastUpdate = DateTime.UtcNow;
                    gamingSession.PlannedTermination = plannedTermination;
                    gamingSession.NextCheck = nextCheck;
                    gamingSessionRepository.Update(gamingSession, cancellationToken);
                    await unitOfWork.SaveChangesAsync(cancellationToken);

                }, cancellationToken);
            }

            // The email is sent after both transactions, so a send failure can't undo the credit.
            await SendConfirmationEmail(gamer, creditAmountStr, paymentIntent, cancellationToken);
        }

        private async Task SendConfirmationEmail(Gamer gamer, string creditAmountStr, PaymentIntent paymentIntent, CancellationToken cancellationToken)
        {
            var fromAddress = new EmailAddress(FromEmail, FromName);
            var subject = "Payment Confirmation";
            var toAddress = new EmailAddress(gamer!.Email, gamer.Nickname);
            var plainTextContent = $"Dear {gamer.Nickname ?? "gamer"},\n\n" +
                $"Thank you for your payment! We’re happy to confirm that we’ve successfully received your payment for the amount of {creditAmountStr} credits.\n\n" +
                $"Here are the details of your transaction:\n\n" +
                $"Payment ID: {paymentIntent.Id}\n" +
                $"Date: {paymentIntent.Created}\n" +
                $"Amount: ${(decimal)paymentIntent.Amount / 100:F2}\n" +
                $"Payment Method: Card\n" +
                $"If you have any questions about your purchase or need assistance, please don’t hesitate to contact our support team at support@cloudplay.example.\n\n" +
                $"Best regards,\n" +
                $"QuabeTec\n" +
                $"cloudplay.example\n" +
                $"support@cloudplay.example";
            // ReplaceLineEndings turns each newline into <br/>, so the HTML body mirrors the plain
            // text.
            var htmlContent = plainTextContent.ReplaceLineEndings("<br/>");
            var msg = MailHelper.CreateSingleEmail(fromAddress, toAddress, subject, plainTextContent, htmlContent);

            var response = await sendGridClient.SendEmailAsync(msg, cancellationToken);
            // SendGrid reports a queued email with 202 Accepted. Any other status is logged with
            // its body and not thrown, so the webhook still completes.
            if (response.StatusCode != HttpStatusCode.Accepted)
            {
                var body = await response.Body.ReadAsStringAsync(cancellationToken);
                logger.LogError("Failed to send the confirmation email for payment {PaymentId}: SendGrid returned {StatusCode} {Body}", paymentIntent.Id, response.StatusCode, body);
            }
        }
    }
}
