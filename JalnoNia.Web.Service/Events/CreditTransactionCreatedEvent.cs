/*
 * A MediatR notification that a gamer's credit was changed, carrying the gamer id and the amount
 * as a decimal.
 */
using MediatR;

namespace JalnoNia.Web.Service.Events
{
    public class CreditTransactionCreatedEvent : INotification
    {
        public CreditTransactionCreatedEvent(string gamerId, decimal creditAmount)
        {
            GamerId = gamerId;
            CreditAmount = creditAmount;
        }

        public string GamerId { get; }
        public decimal CreditAmount { get; }
    }
}
