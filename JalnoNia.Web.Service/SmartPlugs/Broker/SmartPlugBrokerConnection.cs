using JalnoNia.Web.Service.SmartPlugs;
using Microsoft.Extensions.Options;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Constants = JalnoNia._Common.Constants.Constants;

namespace JalnoNia.Web.Service.SmartPlugs.Broker;

/// <summary>
/// The server's one AMQP connection to the smart-plugs virtual host. The plugs speak MQTT to the broker's MQTT
/// plugin, which maps their topics onto the <c>amq.topic</c> exchange (<c>a/b</c> becomes the routing key
/// <c>a.b</c>), so the server publishes to and binds on that exchange.
/// </summary>
public sealed class SmartPlugBrokerConnection : IDisposable
{
    private const string Exchange = "amq.topic";

    private readonly ConnectionFactory factory;
    private readonly ILogger<SmartPlugBrokerConnection> logger;
    private readonly object connectGate = new();
    private readonly SemaphoreSlim publishGate = new(1, 1);
    private IConnection? connection;
    private IModel? publisher;

    public SmartPlugBrokerConnection(IOptions<SmartPlugBrokerOptions> options, ILogger<SmartPlugBrokerConnection> logger)
    {
        factory = new ConnectionFactory
        {
            Uri = new Uri(options.Value.AmqpUri),
            DispatchConsumersAsync = true,
            AutomaticRecoveryEnabled = true
        };
        factory.VirtualHost = Constants.SmartPlug.BrokerVhost;
        this.logger = logger;
    }

    /// <summary>
    /// Publishes one command and waits until the broker has taken it; the broker drops it once
    /// <see cref="Constants.SmartPlug.CommandTtl"/> has passed undelivered.
    /// </summary>
    public async Task PublishAsync(string routingKey, byte[] body, TimeSpan timeout, CancellationToken cancellationToken)
    {
        await publishGate.WaitAsync(cancellationToken);
        try
        {
            if (publisher is not { IsOpen: true })
            {
                publisher?.Dispose();
                publisher = Connection().CreateModel();
                publisher.ConfirmSelect();
            }

            var properties = publisher.CreateBasicProperties();
            properties.Expiration = ((long)Constants.SmartPlug.CommandTtl.TotalMilliseconds).ToString();
            publisher.BasicPublish(Exchange, routingKey, properties, body);
            publisher.WaitForConfirmsOrDie(timeout);
        }
        finally
        {
            publishGate.Release();
        }
    }

    /// <summary>
    /// Binds a queue of its own to the messages matching <paramref name="bindingKey"/> and hands each to
    /// <paramref name="handler"/>; returns once the binding is in place. Disposing the result ends the subscription.
    /// </summary>
    public Task<IAsyncDisposable> SubscribeAsync(string bindingKey, Func<string, ReadOnlyMemory<byte>, Task> handler,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var channel = Connection().CreateModel();
        try
        {
            var queue = channel.QueueDeclare(string.Empty, durable: false, exclusive: true, autoDelete: true).QueueName;
            channel.QueueBind(queue, Exchange, bindingKey);

            var consumer = new AsyncEventingBasicConsumer(channel);
            consumer.Received += async (_, delivery) =>
            {
                try
                {
                    await handler(delivery.RoutingKey, delivery.Body);
                }
                catch (Exception exception)
                {
                    logger.LogError(exception, "Handling a smart plug message on {RoutingKey} failed", delivery.RoutingKey);
                }
            };
            channel.BasicConsume(queue, autoAck: true, consumer);
            return Task.FromResult<IAsyncDisposable>(new Subscription(channel));
        }
        catch
        {
            channel.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        publisher?.Dispose();
        connection?.Dispose();
        publishGate.Dispose();
    }

    /// <summary>The connection, opened on first use; a failed attempt is tried again on the next use.</summary>
    private IConnection Connection()
    {
        lock (connectGate)
        {
            return connection ??= factory.CreateConnection("smart-plugs");
        }
    }

    private sealed class Subscription(IModel channel) : IAsyncDisposable
    {
        public ValueTask DisposeAsync()
        {
            if (channel.IsOpen)
                channel.Close();
            channel.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
