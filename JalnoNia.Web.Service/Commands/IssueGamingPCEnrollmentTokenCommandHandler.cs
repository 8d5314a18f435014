/*
 * Issues a fresh enrollment token for a gaming PC and records it on the PC. Handle loads the PC
 * and an agent and asks the mediator for a token for that agent. It then sets the token, its
 * expiry and the ENROLLING auth mode on the PC in memory. Inside one unit-of-work transaction it
 * updates the PC, adds an event log and saves, then returns the token to the caller.
 */
using JalnoNia._Common;
using JalnoNia._Common.Exceptions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using MediatR;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Web.Service.Commands;

public class IssueGamingPCEnrollmentTokenCommandHandler : IRequestHandler<IssueGamingPCEnrollmentTokenCommand, string>
{
    public IssueGamingPCEnrollmentTokenCommandHandler(IUnitOfWork unitOfWork, CurrentUser user, IMediator mediator)
    {
        this.unitOfWork = unitOfWork;
        this.user = user;
        this.mediator = mediator;
    }

    #region properties

    private IUnitOfWork unitOfWork { get; }
    private CurrentUser user { get; }
    private IMediator mediator { get; }
    /// <summary>
    /// Resolved through the unit of work on each access rather than held in a field.
    /// </summary>
    private GamingPCRepository gamingPcRepository => unitOfWork.GetRepository<GamingPCRepository>();
    private AgentRepository agentRepository => unitOfWork.GetRepository<AgentRepository>();

    #endregion properties

    public async Task<string> Handle(IssueGamingPCEnrollmentTokenCommand request,
        CancellationToken cancellationToken)
    {
        var gamingPc = await gamingPcRepository.FindAsync(request.GamingPCId, cancellationToken: cancellationToken) ??
                       throw new GamingPCNotFoundException();

        // The agent is looked up with the same GamingPCId, and a missing agent raises the same
        // not-found exception as a missing PC.
        var agent = await agentRepository.FindAsync(request.GamingPCId, cancellationToken: cancellationToken) ??
                    throw new GamingPCNotFoundException();

        // The token comes from a separate mediator command before any transaction starts, so a
        // failure here leaves the PC unchanged.
        var token = await mediator.Send(new GenerateEnrollmentTokenAgentCommand(agent.Id), cancellationToken);

        gamingPc.EnrollmentToken = token;
        // Expiry is the current UTC time plus the Lifetime exposed by the token generator's
        // handler, so both use one duration.
        gamingPc.EnrollmentTokenExpiresAt =
            DateTime.UtcNow.Add(GenerateEnrollmentTokenAgentCommandHandler.Lifetime);
        // Clearing the consumed time marks the new token as unused and drops any record of an
        // earlier token being consumed.
        gamingPc.EnrollmentTokenConsumedAt = null;
        gamingPc.BusAuthMode = BusAuthMode.ENROLLING;
        gamingPc.LastUpdate = DateTime.UtcNow;

        return await unitOfWork.ExecuteInTransactionAsync(async () =>
        {
            gamingPcRepository.Update(gamingPc, cancellationToken);
            await gamingPcRepository.AddEventLogAsync(new EventLog
            {
                Severity = EventLogSeverity.INFO,
                Description = "A new TPM enrollment token was issued for the gaming PC.",
                GamingPCId = gamingPc.Id,
                Created = DateTime.UtcNow,
                ManagerFullName = user.Name,
            }, cancellationToken);
            // Saving inside the delegate commits the PC update and the log together.
            await unitOfWork.SaveChangesAsync(cancellationToken);
            return token;
        }, cancellationToken);
    }
}
