using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;

namespace JalnoNia.Web.Service.Services;

/// <summary>The agent's own queue on the bus, named after the agent id.</summary>
public class AgentQueueService : BaseBusService
{
    public AgentQueueService(IConnectionFactoryWrapper factoryWrapper) : base(factoryWrapper)
    {
    }

    /// <summary>
    /// The queue is durable, not exclusive and not auto-deleted, so it survives broker restarts and
    /// agent disconnects.
    /// </summary>
    public Task DeclareAsync(string agentId, CancellationToken cancellationToken = default)
    {
        lock (channel)
        {
            channel.QueueDeclare(agentId, durable: true, exclusive: false, autoDelete: false);
        }

        return Task.CompletedTask;
    }

    public Task DeleteAsync(string agentId, CancellationToken cancellationToken = default)
    {
        lock (channel)
        {
            channel.QueueDelete(agentId);
        }

        return Task.CompletedTask;
    }

    public Task<uint> GetConsumerCountAsync(string agentId, CancellationToken cancellationToken = default)
    {
        // A passive declare of a missing queue closes its channel: ask on a channel of its own.
        using var probe = connection.CreateModel();
        try
        {
            // The queue exists here, so its consumer count is returned.
            return Task.FromResult(probe.QueueDeclarePassive(agentId).ConsumerCount);
        }
        catch (OperationInterruptedException)
        {
            // A missing queue counts as having no consumers.
            return Task.FromResult(0u);
        }
    }
}
