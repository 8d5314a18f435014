using System.ComponentModel.DataAnnotations;
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Events;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

public class UpdateGamerCommand : IRequest<Gamer>
{
    [Required] public string Id { get; set; }
    public string? Nickname { get; set; }
    [Required] public string Currency { get; set; }
}

public class UpdateGamerCommandHandler(
    IMediator mediator,
    IUnitOfWork unitOfWork
) : IRequestHandler<UpdateGamerCommand, Gamer>
{
    private GamerRepository gamerRepository =>
        unitOfWork.GetRepository<GamerRepository>();

    public async Task<Gamer> Handle(UpdateGamerCommand request, CancellationToken cancellationToken)
    {
        // Parsing ignores case. It runs before any lookup, so a bad currency is rejected even for
        // unknown gamers.
        if(!Enum.TryParse<Currency>(request.Currency, true, out var currency))
            throw new UnsupportedCurrencyException();
            
        // request.Id is matched as the Firebase id. The event below carries the internal
        // dbGamer.Id instead.
        var dbGamer = await gamerRepository.GetGamerByFirebaseIdAsync(request.Id, cancellationToken);
        if (dbGamer is null)
            throw new GamerNotFoundException();

        // The currency a gamer receives every credit payout in can only change before any money
        // movement has been recorded against the account. Done after the lookup so an unknown
        // gamer still gets the "not found" answer instead of a currency one.
        if (dbGamer.Currency != currency && await gamerRepository.HasCreditTransaction(dbGamer.Id, cancellationToken))
            throw new CurrencyChangeDeniedException();

        // Nickname is assigned even when null, so omitting it clears the stored nickname.
        dbGamer.Nickname = request.Nickname;
        dbGamer.Currency = currency;
        dbGamer.LastUpdate = DateTime.UtcNow;

        return await unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            gamerRepository.Update(dbGamer, cancellationToken);
            await unitOfWork.SaveChangesAsync(cancellationToken);

            // The event is published only after SaveChangesAsync completes inside the transaction
            // callback.
            await mediator.Publish(new UpdateGamerEvent(dbGamer.Id), cancellationToken);

            return dbGamer;

        }, cancellationToken);
    }
}
