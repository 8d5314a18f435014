/*
 * Input for creating a gamer, yielding the Gamer. Annotations mark Id, Email and Currency as
 * required and require Email to have an address format.
 */
using JalnoNia.Web.Domain;
using MediatR;
using System.ComponentModel.DataAnnotations;

namespace JalnoNia.Web.Service.Commands;

public class CreateGamerCommand : IRequest<Gamer>
{
    [Required]
    public string Id { get; set; }
    [Required, EmailAddress]
    public string Email { get; set; }
    public string? Nickname { get; set; }
    [Required]
    public string Currency { get; set; }
}
