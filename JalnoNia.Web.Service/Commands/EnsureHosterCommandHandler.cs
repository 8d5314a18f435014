/*
 * Returns the hoster for a Firebase id, creating it on first use. An existing hoster is returned
 * at once. Otherwise the handler finds the gamer with that Firebase id, or creates one through
 * CreateGamerCommand. It then adds a hoster for that gamer inside a transaction.
 */
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;

namespace JalnoNia.Web.Service.Commands;

public class EnsureHosterCommandHandler : IRequestHandler<EnsureHosterCommand, Hoster>
{
    private readonly IMediator _mediator;
    private readonly IUnitOfWork _unitOfWork;

    public EnsureHosterCommandHandler(IMediator mediator, IUnitOfWork unitOfWork)
    {
        _mediator = mediator;
        _unitOfWork = unitOfWork;
    }

    private HosterRepository hosterRepository => _unitOfWork.GetRepository<HosterRepository>();
    private GamerRepository gamerRepository => _unitOfWork.GetRepository<GamerRepository>();

    public async Task<Hoster> Handle(EnsureHosterCommand request, CancellationToken cancellationToken)
    {
        var existing = await hosterRepository.GetByFirebaseIdAsync(request.FirebaseId, cancellationToken);

        if (existing is not null)
            return existing;

        var gamer = await gamerRepository.GetGamerByFirebaseIdAsync(request.FirebaseId, cancellationToken)
                    ?? await CreateMissingGamerAsync(request, cancellationToken);

        var entity = new Hoster
        {
            GamerId = gamer.Id,
            Created = DateTime.UtcNow,
            LastUpdate = DateTime.UtcNow,
        };

        await _unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            await hosterRepository.AddAsync(entity, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }, cancellationToken);

        // Re-reading by Firebase id returns the hoster as the repository loads it; the in-memory
        // entity is used only if that lookup returns null.
        return await hosterRepository.GetByFirebaseIdAsync(request.FirebaseId, cancellationToken) ?? entity;
    }

    private async Task<Gamer> CreateMissingGamerAsync(EnsureHosterCommand request, CancellationToken cancellationToken)
    {
        // A gamer cannot be created without an email, so a missing gamer plus a blank email ends
        // in GamerNotFoundException.
        if (string.IsNullOrWhiteSpace(request.Email))
            throw new GamerNotFoundException();

        // The new gamer reuses the Firebase id as its Id and starts with USD as its currency.
        return await _mediator.Send(new CreateGamerCommand
        {
            Id = request.FirebaseId,
            Email = request.Email,
            Nickname = request.Nickname,
            Currency = Currency.USD.ToString(),
        }, cancellationToken);
    }
}
