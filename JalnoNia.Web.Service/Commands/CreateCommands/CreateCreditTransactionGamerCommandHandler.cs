/*
 * Records a manual credit change for an existing gamer and applies it to the balance. The gamer is
 * looked up before anything is written. The credit transaction row, the balance change and the
 * save then run inside the delegate given to ExecuteInTransactionAsync.
 * CreditTransactionCreatedEvent is published only after that save returns.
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
/// A manager's manual change of a gamer's credit: recorded as a MANUAL_CHANGE credit transaction and added to the balance.
/// </summary>
public class CreateCreditTransactionGamerCommandHandler(
    IMediator mediator,
    IUnitOfWork unitOfWork
) : IRequestHandler<CreateCreditTransactionGamerCommand>
{
    private GamerRepository gamerRepository =>
        unitOfWork.GetRepository<GamerRepository>();

    public async Task Handle(CreateCreditTransactionGamerCommand request, CancellationToken cancellationToken)
    {
        // A null Id is passed to the lookup as an empty string. Any lookup that returns null ends
        // in GamerNotFoundException before a row is added.
        var gamer = await gamerRepository.FindAsync(request.Id ?? "", false, cancellationToken)
            ?? throw new GamerNotFoundException();

        await unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            await gamerRepository.CreditTransactionAddAsync(new CreditTransaction
            {
                GamerId = gamer.Id,
                CreditAmount = request.CreditAmount,
                Created = DateTime.UtcNow,
                Type = CreditTransactionType.MANUAL_CHANGE,
            }, cancellationToken);

            await gamerRepository.AddCreditAsync(gamer, request.CreditAmount, cancellationToken);
            await unitOfWork.SaveChangesAsync(cancellationToken);

            // Published inside the same delegate after SaveChangesAsync, so an exception thrown
            // while publishing surfaces through ExecuteInTransactionAsync. The amount is sent
            // exactly as the request gave it.
            await mediator.Publish(new CreditTransactionCreatedEvent(gamer.Id, request.CreditAmount), cancellationToken);
        }, cancellationToken);
    }
}
