/*
 * Restores a soft-deleted gaming PC. Inside one ExecuteInTransactionAsync callback it loads the
 * machine by id, clears its deletion marks and sets it ACTIVE with a manager pause. It then writes
 * an INFO event log under the current user's name and declares the machine's agent queue before
 * returning the entity.
 */
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Service.Commands.BareMetal;
using JalnoNia.Web.Service.Services;
using JalnoNia.Web.Service.Subscribers;

namespace JalnoNia.Web.Service.Commands;

using System.Threading;
using System.Threading.Tasks;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia._Common;
using JalnoNia._Common.Exceptions;
using MediatR;

public class RestoreGamingPCCommand : IRequest<GamingPC>
{
    public string Id { get; }

    public RestoreGamingPCCommand(string id)
    {
        Id = id;
    }
}

public class RestoreGamingPCCommandHandler : IRequestHandler<RestoreGamingPCCommand, GamingPC>
{
    private readonly IUnitOfWork _unitOfWork;

    private readonly CurrentUser _user;

    private readonly AgentQueueService _agentQueues;

    public RestoreGamingPCCommandHandler(IUnitOfWork unitOfWork, CurrentUser user, AgentQueueService agentQueues)
    {
        _unitOfWork = unitOfWork;
        _user = user;
        _agentQueues = agentQueues;
    }

    /// <summary>
    /// Taken from the unit of work on every access instead of being stored, so it comes from the
    /// same _unitOfWork that runs the transaction.
    /// </summary>
    private GamingPCRepository gamingPCRepository => _unitOfWork.GetRepository<GamingPCRepository>();

    public async Task<GamingPC> Handle(RestoreGamingPCCommand request, CancellationToken cancellationToken)
    {
        return await _unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            var gamingPC = await gamingPCRepository.GetForUpdateAsync(request.Id, cancellationToken)
                ?? throw new GamingPCNotFoundException();

            // A machine that is not deleted is returned as loaded: no field changes, no event log
            // and no queue declaration, so a repeated restore request changes nothing.
            if (!gamingPC.IsDeleted)
                return gamingPC;

            /*
             * Comes back paused by a manager, so it is not offered until someone actually looks at it.
             */
            gamingPC.IsDeleted = false;
            gamingPC.DeletedAt = null;
            // ACTIVE is set whatever state the machine held when it was deleted.
            gamingPC.State = GamingPCState.ACTIVE;
            gamingPC.PausedByManager = true;
            gamingPC.LastUpdate = DateTime.UtcNow;

            await gamingPCRepository.AddEventLogAsync(new EventLog
            {
                Severity = EventLogSeverity.INFO,
                GamingPCId = gamingPC.Id,
                Description = "The deleted gaming PC was restored.",
                ManagerFullName = _user.Name,
                Created = DateTime.UtcNow
            }, cancellationToken);

            // The restored machine gets its agent queue declared again.
            await _agentQueues.DeclareAsync(gamingPC.Id, cancellationToken);

            return gamingPC;
        }, cancellationToken);
    }
}
