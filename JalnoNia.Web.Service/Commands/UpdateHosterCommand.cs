/*
 * Updates a hoster's maximum rig count. The handler loads the hoster by the id set through
 * SetHosterId, copies MaxRigs and the update time onto it, and saves inside a transaction,
 * returning the updated entity.
 */
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace JalnoNia.Web.Service.Commands;

public class UpdateHosterCommand : IRequest<Hoster>
{
    /// <summary>
    /// Id has a private setter and is filled only by SetHosterId; it stays null until that method
    /// is called.
    /// </summary>
    public string? Id { get; private set; }

    /// <summary>
    /// The Range attribute is only metadata for validation; the handler copies MaxRigs as given
    /// without checking it.
    /// </summary>
    [Range(0, 1000)]
    public int MaxRigs { get; set; }

    public void SetHosterId(string id)
    {
        Id = id;
    }
}

public class UpdateHosterCommandHandler : IRequestHandler<UpdateHosterCommand, Hoster>
{
    private readonly IUnitOfWork _unitOfWork;

    public UpdateHosterCommandHandler(IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    private HosterRepository hosterRepository => _unitOfWork.GetRepository<HosterRepository>();

    public async Task<Hoster> Handle(UpdateHosterCommand request, CancellationToken cancellationToken)
    {
        var dbHoster = await hosterRepository.FindAsync(request.Id, false, cancellationToken) ?? throw new HosterNotFoundException();

        dbHoster.MaxRigs = request.MaxRigs;
        dbHoster.LastUpdate = DateTime.UtcNow;

        var result = await _unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            hosterRepository.Update(dbHoster, cancellationToken);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            return dbHoster;
        }, cancellationToken);

        return result;
    }
}
