/*
 * Describes a credit offer: credit amount, bonus percentage, a new-gamers-only flag and a price
 * per currency.
 */
using JalnoNia.Web.Domain.Enums;

namespace JalnoNia.Web.Domain
{
    public class CreditOffer : BaseEntity
    {
        public int CreditAmount { get; set; }
        public int BonusPercent { get; set; }
        public bool OnlyForNewGamers { get; set; }
        public Dictionary<Currency, decimal> CurrencyPrice { get; set; } = [];
    }
}
