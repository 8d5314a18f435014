using JalnoNia._Common;

namespace JalnoNia.User.Contract;

/// <summary>The user a job runs for; scoped, filled by the caller of the job (the web API did it per request).</summary>
public class CurrentUser : ICurrentUser
{
    /// <summary>
    /// Authenticated only means Id is set. Name and Email may still be null.
    /// </summary>
    public bool IsAuthenticated => Id != null;
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Email { get; set; }
    public ClientType ClientType { get; set; }
}
