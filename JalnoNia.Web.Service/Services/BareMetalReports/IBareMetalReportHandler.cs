using JalnoNia._Bus.Model;

namespace JalnoNia.Web.Service.Services.BareMetalReports;

/// <summary>
/// Handles the agent's reports of one type; the dispatcher picks it by <see cref="MessageType"/>.
/// </summary>
public interface IBareMetalReportHandler
{
    /// <summary>
    /// This must be the concrete message type that the handler casts to.
    /// </summary>
    Type MessageType { get; }

    Task HandleAsync(StatusMessage statusMessage, CancellationToken cancellationToken);
}
