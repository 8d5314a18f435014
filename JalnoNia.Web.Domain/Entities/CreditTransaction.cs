/*
 * Records one credit change for a gamer, typed CREDIT_PURCHASE or MANUAL_CHANGE. The currency,
 * currency amount and payment id are nullable, so rows without a payment can leave them empty.
 */
using JalnoNia.Web.Domain.Enums;

namespace JalnoNia.Web.Domain
{
    public class CreditTransaction : BaseEntity
    {
        public string? GamerId { get; set; }
        public decimal CreditAmount { get; set; }
        public DateTime Created { get; set; }
        public CreditTransactionType Type { get; set; }

        // Payment-related properties
        public Currency? Currency { get; set; }
        public decimal? CurrencyAmount { get; set; }
        public string? PaymentUniqueId { get; set; }

        // navigation
        public virtual Gamer Gamer { get; set; } = null!;
    }
}
