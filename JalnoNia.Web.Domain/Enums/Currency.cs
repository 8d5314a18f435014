/*
 * Lists currencies; USD is the only member and therefore the default value.
 */
namespace JalnoNia.Web.Domain.Enums
{
    public enum Currency
    {
        USD
    }
}
