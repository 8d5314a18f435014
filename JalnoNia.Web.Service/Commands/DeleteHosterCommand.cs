/*
 * Deletes a hoster by id and returns the deleted entity. The handler loads the hoster and refuses
 * while it still owns gaming PCs. Then, inside one unit-of-work transaction, it releases the
 * hoster's deleted gaming PCs, removes the hoster and saves.
 */
using System.Threading;
using System.Threading.Tasks;
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

public class DeleteHosterCommand : IRequest<Hoster>
{
    public DeleteHosterCommand(string id)
    {
        this.Id = id;
    }

    public string Id { get; }
}

public class DeleteHosterCommandHandler : IRequestHandler<DeleteHosterCommand, Hoster>
{
    private IUnitOfWork unitOfWork;

    public DeleteHosterCommandHandler(IUnitOfWork unitOfWork)
    {
        this.unitOfWork = unitOfWork;
    }

    private HosterRepository hosterRepository => this.unitOfWork.GetRepository<HosterRepository>();

    public async Task<Hoster> Handle(DeleteHosterCommand request, CancellationToken cancellationToken)
    {
        Hoster? dbHoster = await this.hosterRepository.FindAsync(request.Id, false, cancellationToken)
            ?? throw new HosterNotFoundException();

        // Both guards run before the transaction opens, so a missing hoster or a nonzero PC count
        // throws without starting a transaction or changing data.
        if (await this.hosterRepository.CountGamingPCsAsync(dbHoster.Id, cancellationToken) > 0)
            throw new HosterHasGamingPCsException();

        return await this.unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            // Deleted gaming PCs are released before the hoster row is removed, and one
            // SaveChangesAsync commits both steps together.
            await this.hosterRepository.ReleaseDeletedGamingPCsAsync(dbHoster.Id, cancellationToken);
            await this.hosterRepository.RemoveAsync(dbHoster.Id, cancellationToken);

            await this.unitOfWork.SaveChangesAsync(cancellationToken);

            return dbHoster;
        }, cancellationToken);
    }
}
