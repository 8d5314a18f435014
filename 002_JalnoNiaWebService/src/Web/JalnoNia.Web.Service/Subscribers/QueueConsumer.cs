using JalnoNia.Web.Service.Services;
using Microsoft.Extensions.Hosting;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace JalnoNia.Web.Service.Subscribers;

/// <summary>
/// Consumes one durable queue with the program: one message at a time, each acknowledged once handled; a message
/// whose handling fails is logged and dropped.
/// </summary>
public abstract class QueueConsumer(IConnectionFactoryWrapper factoryWrapper, ILogger logger) : IHostedService
{
    private IConnection? connection;
    private IModel? channel;

    protected abstract string Queue { get; }

    protected abstract Task HandleAsync(byte[] body);

    public Task StartAsync(CancellationToken cancellationToken)
    {
        connection = factoryWrapper.CreateConnection();
        channel = connection.CreateModel();
        channel.QueueDeclare(Queue, durable: true, exclusive: false, autoDelete: false);
        channel.BasicQos(0, 1, false);

        var consumer = new EventingBasicConsumer(channel);
        consumer.Received += (_, delivery) =>
        {
            try
            {
                HandleAsync(delivery.Body.ToArray()).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                logger.LogError(e, "The message {CorrelationId} on {Queue} could not be processed.",
                    delivery.BasicProperties.CorrelationId, Queue);
            }

            channel.BasicAck(delivery.DeliveryTag, false);
        };
        channel.BasicConsume(Queue, autoAck: false, consumer);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        channel?.Close();
        connection?.Close();
        return Task.CompletedTask;
    }
}
