/*
 * Handles a bus report of a gaming PC's Windows licence: the PC is found by its agent id, the
 * report becomes a WindowsLicenseRecord written over the one stored on the agent, and the old and
 * new records are compared to pick at most one event-log entry. The record and any entry are saved
 * together by a single SaveChangesAsync on the unit of work. Only after that save does the PC go
 * to rearm maintenance, and only when StartWindowsRearmMaintenanceCommandHandler.Qualifies accepts
 * it. Describe chooses the entry and DescribeEvaluation formats its evaluation text.
 */
using JalnoNia._Bus;
using JalnoNia._Bus.Model;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.Commands;
using JalnoNia.Web.Service.WindowsLicenses;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Web.Service.Services.BareMetalReports;

/// <summary>
/// Stores a gaming PC's Windows licence report on its agent, logs the notable changes
/// in its event history and, when the PC qualifies, sends it to the maintenance that
/// rearms the evaluation.
/// </summary>
public class WindowsLicenseReportHandler : BareMetalReportHandler<WindowsLicenseReportMessage>
{
    private readonly IUnitOfWork _unitOfWork;
    /// <summary>
    /// Used only to open a separate scope for the rearm maintenance command.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<WindowsLicenseReportHandler> _logger;

    public WindowsLicenseReportHandler(
        IUnitOfWork unitOfWork,
        IServiceScopeFactory scopeFactory,
        ILogger<WindowsLicenseReportHandler> logger)
    {
        _unitOfWork = unitOfWork;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task HandleAsync(WindowsLicenseReportMessage statusMessage, CancellationToken cancellationToken)
    {
        var gamingPCRepository = _unitOfWork.GetRepository<GamingPCRepository>();
        // The entity is fetched tracked, so the record written onto its agent below is persisted
        // by the later SaveChangesAsync without an explicit update.
        var gamingPC = await gamingPCRepository.GetTrackedAsync(statusMessage.AgentId, cancellationToken);

        // An unknown agent leaves nothing written or saved.
        if (gamingPC is null)
        {
            _logger.LogWarning(
                "Gaming PC with AgentId = {AgentId} not found; skipping the Windows licence report.",
                statusMessage.AgentId);
            return;
        }

        var report = statusMessage.License;
        // SpecifyKind relabels ReadAt as UTC without converting it, so the stored moments stay in
        // the UTC the record expects.
        var now = DateTime.SpecifyKind(statusMessage.ReadAt, DateTimeKind.Utc);
        // Read before WriteTo overwrites it; a null here means the PC has never reported and its
        // previous state is Unknown.
        var previous = WindowsLicenseRecord.Read(gamingPC.Agent);
        var previousState = WindowsLicenseOutlook.For(previous, now).State;

        // Evaluation is true only for a non-null report flagged as evaluation. ExpiresAt is the
        // read time plus the remaining grace minutes, e.g. a read at 10:00 with 1440 minutes ends
        // at 10:00 the next day. Outside the evaluation both ExpiresAt and RearmsLeft are null.
        var current = new WindowsLicenseRecord
        {
            ReportedAt = now,
            Evaluation = report?.IsEvaluation == true,
            Channel = report?.ProductKeyChannel,
            Status = report?.LicenseStatus,
            ExpiresAt = report is { IsEvaluation: true }
                ? now.AddMinutes(report.GracePeriodRemainingMinutes)
                : null,
            RearmsLeft = report is { IsEvaluation: true } ? report.RemainingRearmCount : null,
        };

        current.WriteTo(gamingPC.Agent);

        var outlook = WindowsLicenseOutlook.For(current, now);

        _logger.LogInformation(
            "Windows licence of gaming PC {GamingPCId}: {Name} ({Channel}), status {LicenseStatus}, ends {ExpiresAt:o}, {RearmsLeft} rearms left, {State}, {DaysToReinstall} days to reinstall.",
            gamingPC.Id,
            report?.Name,
            current.Channel,
            current.Status,
            current.ExpiresAt,
            current.RearmsLeft,
            outlook.State,
            outlook.DaysToReinstall);

        if (Describe(previousState, previous, current, outlook) is { } description)
        {
            await gamingPCRepository.AddEventLogAsync(
                new EventLog
                {
                    Severity = description.Severity,
                    Created = DateTime.UtcNow,
                    Description = description.Description,
                    GamingPCId = gamingPC.Id,
                },
                cancellationToken);
        }

        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // Runs after the save, so a maintenance start that fails cannot undo the stored report.
        if (StartWindowsRearmMaintenanceCommandHandler.Qualifies(gamingPC, current))
        {
            await StartRearmMaintenanceAsync(gamingPC.Id, cancellationToken);
        }
    }

    /// <summary>
    /// Sends the gaming PC to the rearm maintenance through its command, in a scope of
    /// its own. A failed start is logged, never thrown - the report is already saved.
    /// </summary>
    private async Task StartRearmMaintenanceAsync(string gamingPCId, CancellationToken cancellationToken)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            // The new scope gives the command its own scoped services, separate from this
            // handler's unit of work.
            await scope.ServiceProvider.GetRequiredService<IMediator>().Send(
                new StartWindowsRearmMaintenanceCommand(gamingPCId),
                cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(
                exception,
                "Could not send gaming PC [{GamingPCId}] to maintenance for its Windows evaluation; its next maintenance extends it.",
                gamingPCId);
        }
    }

    /// <summary>The history event worth keeping from this report, or null when there
    /// is none.</summary>
    private static (EventLogSeverity Severity, string Description)? Describe(
        WindowsLicenseState previousState,
        WindowsLicenseRecord? previous,
        WindowsLicenseRecord current,
        WindowsLicenseOutlook outlook)
    {
        // On a first report the entry is a warning only when the evaluation is already Expired;
        // otherwise it is informational.
        if (previousState == WindowsLicenseState.Unknown)
        {
            return outlook.State == WindowsLicenseState.NotEvaluation
                ? (EventLogSeverity.INFO, $"First Windows licence report: not the evaluation ({current.Channel ?? "no product key"}), no reinstall needed")
                : (outlook.State == WindowsLicenseState.Expired ? (EventLogSeverity.WARNING, $"First Windows licence report: {DescribeEvaluation(current, outlook)}") : (EventLogSeverity.INFO, $"First Windows licence report: {DescribeEvaluation(current, outlook)}"));
        }

        // A lifted comparison with a null side is false, so both records need rearm counts and end
        // times. Example: 3 rearms ending in 2 days, then 2 rearms ending in 30 days, is logged as
        // an extension. This branch comes before the expiry check, so a rearm is logged as an
        // extension even if its status reads as Expired.
        if (current.RearmsLeft < previous?.RearmsLeft && current.ExpiresAt > previous?.ExpiresAt)
        {
            return (EventLogSeverity.INFO, $"Windows evaluation extended: {DescribeEvaluation(current, outlook)} (ended {previous?.ExpiresAt:yyyy-MM-dd HH:mm} UTC before)");
        }

        // Warns only on the move into Expired, so later expired reports add no repeat entries.
        if (outlook.State == WindowsLicenseState.Expired && previousState != WindowsLicenseState.Expired)
        {
            return (EventLogSeverity.WARNING, $"Windows evaluation expired: {DescribeEvaluation(current, outlook)}");
        }

        return null;
    }

    private static string DescribeEvaluation(WindowsLicenseRecord license, WindowsLicenseOutlook outlook) =>
        $"evaluation ends {license.ExpiresAt:yyyy-MM-dd HH:mm} UTC, {license.RearmsLeft} rearms left, {outlook.DaysToReinstall} days to reinstall";
}
