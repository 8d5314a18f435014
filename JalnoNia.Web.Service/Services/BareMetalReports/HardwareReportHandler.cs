/*
 * Processes an agent's hardware report. It finds the rig by agent id, diffs the new report against
 * the one stored on the rig, and overwrites the spec columns with detected values. It then stores
 * the new report JSON and timestamp and writes event logs, all committed by one save at the end.
 * The previous report must be read before it is replaced on the rig, and the spec changes are
 * computed before the event logs so they can be attached to them.
 */
using System.Text.Json;
using JalnoNia._Bus.Model;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Web.Service.Services.BareMetalReports;

/// <summary>
/// Stores the hardware report the bare metal agent sends at startup.
/// </summary>
public class HardwareReportHandler : BareMetalReportHandler<HardwareReportMessage>
{
    private readonly IUnitOfWork unitOfWork;
    private readonly ILogger<HardwareReportHandler> logger;

    public HardwareReportHandler(IUnitOfWork unitOfWork, ILogger<HardwareReportHandler> logger)
    {
        this.unitOfWork = unitOfWork;
        this.logger = logger;
    }

    protected override async Task HandleAsync(HardwareReportMessage statusMessage, CancellationToken cancellationToken)
    {
        // The message's AgentId is used as the gaming PC id. When no rig matches, the handler
        // warns and returns without saving anything.
        var gamingRig = await unitOfWork.GetRepository<GamingRigRepository>()
            .FindByGamingPcIdAsync(statusMessage.AgentId, cancellationToken);
        if (gamingRig is null)
        {
            logger.LogWarning("Gaming rig with AgentId = {AgentId} not found; skipping the hardware report.", statusMessage.AgentId);
            return;
        }

        var current = statusMessage.Hardware;
        // On the first report there is nothing stored, so previous is null and the change list is
        // empty.
        var previous = gamingRig.HardwareReport is { } stored ? stored.Deserialize<RigHardware>() : null;
        var hardwareChanges = previous is null ? [] : HardwareChanges.Between(previous, current);

        // Mutates the rig in place and returns "column: old -> new" lines used in the event log
        // text.
        var specChanges = ApplySpecs(gamingRig, HardwareSpecs.From(current));
        gamingRig.HardwareReport = JsonSerializer.SerializeToDocument(current);
        gamingRig.HardwareReportedAt = DateTime.UtcNow;
        // Keeps the stored value when the report has no drive matching the system drive letter.
        gamingRig.SystemDiskGB = HardwareSpecs.SystemDiskGB(current) ?? gamingRig.SystemDiskGB;

        var platform = RigPlatform.From(current);
        var verdict = platform.Describe();
        // The platform verdict is logged only when the platform kind differs from that of the
        // previous report, not on every report with the same verdict.
        if (verdict is not null && platform.Kind != RigPlatform.From(previous).Kind)
        {
            logger.LogWarning("Gaming rig {GamingRigId}: {Verdict}", gamingRig.Id, verdict);
            await AddEventLogAsync(gamingRig, EventLogSeverity.WARNING, verdict, [], cancellationToken);
        }

        // At most one of these events is written, and spec changes are attached to it. When
        // hardware is unchanged and no spec was corrected, no event log is added.
        if (previous is null)
            await AddEventLogAsync(gamingRig, EventLogSeverity.INFO, "First hardware report: " + HardwareChanges.Describe(current), specChanges, cancellationToken);
        else if (hardwareChanges.Count > 0)
        {
            logger.LogWarning("Hardware of gaming rig {GamingRigId} changed since the last report: {Changes}",
                gamingRig.Id, string.Join("; ", hardwareChanges));
            await AddEventLogAsync(gamingRig, EventLogSeverity.WARNING, "Hardware changed since the last report: " + string.Join("; ", hardwareChanges), specChanges, cancellationToken);
        }
        else if (specChanges.Count > 0)
            await AddEventLogAsync(gamingRig, EventLogSeverity.INFO, "Hardware unchanged, specs corrected from the agent report", specChanges, cancellationToken);

        // A single save commits the rig edits and any event logs together.
        await unitOfWork.SaveChangesAsync(cancellationToken);
        logger.LogInformation("Hardware report stored for gaming rig {GamingRigId}; {HardwareChanges} hardware changes, specs updated: [{SpecChanges}].",
            gamingRig.Id, hardwareChanges.Count, string.Join("; ", specChanges));
    }

    /// <summary>
    /// Overwrites the rig's user supplied specs with what the agent detected. The agent
    /// measures the hardware at startup, so when a value differs it is the wrong one.
    /// </summary>
    private static List<string> ApplySpecs(GamingRig gamingRig, HardwareSpecs specs)
    {
        // A null detected value never clears a stored field. Only a differing non-null value
        // overwrites it, recorded with "(empty)" for an old null, e.g. "cpu_cores: (empty) -> 8".
        var changes = new List<string>();
        if (specs.CpuType is not null && specs.CpuType != gamingRig.CpuType)
        {
            changes.Add($"cpu_type: {gamingRig.CpuType ?? "(empty)"} -> {specs.CpuType}");
            gamingRig.CpuType = specs.CpuType;
        }
        if (specs.CpuCores is not null && specs.CpuCores != gamingRig.CpuCores)
        {
            changes.Add($"cpu_cores: {gamingRig.CpuCores?.ToString() ?? "(empty)"} -> {specs.CpuCores}");
            gamingRig.CpuCores = specs.CpuCores;
        }
        if (specs.MemoryGB is not null && specs.MemoryGB != gamingRig.MemoryGB)
        {
            changes.Add($"memory_gb: {gamingRig.MemoryGB?.ToString() ?? "(empty)"} -> {specs.MemoryGB}");
            gamingRig.MemoryGB = specs.MemoryGB;
        }
        if (specs.GpuType is not null && specs.GpuType != gamingRig.GpuType)
        {
            changes.Add($"gpu_type: {gamingRig.GpuType ?? "(empty)"} -> {specs.GpuType}");
            gamingRig.GpuType = specs.GpuType;
        }
        return changes;
    }

    /// <summary>
    /// The platform warning passes an empty list, so spec changes appear only on the hardware
    /// event, as a ". Specs updated: ..." suffix.
    /// </summary>
    private Task AddEventLogAsync(GamingRig gamingRig, EventLogSeverity severity, string description, List<string> specChanges, CancellationToken cancellationToken) =>
        unitOfWork.GetRepository<GamingRigRepository>().AddEventLogAsync(new EventLog
        {
            Severity = severity,
            Created = DateTime.UtcNow,
            Description = specChanges.Count > 0 ? description + ". Specs updated: " + string.Join("; ", specChanges) : description,
            GamingRigId = gamingRig.Id,
            GamingPCId = gamingRig.GamingPCId
        }, cancellationToken);
}
