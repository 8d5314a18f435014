/*
 * Maps the consumer count of an agent's queue, read through AgentQueueService, to ONLINE or
 * OFFLINE. It logs a warning when more than one consumer is attached and treats any failure of the
 * lookup as OFFLINE.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using JalnoNia._Common;
using JalnoNia._Common.Enums;
using JalnoNia.Web.Service.Services;
using MediatR;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Web.Service.Commands;

/// <summary>
/// Returns the connection state of the agent's commands queue
/// (Connected iff at least one consumer is registered; Disconnected
/// otherwise).
/// </summary>
public class GetStatusAgentCommand : IRequest<AgentStatus>
{
    public GetStatusAgentCommand(string agentId)
    {
        this.AgentId = agentId;
    }

    public string AgentId { get; }
}

public class GetStatusAgentCommandHandler : IRequestHandler<GetStatusAgentCommand, AgentStatus>
{
    private readonly AgentQueueService agentQueues;
    private readonly ILogger<GetStatusAgentCommand> logger;

    public GetStatusAgentCommandHandler(AgentQueueService agentQueues, ILogger<GetStatusAgentCommand> logger)
    {
        this.agentQueues = agentQueues;
        this.logger = logger;
    }

    public async Task<AgentStatus> Handle(GetStatusAgentCommand request, CancellationToken cancellationToken)
    {
        try
        {
            uint consumerCount = await this.agentQueues.GetConsumerCountAsync(request.AgentId, cancellationToken);
            // Two or more consumers still report ONLINE; the extra consumers are only logged.
            if (consumerCount > 1)
                this.logger.LogWarning("Multiple consumers ({ConsumerCount}) registered on queue {AgentId}.",
                    consumerCount, request.AgentId);

            return consumerCount >= 1 ? AgentStatus.ONLINE : AgentStatus.OFFLINE;
        }
        catch (Exception ex)
        {
            // Every exception is caught here, cancellation included, so callers never see a
            // failure and get OFFLINE instead. Only the message text is logged, not the exception
            // or stack trace.
            this.logger.LogError("Error checking status: " + ex.Message);
            return AgentStatus.OFFLINE;
        }
    }
}
