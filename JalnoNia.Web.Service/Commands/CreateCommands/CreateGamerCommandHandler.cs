/*
 * Creates a gamer from a registration request. The currency text must name a Currency member, and
 * the email must not already belong to a gamer. The new gamer is then added, saved and announced
 * with CreateGamerEvent. Both checks run before ExecuteInTransactionAsync, whose delegate returns
 * the saved gamer.
 */
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Events;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

/// <summary>
/// Registers the gamer account of a Firebase user (request.Id is the Firebase id).
/// </summary>
public class CreateGamerCommandHandler(
    IMediator mediator,
    IUnitOfWork unitOfWork
) : IRequestHandler<CreateGamerCommand, Gamer>
{
    private GamerRepository gamerRepository =>
        unitOfWork.GetRepository<GamerRepository>();

    public async Task<Gamer> Handle(CreateGamerCommand request, CancellationToken cancellationToken)
    {
        // Member names are matched without regard to case. Text that matches no member throws
        // UnsupportedCurrencyException, and nothing is looked up or written.
        if (!Enum.TryParse<Currency>(request.Currency, true, out var currency))
            throw new UnsupportedCurrencyException();

        // An email already on a gamer throws DuplicateGamerEmailException before the Gamer object
        // is built.
        if (await gamerRepository.GetGamerByEmailAsync(request.Email, cancellationToken) is not null)
            throw new DuplicateGamerEmailException();

        var gamer = new Gamer
        {
            FirebaseId = request.Id,
            Email = request.Email,
            Nickname = request.Nickname,
            Currency = currency,
            Created = DateTime.UtcNow,
            LastUpdate = DateTime.UtcNow,
        };

        // Created and LastUpdate are set from two separate UtcNow reads, so they can differ by a
        // tick.
        return await unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            await gamerRepository.AddAsync(gamer, cancellationToken);
            await unitOfWork.SaveChangesAsync(cancellationToken);

            await mediator.Publish(new CreateGamerEvent(gamer.Id), cancellationToken);

            return gamer;
        }, cancellationToken);
    }
}
