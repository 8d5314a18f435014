/*
 * Input for adding a credit transaction to a gamer: a required amount and an optional internal
 * note. The gamer Id is set only through SetGamerId.
 */
using MediatR;
using System.ComponentModel.DataAnnotations;

namespace JalnoNia.Web.Service.Commands;

public class CreateCreditTransactionGamerCommand : IRequest
{
    public string? Id { get; private set; }
    [Required]
    public decimal CreditAmount { get; set; }
    public string? InternalNote { get; set; }

    public void SetGamerId(string id) => Id = id;
}
