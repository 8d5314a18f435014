/*
 * Deletes an agent, and the repository removal decides the outcome. Only when that removal
 * succeeds does the handler delete the agent's queue and commit. An unknown id returns false with
 * no queue call and no save.
 */
using System.Threading;
using System.Threading.Tasks;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Services;
using MediatR;

namespace JalnoNia.Web.Service.Commands
{
    public class RemoveAgentCommandHandler : IRequestHandler<RemoveAgentCommand, bool>
    {
        private readonly IUnitOfWork unitOfWork;
        private readonly AgentQueueService agentQueues;

        public RemoveAgentCommandHandler(IUnitOfWork unitOfWork, AgentQueueService agentQueues)
        {
            this.unitOfWork = unitOfWork;
            this.agentQueues = agentQueues;
        }

        private AgentRepository agentRepository => unitOfWork.GetRepository<AgentRepository>();

        public async Task<bool> Handle(RemoveAgentCommand request, CancellationToken cancellationToken)
        {
            // A false from RemoveAsync stops here before the queue is touched, so nothing is
            // committed.
            if (!await agentRepository.RemoveAsync(request.AgentId, cancellationToken))
            {
                return false;
            }

            await agentQueues.DeleteAsync(request.AgentId, cancellationToken);
            await unitOfWork.SaveChangesAsync(cancellationToken);
            return true;
        }
    }
}
