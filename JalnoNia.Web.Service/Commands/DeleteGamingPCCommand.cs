/*
 * MediatR request with no response value, carrying an id fixed at construction.
 */
using MediatR;

namespace JalnoNia.Web.Service.Commands;

public class DeleteGamingPCCommand(string id) : IRequest
{
    public string Id { get; } = id;
}
