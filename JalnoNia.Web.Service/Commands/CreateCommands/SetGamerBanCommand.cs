/*
 * A request yielding a Gamer that carries the gamer Id, the ban flag to set, and an optional
 * reason and actor.
 */
using JalnoNia.Web.Domain;
using MediatR;
using System.ComponentModel.DataAnnotations;

namespace JalnoNia.Web.Service.Commands;

public class SetGamerBanCommand : IRequest<Gamer>
{
    public string GamerId { get; set; } = null!;
    public bool IsBanned { get; set; }
    public string? Reason { get; set; }
    public string? BannedBy { get; set; }
}
