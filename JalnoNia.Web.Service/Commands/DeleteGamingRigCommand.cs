/*
 * Deletion request for a gaming rig, plus its handler's injected unit of work and mediator.
 * Callers build the command and then assign Id through SetGamingRigId, so Id stays null until that
 * call.
 */
using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

public class DeleteGamingRigCommand : IRequest<GamingRig>
{
    public string? Id { get; private set; }

    public void SetGamingRigId(string gamingRigId) => Id = gamingRigId;
}

public partial class DeleteGamingRigCommandHandler : IRequestHandler<DeleteGamingRigCommand, GamingRig>
{
    private IUnitOfWork UnitOfWork { get; }
    private IMediator Mediator { get; }

    /// <summary>
    /// The repository is resolved from the unit of work on every access rather than stored.
    /// </summary>
    private GamingRigRepository gamingRigRepository => UnitOfWork.GetRepository<GamingRigRepository>();

    public DeleteGamingRigCommandHandler(IUnitOfWork unitOfWork,
        IMediator mediator)
    {
        UnitOfWork = unitOfWork;
        Mediator = mediator;
    }
}
