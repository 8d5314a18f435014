using System.Text.Json;
using JalnoNia._Bus.Model;
using JalnoNia.Web.Service.Services;
using JalnoNia.Web.Service.Services.BareMetalReports;
using Microsoft.Extensions.Hosting;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace JalnoNia.Web.Service.Subscribers;

/// <summary>
/// Consumes the agents' reports on the report queue: each StatusMessage (its <c>$type</c> first) is handed to the
/// BareMetalReportDispatcher in a scope of its own, one at a time, and acknowledged once handled. A report that
/// can't be read or whose handling fails is logged and dropped; one that meets a row locked by another transaction
/// is handled again once the lock is free.
/// </summary>
public class AgentReportsConsumer : BackgroundService
{
    /// <summary>The queue the agents report to (their bus token may write to it).</summary>
    public const string Queue = "agent-report";

    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);

    private readonly IConnectionFactoryWrapper factoryWrapper;
    private readonly IServiceScopeFactory scopeFactory;
    private readonly ILogger<AgentReportsConsumer> logger;

    public AgentReportsConsumer(IConnectionFactoryWrapper factoryWrapper, IServiceScopeFactory scopeFactory,
        ILogger<AgentReportsConsumer> logger)
    {
        this.factoryWrapper = factoryWrapper;
        this.scopeFactory = scopeFactory;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                using var connection = factoryWrapper.CreateConnection();
                using var channel = connection.CreateModel();
                channel.QueueDeclare(Queue, durable: true, exclusive: false, autoDelete: false);
                channel.BasicQos(0, 1, false);

                var consumer = new EventingBasicConsumer(channel);
                consumer.Received += (_, delivery) =>
                {
                    HandleAsync(delivery.Body, stoppingToken).GetAwaiter().GetResult();
                    channel.BasicAck(delivery.DeliveryTag, false);
                };
                channel.BasicConsume(Queue, autoAck: false, consumer);

                var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                connection.ConnectionShutdown += (_, _) => closed.TrySetResult();
                await closed.Task.WaitAsync(stoppingToken);
                logger.LogWarning("Connection to the bus lost; consuming {Queue} again.", Queue);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Could not consume {Queue}; trying again in {Delay}.", Queue, ReconnectDelay);
            }

            await Task.Delay(ReconnectDelay, stoppingToken).ContinueWith(_ => { }, CancellationToken.None);
        }
    }

    private async Task HandleAsync(ReadOnlyMemory<byte> body, CancellationToken cancellationToken)
    {
        try
        {
            var statusMessage = JsonSerializer.Deserialize<StatusMessage>(body.Span)
                                ?? throw new JsonException("Empty report");

            await QueueConsumer.RetryWhileLockedAsync(async () =>
            {
                using var scope = scopeFactory.CreateScope();
                await scope.ServiceProvider.GetRequiredService<BareMetalReportDispatcher>()
                    .DispatchAsync(statusMessage, cancellationToken);
            }, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            logger.LogError(exception, "Report from the agent could not be handled; dropped.");
        }
    }
}
