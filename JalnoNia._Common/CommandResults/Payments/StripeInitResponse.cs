/*
 * Response to a Stripe init that carries a client secret, which may be null.
 */
namespace JalnoNia._Common.CommandResults.Payments
{
    public class StripeInitResponse
    {
        public string? ClientSecret { get; set; }
    }
}
