using System.Text;
using System.Text.Json;
using JalnoNia._Bus.Model;
using JalnoNia._Common.CommandResults;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace JalnoNia.Web.Service.Services;

/// <summary>
/// Request and reply with an agent: the messages go to the agent's queue with a ReplyTo queue of the agent's
/// ({agentId}-reply-...) and a CorrelationId; the agent answers there with its results. A result in the
/// Processing phase keeps the call waiting, the Completed ones end it. The call waits until the token ends it.
/// </summary>
public class RpcService : BaseBusService
{
    public RpcService(IConnectionFactoryWrapper factoryWrapper) : base(factoryWrapper)
    {
    }

    public async Task<AgentCommandResult[]> CallAsync(string agentId, AgentMessage[] messages, CancellationToken ct)
    {
        // The "N" format gives 32 hex digits without hyphens, so the queue name has no extra
        // separators.
        var correlationId = Guid.NewGuid().ToString("N");
        var replyQueue = $"{agentId}-reply-{correlationId}";
        // Continuations run asynchronously, so the caller does not resume on the consumer's
        // delivery thread.
        var completion = new TaskCompletionSource<AgentCommandResult[]>(TaskCreationOptions.RunContinuationsAsynchronously);

        string consumerTag;
        // The shared IModel is not safe for concurrent use. Declare, consume, publish and cleanup
        // all lock on it.
        lock (channel)
        {
            // Exclusive and auto-deleted, the reply queue belongs to this connection and goes away
            // with its consumer.
            channel.QueueDeclare(replyQueue, durable: false, exclusive: true, autoDelete: true);
            var consumer = new EventingBasicConsumer(channel);
            consumer.Received += (_, delivery) =>
            {
                // Deliveries with another correlation id are ignored.
                if (delivery.BasicProperties.CorrelationId != correlationId)
                {
                    return;
                }

                try
                {
                    var results = JsonSerializer.Deserialize<AgentCommandResult[]>(delivery.Body.Span) ?? [];
                    // Any Processing result keeps the call waiting. An empty array counts as all
                    // Completed and ends the call with no results.
                    if (results.All(r => r.Phase == CommandPhase.Completed))
                    {
                        completion.TrySetResult(results);
                    }
                }
                catch (JsonException e)
                {
                    // A malformed reply fails the call with the JsonException.
                    completion.TrySetException(e);
                }
            };
            // The consumer is registered before the publish, so an early reply is not missed.
            consumerTag = channel.BasicConsume(replyQueue, autoAck: true, consumer);

            var props = channel.CreateBasicProperties();
            props.ReplyTo = replyQueue;
            props.CorrelationId = correlationId;
            channel.BasicPublish("", agentId, props, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(messages)));
        }

        try
        {
            // The call waits until a reply completes it or the token cancels it.
            return await completion.Task.WaitAsync(ct);
        }
        finally
        {
            lock (channel)
            {
                // Cleanup is skipped on a closed channel.
                if (channel.IsOpen)
                {
                    channel.BasicCancel(consumerTag);
                    channel.QueueDelete(replyQueue);
                }
            }
        }
    }
}
