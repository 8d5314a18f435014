/*
 * Creates a gaming PC for a hoster that exists, is not banned and is below its MaxRigs limit. The
 * PC gets an Agent that shares its id. It starts in the PREPARING listing state. Inside
 * ExecuteInTransactionAsync it is added and saved, a queue named by that id is declared on the
 * bus, and CreateGamingPCEvent is published.
 */
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Events;
using JalnoNia.Web.Service.Services;
using MediatR;

namespace JalnoNia.Web.Service.Commands;

/// <summary>
/// Creates a gaming PC for a hoster, with its agent (same id), in preparation until it is submitted for review.
/// </summary>
public class CreateGamingPCCommandHandler(IUnitOfWork unitOfWork, IMediator mediator, AgentQueueService agentQueues)
    : IRequestHandler<CreateGamingPCCommand, GamingPC>
{
    private HosterRepository hosterRepository => unitOfWork.GetRepository<HosterRepository>();
    private GamingPCRepository gamingPcRepository => unitOfWork.GetRepository<GamingPCRepository>();

    public async Task<GamingPC> Handle(CreateGamingPCCommand request, CancellationToken cancellationToken)
    {
        var hoster = await hosterRepository.FindAsync(request.HosterId!, true, cancellationToken)
                     ?? throw new HosterNotFoundException();

        // A hoster with no linked Gamer passes this check. Only a linked gamer whose IsBanned is
        // true blocks creation.
        if (hoster.Gamer is { IsBanned: true })
        {
            throw new HosterBannedException();
        }

        // The comparison is >=. A hoster with MaxRigs 3 and three PCs is refused a fourth, and
        // MaxRigs 0 refuses every PC.
        if (await hosterRepository.CountGamingPCsAsync(hoster.Id, cancellationToken) >= hoster.MaxRigs)
        {
            throw new HosterRigLimitReachedException(hoster.MaxRigs);
        }

        var now = DateTime.UtcNow;
        // When no InternalName is given, the repository's next rig number is awaited and
        // formatted. A next number of 12 gives the name PC-12.
        var gamingPC = new GamingPC
        {
            InternalName = request.InternalName ?? $"PC-{await gamingPcRepository.GetNextRigNumberAsync(cancellationToken)}",
            InternalNote = request.InternalNote,
            HosterId = hoster.Id,
            ListingState = GamingPCListingState.PREPARING,
            Created = now,
            LastUpdate = now
        };
        // The agent takes whatever Id the PC object holds at this point, before it is added or
        // saved. That same value names the queue declared below.
        gamingPC.Agent = new Agent { Id = gamingPC.Id, CreatedAt = now };

        return await unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            await gamingPcRepository.AddAsync(gamingPC, cancellationToken);
            await unitOfWork.SaveChangesAsync(cancellationToken);
            // The queue is declared only after SaveChangesAsync returns, so a failing save
            // declares no queue. AgentCommandDispatchService and RpcService both publish to the
            // queue with this name.
            await agentQueues.DeclareAsync(gamingPC.Id, cancellationToken);

            await mediator.Publish(new CreateGamingPCEvent(gamingPC.Id), cancellationToken);

            return gamingPC;
        }, cancellationToken);
    }
}
