/*
 * Processes an agent's report of the displays attached to a rig. It classifies each display and
 * logs the report, at warning level when any display other than Parsec's is present. For a known
 * rig it merges two display flags into the GamingPC status. It then asks the PhysicalDisplayGate
 * either to take the rig out of play, when such displays exist, or to release a held rig. Where
 * there is something to say, it writes an event log entry, and it saves at the end.
 */
using JalnoNia._Bus.Model;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using JalnoNia.Web.Service.PhysicalDisplays;
using Microsoft.Extensions.Logging;

using JalnoNia._Common.Extensions;
using JalnoNia._Common.Constants;

namespace JalnoNia.Web.Service.Services.BareMetalReports;

// Handles the Agent's display reports; taking a rig out of play and
// releasing it is left to the PhysicalDisplayGate.
public class DisplayReportHandler : BareMetalReportHandler<DisplayReportMessage>
{
    private readonly IUnitOfWork unitOfWork;
    private readonly PhysicalDisplayGate gate;
    private readonly ILogger<DisplayReportHandler> logger;

    public DisplayReportHandler(
        IUnitOfWork unitOfWork,
        PhysicalDisplayGate gate,
        ILogger<DisplayReportHandler> logger)
    {
        this.unitOfWork = unitOfWork;
        this.gate = gate;
        this.logger = logger;
    }

