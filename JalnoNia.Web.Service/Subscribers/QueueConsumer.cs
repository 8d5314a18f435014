using JalnoNia.Web.Service.PhysicalDisplays;
using JalnoNia.Web.Service.Services;
using Microsoft.Extensions.Hosting;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace JalnoNia.Web.Service.Subscribers;

/// <summary>
/// Consumes one durable queue with the program: one message at a time, each acknowledged once handled; a message
/// whose handling fails is logged and dropped. A message that meets a row locked by another transaction is handled
/// again once the lock is free; one still in hand when the program stops is left on the queue.
/// </summary>
public abstract class QueueConsumer(IConnectionFactoryWrapper factoryWrapper, ILogger logger) : IHostedService
{
    /// <summary>
    /// The wait between two attempts at a message whose row is locked.
    /// </summary>
    protected static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(300);

    private readonly CancellationTokenSource stopping = new();
    private IConnection? connection;
    private IModel? channel;

    protected abstract string Queue { get; }

    protected abstract Task HandleAsync(byte[] body, CancellationToken cancellationToken);

    /// <summary>Runs the handling of a message again while it meets a row that another transaction holds.</summary>
    public static async Task RetryWhileLockedAsync(Func<Task> handle, CancellationToken cancellationToken)
    {
        // There is no cap on attempts. While the lock stays held, only cancelling the token ends
        // the loop: Task.Delay then throws OperationCanceledException.
        while (true)
        {
            try
            {
                await handle();
                return;
            }
            catch (Exception e) when (PhysicalDisplayGate.IsLockNotAvailable(e))
            {
                await Task.Delay(RetryDelay, cancellationToken);
            }
        }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        connection = factoryWrapper.CreateConnection();
        channel = connection.CreateModel();
        channel.QueueDeclare(Queue, durable: true, exclusive: false, autoDelete: false);
        // A prefetch of 1 means the broker holds back the next message until this one is
        // acknowledged, so messages are handled one at a time.
        channel.BasicQos(0, 1, false);

        var consumer = new EventingBasicConsumer(channel);
        consumer.Received += (_, delivery) =>
        {
            try
            {
                // The Received handler is synchronous, so it blocks here until the handling ends;
                // that keeps the one-at-a-time order.
                RetryWhileLockedAsync(() => HandleAsync(delivery.Body.ToArray(), stopping.Token), stopping.Token)
                    .GetAwaiter().GetResult();
            }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested)
            {
                // Returns without acknowledging, so the broker requeues the message once the
                // channel closes.
                return;
            }
            catch (Exception e)
            {
                logger.LogError(e, "The message {CorrelationId} on {Queue} could not be processed.",
                    delivery.BasicProperties.CorrelationId, Queue);
            }

            // Reached both after success and after a logged failure, so a failed message is
            // acknowledged and dropped, never requeued.
            channel.BasicAck(delivery.DeliveryTag, false);
        };
        channel.BasicConsume(Queue, autoAck: false, consumer);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Cancel first, so a handling still retrying stops and leaves its message unacknowledged
        // before the channel closes.
        stopping.Cancel();
        channel?.Close();
        connection?.Close();
        return Task.CompletedTask;
    }
}
