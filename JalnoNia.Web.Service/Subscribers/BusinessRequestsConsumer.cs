using System.Text.Json;
using JalnoNia._Common.BusinessRequests;
using JalnoNia._Common.Options;
using JalnoNia.Web.Service.Commands.Maintenance;
using JalnoNia.Web.Service.Services;
using Microsoft.Extensions.Options;

namespace JalnoNia.Web.Service.Subscribers;

/// <summary>
/// Consumes the business requests that BusinessRequestDispatchService publishes on the business queue and starts
/// the job each one asks for (a MaintenanceRequest starts the maintenance of its gaming PC).
/// </summary>
public class BusinessRequestsConsumer(
    IConnectionFactoryWrapper factoryWrapper,
    IServiceScopeFactory scopeFactory,
    IOptions<RabbitMQConnectionOptions> options,
    ILogger<BusinessRequestsConsumer> logger) : QueueConsumer(factoryWrapper, logger)
{
    protected override string Queue => options.Value.BusinessQueue;

    protected override async Task HandleAsync(byte[] body, CancellationToken cancellationToken)
    {
        // A body that is the JSON literal null deserializes to null; throwing turns it into a
        // failure that QueueConsumer logs and then acknowledges, so the message is dropped.
        var request = JsonSerializer.Deserialize<ABusinessRequest>(body)
                      ?? throw new JsonException("An empty business request.");

        // A new scope for each message, so scoped services resolved for one request are disposed
        // when its handling ends.
        using var scope = scopeFactory.CreateScope();
        var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
        switch (request)
        {
            case MaintenanceRequest maintenance:
                await mediator.Send(new StartMaintenanceBusinessCommand(maintenance));
                break;
            // A request type with no job is only logged and still acknowledged, so it is never
            // redelivered.
            default:
                logger.LogWarning("The business request {MessageId} of type {Type} has no job.", request.MessageId, request.Type);
                break;
        }
    }
}
