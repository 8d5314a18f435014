/*
 * Routes an incoming status message to the registered handler whose MessageType equals the
 * message's runtime type. Messages that no handler takes are logged and dropped. Handlers arrive
 * from dependency injection as one enumerable, searched in registration order, so the first
 * matching handler wins.
 */
using JalnoNia._Bus.Model;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Web.Service.Services.BareMetalReports;

public class BareMetalReportDispatcher
{
    private readonly IEnumerable<IBareMetalReportHandler> handlers;
    private readonly ILogger<BareMetalReportDispatcher> logger;

    public BareMetalReportDispatcher(
        IEnumerable<IBareMetalReportHandler> handlers,
        ILogger<BareMetalReportDispatcher> logger)
    {
        this.handlers = handlers;
        this.logger = logger;
    }

    public async Task DispatchAsync(
        StatusMessage statusMessage,
        CancellationToken cancellationToken)
    {
        // A cancelled request is rejected before any routing, logging or handler call takes place.
        cancellationToken.ThrowIfCancellationRequested();

        // The exact message type is the routing key; subclasses would not
        // match a handler registered for the base type.
        var messageType = statusMessage.GetType();
        var handler = this.handlers
            .FirstOrDefault(candidate =>
                candidate.MessageType == messageType);

        // An unhandled type ends in a warning, not an exception, so the caller sees the dispatch
        // complete normally.
        if (handler == null)
        {
            this.logger.LogWarning(
                "No handler registered for report type {MessageType}; ignoring. AgentId = {AgentId}",
                messageType.Name,
                statusMessage.AgentId);
            return;
        }

        this.logger.LogInformation(
            "Processing {MessageType} report. AgentId = {AgentId}",
            messageType.Name,
            statusMessage.AgentId);

        await handler.HandleAsync(statusMessage, cancellationToken);
    }
}
