/*
 * A request for a Steam games update that carries no data and returns Unit.
 */
using MediatR;

namespace JalnoNia.Web.Service.Commands
{
    public class UpdateSteamGamesCommand : IRequest<Unit>
    {
    }
}
