/*
 * Registers an agent in a fixed order. It draws a random queue id and asks the mediator for a
 * token for that id. It then stages a new Agent row and declares the agent's queue. Last, it
 * commits the unit of work and returns the id and token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Generators;
using JalnoNia.Web.Service.Services;
using MediatR;

namespace JalnoNia.Web.Service.Commands
{
    public class RegisterAgentCommandHandler : IRequestHandler<RegisterAgentCommand, (string AgentId, string Token)>
    {
        private readonly AgentQueueService agentQueues;
        private readonly IUnitOfWork unitOfWork;
        private readonly IMediator mediator;

        public RegisterAgentCommandHandler(AgentQueueService agentQueues, IUnitOfWork unitOfWork, IMediator mediator)
        {
            this.agentQueues = agentQueues;
            this.unitOfWork = unitOfWork;
            this.mediator = mediator;
        }

        private AgentRepository agentRepository => unitOfWork.GetRepository<AgentRepository>();

        public async Task<(string AgentId, string Token)> Handle(RegisterAgentCommand request, CancellationToken cancellationToken)
        {
            // The queue id is also the Agent row's Id, so the queue and the row share one key.
            var agentId = AgentQueueIdGenerator.GenerateRandomQueueId();
            // The token is requested before anything is staged, so a failure here leaves no row
            // and no queue behind.
            var token = await this.mediator.Send<string>(new GenerateTokenAgentCommand(agentId), cancellationToken);
            await agentRepository.AddAsync(new Agent
            {
                Id = agentId,
                Name = request.AgentName,
                UserEmail = string.Empty,
                CreatedAt = DateTime.UtcNow,
            }, cancellationToken);
            // The queue is declared before the save, so the Agent row only reaches storage after
            // its queue exists.
            await agentQueues.DeclareAsync(agentId, cancellationToken);
            await unitOfWork.SaveChangesAsync(cancellationToken);

            return (agentId, token);
        }
    }
}
