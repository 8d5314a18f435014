/*
 * Sends a batch of commands to an agent over RabbitMQ and records each command as a pending
 * Request row. The rows are saved before the batch is published, so every published message
 * already has a stored row keyed by its MessageId. The whole array goes out as one JSON message on
 * the queue named by the agent id.
 */
using System.Text;
using System.Text.Json;
using JalnoNia._Bus.Model;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using RabbitMQ.Client;

namespace JalnoNia.Web.Service.Services;

/// <summary>
/// Sends commands to an agent's queue without waiting: each message is recorded as a Request, and its result comes
/// back later on the agent results queue. Returns the id of the (first) command.
/// </summary>
public class AgentCommandDispatchService : BaseBusService
{
    private readonly IUnitOfWork unitOfWork;

    public AgentCommandDispatchService(IConnectionFactoryWrapper factoryWrapper, IUnitOfWork unitOfWork) : base(factoryWrapper)
    {
        this.unitOfWork = unitOfWork;
    }

    public Task<Guid> SendCommandAsync(string agentId, AgentMessage message, CancellationToken cancellationToken) =>
        SendCommandAsync(agentId, [message], cancellationToken);

    public async Task<Guid> SendCommandAsync(string agentId, AgentMessage[] messages, CancellationToken cancellationToken)
    {
        var requests = unitOfWork.GetRepository<RequestRepository>();
        var now = DateTime.UtcNow;
        // All requests in a batch share one timestamp. Each one stores its full message as a JSON
        // document.
        foreach (var message in messages)
        {
            await requests.AddAsync(new Request
            {
                MessageId = message.MessageId,
                Type = message.Type,
                AgentId = agentId,
                Message = JsonSerializer.SerializeToDocument(message),
                State = RequestStatus.Pending,
                Created = now,
                LastUpdate = now
            }, cancellationToken);
        }

        await unitOfWork.SaveChangesAsync(cancellationToken);

        // The lock keeps concurrent callers in the same scope from using the channel at once,
        // since a RabbitMQ channel is not meant for concurrent use.
        lock (channel)
        {
            channel.BasicPublish("", agentId, channel.CreateBasicProperties(),
                Encoding.UTF8.GetBytes(JsonSerializer.Serialize(messages)));
        }

        // An empty array still saves nothing and publishes an empty JSON array. It then throws
        // IndexOutOfRangeException here.
        return messages[0].MessageId;
    }
}
