/*
 * Minimal user record holding only an email beside the inherited Id.
 */
namespace JalnoNia.Web.Domain
{
    public class User : BaseEntity
    {
        public string? Email { get; set; }
    }
}
