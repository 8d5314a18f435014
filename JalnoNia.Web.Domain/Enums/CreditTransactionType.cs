/*
 * Kinds of credit transaction; explicit numbers keep each member's value fixed.
 */
namespace JalnoNia.Web.Domain.Enums
{
    public enum CreditTransactionType
    {
        CREDIT_PURCHASE = 0,
        MANUAL_CHANGE = 1
    }
}
