/*
 * Two-value status: ACTIVE, which is the zero default, or DELETED.
 */
namespace JalnoNia.Web.Domain.Enums
{
    public enum Status
    {
        ACTIVE,
        DELETED
    }
}
