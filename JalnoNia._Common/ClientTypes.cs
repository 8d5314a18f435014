/*
 * Client kinds and the read-only current user, whose id, name and email may be null.
 */
namespace JalnoNia._Common
{
    public enum ClientType { Web, Electron, API }

    public interface ICurrentUser
    {
        bool IsAuthenticated { get; }
        string? Id { get; }
        string? Name { get; }
        string? Email { get; }
        ClientType ClientType { get; }
    }
}
