/*
 * Issues a new agent token for a gaming PC and stores it on the PC. The handler loads the PC,
 * throwing if it does not exist, and loads the agent by the same id. It asks the mediator for a
 * token through GenerateTokenAgentCommand and writes that token and a timestamp onto the PC. It
 * then saves the change together with an INFO event log naming the current user in one
 * transaction, and returns the stored token. Both the command and its handler are marked obsolete.
 */
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia._Common;
using JalnoNia._Common.Exceptions;
using MediatR;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace JalnoNia.Web.Service.Commands
{
    /// <summary>
    /// Legacy classic-agent command, retired with the agent token / OAuth surface. Rigs now
    /// authenticate with TPM-backed mTLS and an enrollment token; the replacement is
    /// <c>IssueGamingPCEnrollmentTokenCommand</c>.
    /// </summary>
    [Obsolete("Classic agent (OAuth) tokens are retired in favour of TPM-backed mTLS. Rigs now authenticate with an enrollment token — use IssueGamingPCEnrollmentTokenCommand.")]
    public class CreateGamingPCUpdateTokenCommand : IRequest<string>
    {
        public CreateGamingPCUpdateTokenCommand(string gamingPCId)
        {
            GamingPCId = gamingPCId;
        }

        public string GamingPCId { get; }
    }

    [Obsolete("Classic agent (OAuth) tokens are retired in favour of TPM-backed mTLS. Rigs now authenticate with an enrollment token — use IssueGamingPCEnrollmentTokenCommand.")]
    public class CreateGamingPCUpdateTokenCommandHandler : IRequestHandler<CreateGamingPCUpdateTokenCommand, string>
    {
        #region Member Variables
        IUnitOfWork unitOfWork;
        CurrentUser _currentUser;
        IMediator mediator;
        #endregion


        public CreateGamingPCUpdateTokenCommandHandler(IUnitOfWork unitOfWork, CurrentUser user, IMediator mediator)
        {
            this.unitOfWork = unitOfWork;
            _currentUser = user;
            this.mediator = mediator;
        }

        private GamingPCRepository gamingPcRepository => unitOfWork.GetRepository<GamingPCRepository>();
        private AgentRepository agentRepository => unitOfWork.GetRepository<AgentRepository>();

        public async Task<string> Handle(CreateGamingPCUpdateTokenCommand request, CancellationToken cancellationToken)
        {
            Domain.GamingPC gamingPc = await gamingPcRepository.FindAsync(request.GamingPCId, false, cancellationToken) ?? throw new GamingPCNotFoundException();
            // The agent is looked up with the gaming PC id, not with a separate agent id.
            Domain.Agent agent = await agentRepository.FindAsync(request.GamingPCId,false, cancellationToken);

            // update and gamingPc name the same entity, so the token assigned through update is
            // what the transaction below saves and returns.
            Domain.GamingPC update = gamingPc;
            // The token is generated before the transaction opens, so a failure here leaves the PC
            // and the event log unwritten.
            string token = await mediator.Send(new GenerateTokenAgentCommand(agent.Id), cancellationToken);
            update.AgentToken = token;
            gamingPc.LastUpdate = DateTime.UtcNow;

            // The PC update, the event log entry and the save run as one unit, and the result is
            // the token assigned above.
            return await unitOfWork.ExecuteInTransactionAsync(async () =>
                {
                    gamingPcRepository.Update(gamingPc, cancellationToken);

                    // Log event 
                    await gamingPcRepository.AddEventLogAsync(
                        new Domain.EventLog
                        {
                            Severity = Domain.Enums.EventLogSeverity.INFO,
                            Description = $"A new agent token was generated for the gaming PC.",
                            GamingPCId = gamingPc.Id,
                            Created = DateTime.UtcNow,
                            ManagerFullName = _currentUser.Name
                        }, cancellationToken);

                    await unitOfWork.SaveChangesAsync(cancellationToken);

                    return gamingPc.AgentToken;
                }, cancellationToken);
        }
    }
}
