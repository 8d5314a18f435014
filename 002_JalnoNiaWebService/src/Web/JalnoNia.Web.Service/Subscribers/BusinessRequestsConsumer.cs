using System.Text.Json;
using JalnoNia._Common.BusinessRequests;
using JalnoNia._Common.Options;
using JalnoNia.Web.Service.Commands.Maintenance;
using JalnoNia.Web.Service.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace JalnoNia.Web.Service.Subscribers;

/// <summary>
/// Consumes the business requests that BusinessRequestDispatchService publishes on the business queue and starts
/// the job each one asks for (a MaintenanceRequest starts the maintenance of its gaming PC).
/// </summary>
public class BusinessRequestsConsumer(
    IConnectionFactoryWrapper factoryWrapper,
    IServiceScopeFactory scopeFactory,
    IOptions<RabbitMQConnectionOptions> options,
    ILogger<BusinessRequestsConsumer> logger) : IHostedService
{
    private IConnection? connection;
    private IModel? channel;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        connection = factoryWrapper.CreateConnection();
        channel = connection.CreateModel();
        channel.QueueDeclare(options.Value.BusinessQueue, durable: true, exclusive: false, autoDelete: false);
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
                logger.LogError(e, "The business request {CorrelationId} could not be processed.", delivery.BasicProperties.CorrelationId);
            }

            channel.BasicAck(delivery.DeliveryTag, false);
        };
        channel.BasicConsume(options.Value.BusinessQueue, autoAck: false, consumer);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        channel?.Close();
        connection?.Close();
        return Task.CompletedTask;
    }

    private async Task HandleAsync(byte[] body)
    {
        var request = JsonSerializer.Deserialize<ABusinessRequest>(body)
                      ?? throw new JsonException("An empty business request.");

        using var scope = scopeFactory.CreateScope();
        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
        switch (request)
        {
            case MaintenanceRequest maintenance:
                await mediator.Send(new StartMaintenanceBusinessCommand(maintenance));
                break;
            default:
                logger.LogWarning("The business request {MessageId} of type {Type} has no job.", request.MessageId, request.Type);
                break;
        }
    }
}
