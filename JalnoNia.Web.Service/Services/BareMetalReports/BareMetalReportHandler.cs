using JalnoNia._Bus.Model;

namespace JalnoNia.Web.Service.Services.BareMetalReports;

/// <summary>
/// A report handler for the reports of type <typeparamref name="T"/>.
/// </summary>
public abstract class BareMetalReportHandler<T> : IBareMetalReportHandler
    where T : StatusMessage
{
    public Type MessageType => typeof(T);

    /// <summary>
    /// The dispatcher routes by MessageType. A message of any other type makes this cast throw
    /// InvalidCastException.
    /// </summary>
    public Task HandleAsync(StatusMessage statusMessage, CancellationToken cancellationToken) =>
        HandleAsync((T)statusMessage, cancellationToken);

    protected abstract Task HandleAsync(T statusMessage, CancellationToken cancellationToken);
}
