/*
 * A MediatR request carrying a hoster's FirebaseId, Email and optional Nickname, set once in the
 * constructor and read-only, and answered with a Hoster.
 */
using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

public class EnsureHosterCommand : IRequest<Hoster>
{
    public EnsureHosterCommand(string firebaseId, string email, string? nickname)
    {
        this.FirebaseId = firebaseId;
        this.Email = email;
        this.Nickname = nickname;
    }

    public string FirebaseId { get; }
    public string Email { get; }
    public string? Nickname { get; }
}