    protected override async Task HandleAsync(
        DisplayReportMessage statusMessage,
        CancellationToken cancellationToken)
    {
        // Every display other than the Parsec virtual display is foreign.
        var foreign = statusMessage.Displays
            .Where(display =>
                DisplayAdapter.Classify(display) != DisplayKind.Parsec)
            .ToList();
        // A physical display among the foreign ones changes the reason text and the severity, and
        // it is passed to the gate.
        var anyPhysical = foreign.Any(display =>
            DisplayAdapter.Classify(display) == DisplayKind.Physical);
        var gamingRigRepository =
            this.unitOfWork.GetRepository<GamingRigRepository>();
        var gamingRig = await gamingRigRepository.FindByGamingPcIdAsync(
            statusMessage.AgentId,
            cancellationToken);

        // The log runs before the null check on the rig, so reports from unknown agents still
        // appear, with a null rig id and state.
        this.logger.Log(
            foreign.Count > 0 ? LogLevel.Warning : LogLevel.Information,
            "Display report ({Trigger}) from Agent {AgentId}, gaming rig {GamingRigId} in {RigState}: {Foreign} displays other than Parsec's (previously {PreviousForeign}), physical among them: {AnyPhysical}, of {Total} monitors, seen since boot: {SeenSinceBoot}, {DeviceEvents} device events. {Displays}",
            statusMessage.Trigger,
            statusMessage.AgentId,
            gamingRig?.Id,
            gamingRig?.State,
            foreign.Count,
            statusMessage.PreviousPhysicalCount,
            anyPhysical,
            statusMessage.Displays.Count,
            statusMessage.PhysicalSeenSinceBoot,
            statusMessage.DeviceEvents.Count,
            Describe(statusMessage.Displays));

        // For an unknown rig nothing is persisted; only the log above is written.
        if (gamingRig == null)
        {
            return;
        }

        // PhysicalDisplayAbsent is true only when there are no foreign displays at all, so virtual
        // non-Parsec displays also make it false. For example, one such virtual display with
        // PhysicalSeenSinceBoot true gives PhysicalDisplayAbsent false and
        // NoPhysicalDisplaySinceBoot false.
        await this.unitOfWork.GetRepository<GamingPCRepository>().MergeStatusAsync(
            gamingRig.GamingPC,
            new Dictionary<string, bool>
            {
                ["PhysicalDisplayAbsent"] = foreign.Count == 0,
                ["NoPhysicalDisplaySinceBoot"] =
                    !statusMessage.PhysicalSeenSinceBoot
            },
            cancellationToken);

        string? reason;
        EventLogSeverity severity;
        // The session is loaded only in GAMING_SESSION state. In any other state the event log
        // entry has no session or gamer id.
        var session = gamingRig.State == GamingRigState.GAMING_SESSION
            ? await this.unitOfWork.GetRepository<GamingSessionRepository>()
                .GetGamingSessionByGamingRigIdAsync(gamingRig.Id, cancellationToken)
            : null;
        // The state is read before the rig entity is handed to the gate, so the reason text shows
        // the state at the time of the report.
        var rigState = gamingRig.State;
        if (foreign.Count > 0)
        {
            var outcome = await this.gate.TakeOutOfPlayAsync(gamingRig, anyPhysical, cancellationToken);

            var reasonPrefix = anyPhysical
                ? "Physical display connected"
                : "Virtual display connected";

            reason = $"{reasonPrefix} ({statusMessage.Trigger}, rig {rigState}): {Describe(foreign)}" +
                (outcome == null ? string.Empty : ". " + outcome.Description);
            // The entry is WARNING only when the gate's outcome happened during a session and a
            // physical display is present. A null outcome, or virtual displays only, gives INFO.
            severity = (outcome?.DuringSession == true) && anyPhysical
                ? EventLogSeverity.WARNING
                : EventLogSeverity.INFO;
        }
        else
        {
            // With no foreign display, any hold the gate keeps on the rig is released.
            await this.gate.ReleaseHeldRigAsync(gamingRig, cancellationToken);

            // An entry is written only when the agent reported a previous count above zero.
            // Otherwise the reason is null, no event log is added, and the DEBUG severity goes
            // unused.
            reason = statusMessage.PreviousPhysicalCount > 0
                ? $"No display other than Parsec's connected any more ({statusMessage.Trigger}, rig {rigState})"
                : null;
            severity = EventLogSeverity.DEBUG;
        }

        if (reason != null)
        {
            // The description is truncated to the free-text limit. The metadata keeps the raw
            // values, with DetectedAt in round-trip "O" format.
            await gamingRigRepository.AddEventLogAsync(
                new EventLog
                {
                    Severity = severity,
                    Created = DateTime.UtcNow,
                    Description = reason.Truncate(Constants.MaxFreeTextLength),
                    GamingRigId = gamingRig.Id,
                    GamingPCId = gamingRig.GamingPCId,
                    GamingSessionId = session?.Id,
                    GamerId = session?.GamerId,
                    Metadata = new List<Metadata>(5)
                    {
                        new() { Key = "displayTrigger", Value = statusMessage.Trigger.ToString() },
                        new() { Key = "foreignDisplays", Value = foreign.Count.ToString() },
                        new() { Key = "physicalDisplay", Value = anyPhysical.ToString() },
                        new() { Key = "seenSinceBoot", Value = statusMessage.PhysicalSeenSinceBoot.ToString() },
                        new() { Key = "detectedAt", Value = statusMessage.DetectedAt.ToString("O") }
                    }
                },
                cancellationToken);
        }

        // Runs in both branches and commits the status merge and any event log entry.
        await this.unitOfWork.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Builds one segment per display, joined by "; ". Each segment holds the lowercased kind, then
    /// the model or else the instance id, then manufacturer, product code, serial or "-", output
    /// technology, the active flag or "?", and the adapter name, adapter id or "?".
    /// </summary>
    private static string Describe(List<RigDisplay> displays) =>
        string.Join(
            "; ",
            displays.Select(display =>
                $"{DisplayAdapter.Classify(display).ToString().ToLowerInvariant()} {display.Model ?? display.InstanceId} ({display.Manufacturer} {display.ProductCode}, SN {display.SerialNumber ?? "-"}, {VideoOutputTechnology.Describe(display.VideoOutputTechnology)}, active {display.Active?.ToString() ?? "?"}, on {display.AdapterName ?? display.AdapterInstanceId ?? "?"})"));
}
