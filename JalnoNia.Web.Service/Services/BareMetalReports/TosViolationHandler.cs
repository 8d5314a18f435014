using JalnoNia._Bus.Model;
using JalnoNia.Web.Service.Commands;
using MediatR;

namespace JalnoNia.Web.Service.Services.BareMetalReports;

/// <summary>
/// Consumes TosViolationMessage: reports a WDAC-detected violation of the provider's terms
/// of service on a PC, with ban severity.
/// </summary>
public class TosViolationHandler : BareMetalReportHandler<TosViolationMessage> {
    private readonly IMediator mediator;

    public TosViolationHandler(IMediator mediator) {
        this.mediator = mediator;
    }


    /// <inheritdoc/>
    protected override Task HandleAsync(TosViolationMessage statusMessage, CancellationToken cancellationToken) {
        // Detector and severity are fixed here, so every message of this type becomes a WDAC ban
        // keyed by the agent id. The Send task is returned unawaited, so its faults reach the
        // caller.
        return mediator.Send(
            new ReportTosViolationCommand {
                GamingPCId = statusMessage.AgentId,
                Detector   = ViolationDetector.Wdac,
                Severity   = ViolationSeverity.Ban,
                DetectedAt = statusMessage.DetectedAt,
                Detail     = statusMessage.Detail
            },
            cancellationToken
        );
    }
}
