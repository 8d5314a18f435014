/*
 * Restarts the initial setup of a gaming PC that is in SETUP_SESSION. After checking that the
 * machine exists and is not deleted, it sends DisableUWFCommand through the mediator and resets
 * the agent's setup restart counter to 1. It logs who asked and how many restarts came before,
 * then persists with SaveChangesAsync; no explicit transaction wraps these steps.
 */
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Service.Commands.BareMetal;

namespace JalnoNia.Web.Service.Commands;

using System.Threading;
using System.Threading.Tasks;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia._Common;
using JalnoNia._Common.Exceptions;
using MediatR;

public class RetryInitialSetupCommand : IRequest<GamingPC>
{
    public string GamingPCId { get; }

    // Carried because the log would otherwise blame every restart on a manager.
    public bool ByHoster { get; }

    public RetryInitialSetupCommand(string gamingPCId, bool byHoster)
    {
        GamingPCId = gamingPCId;
        ByHoster = byHoster;
    }
}

public class RetryInitialSetupCommandHandler : IRequestHandler<RetryInitialSetupCommand, GamingPC>
{
    private readonly IUnitOfWork _unitOfWork;

    private readonly CurrentUser _user;

    private readonly IMediator _mediator;

    public RetryInitialSetupCommandHandler(IUnitOfWork unitOfWork, CurrentUser user, IMediator mediator)
    {
        _unitOfWork = unitOfWork;
        _user = user;
        _mediator = mediator;
    }

    private GamingPCRepository gamingPCRepository => _unitOfWork.GetRepository<GamingPCRepository>();

    public async Task<GamingPC> Handle(RetryInitialSetupCommand request, CancellationToken cancellationToken)
    {
        var gamingPC = await gamingPCRepository.GetTrackedAsync(request.GamingPCId, cancellationToken)
            ?? throw new GamingPCNotFoundException();

        if (gamingPC.IsDeleted)
            throw new RigIsDeletedException();

        // Any other state is rejected, and its name goes into the exception.
        if (gamingPC.State is not GamingPCState.SETUP_SESSION)
            throw new InitialSetupNotRunningException(gamingPC.State.ToString());

        // The restarts that gave up are kept for the log before the count starts over.
        int restarts = gamingPC.Agent.SetupRestarts;
        // Sent before the counter or the log is touched; if it throws, SaveChangesAsync is never
        // reached and SetupRestarts keeps its old value.
        await _mediator.Send(new DisableUWFCommand(gamingPC.Id), cancellationToken);

        // The retry starts the count of restarts over instead of carrying the ones that gave up.
        gamingPC.Agent.SetupRestarts = 1;
        gamingPC.LastUpdate = DateTime.UtcNow;

        // With SetupRestarts at 3 and ByHoster false this reads "Initial setup started again by a
        // manager after 3 restarts: restarting the machine (1/5)." and records the current user's
        // name; for the hoster no name is stored.
        await gamingPCRepository.AddEventLogAsync(new EventLog
        {
            Severity = EventLogSeverity.INFO,
            Description = $"Initial setup started again by {(request.ByHoster ? "the hoster" : "a manager")} after {restarts} restarts: restarting the machine (1/{5}).",
            GamingPCId = gamingPC.Id,
            ManagerFullName = request.ByHoster ? null : _user.Name,
            Created = DateTime.UtcNow
        }, cancellationToken);

        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return gamingPC;
    }
}
