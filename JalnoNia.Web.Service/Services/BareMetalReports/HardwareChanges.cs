/*
 * Compares two RigHardware snapshots and turns the differences into readable change lines; it also
 * builds a one-line summary of a single snapshot. Between checks the CPU, RAM and computer model
 * first, then the GPU, disk and drive lists. Each section is skipped unless both snapshots carry
 * that data, so a value missing on one side never counts as a change. List sections are compared
 * as description strings in AddListChanges, and the Describe helpers format each piece, with sizes
 * rounded by HardwareSpecs.ToGb.
 */
using JalnoNia._Bus.Model;

namespace JalnoNia.Web.Service.Services.BareMetalReports;

/// <summary>
/// Compares two hardware reports and names what changed between them.
/// </summary>
public static class HardwareChanges
{
    /// <summary>
    /// Returns an empty list when nothing comparable differs; entries come in the order of the
    /// checks below.
    /// </summary>
    public static List<string> Between(RigHardware previous, RigHardware current)
    {
        var changes = new List<string>();

        // A change in core count alone is reported, but only when both names are known.
        if (previous.CpuName is not null && current.CpuName is not null &&
            (previous.CpuName != current.CpuName || previous.CpuCores != current.CpuCores))
            changes.Add($"CPU: {DescribeCpu(previous)} -> {DescribeCpu(current)}");

        // Memory is compared after rounding to 0.1 GB, so 17179869184 and 17179000000 bytes both
        // give 16.0 GB and count as equal; a change in module count alone still counts.
        if (previous.MemoryBytes is { } previousMemory && current.MemoryBytes is { } currentMemory &&
            (HardwareSpecs.ToGb(previousMemory) != HardwareSpecs.ToGb(currentMemory) ||
             previous.MemoryModules != current.MemoryModules))
            changes.Add($"RAM: {DescribeMemory(previous)} -> {DescribeMemory(current)}");

        // Only the model has to be present on both sides; a changed manufacturer with the same
        // model is still reported.
        if (previous.Computer?.Model is { } previousModel && current.Computer?.Model is { } currentModel &&
            (previousModel != currentModel || previous.Computer.Manufacturer != current.Computer.Manufacturer))
            changes.Add($"Computer: {DescribeComputer(previous.Computer)} -> {DescribeComputer(current.Computer)}");

        if (previous.Gpus is not null && current.Gpus is not null)
            AddListChanges(changes, "GPU", previous.Gpus.Select(gpu => gpu.Name), current.Gpus.Select(gpu => gpu.Name));

        if (previous.PhysicalDisks is not null && current.PhysicalDisks is not null)
            AddListChanges(changes, "Disk", previous.PhysicalDisks.Select(DescribeDisk), current.PhysicalDisks.Select(DescribeDisk));

        if (previous.Drives is not null && current.Drives is not null)
            AddListChanges(changes, "Drive", previous.Drives.Select(DescribeDrive), current.Drives.Select(DescribeDrive));

        return changes;
    }

    /// <summary>
    /// A one line summary of the hardware present in a single report.
    /// </summary>
    public static string Describe(RigHardware hardware)
    {
        // The GPU entry tells a null list ("unknown") apart from an empty one ("none"); disks,
        // computer and drives are left out entirely when null.
        var parts = new List<string>
        {
            "CPU " + DescribeCpu(hardware),
            "RAM " + DescribeMemory(hardware),
            "GPU " + (hardware.Gpus is null ? "unknown" : hardware.Gpus.Count == 0 ? "none" : string.Join(", ", hardware.Gpus.Select(gpu => gpu.Name)))
        };

        if (hardware.PhysicalDisks is not null)
            parts.Add("disks " + string.Join(", ", hardware.PhysicalDisks.Select(DescribeDisk)));
        if (hardware.Computer is not null)
            parts.Add("computer " + DescribeComputer(hardware.Computer));
        if (hardware.Drives is not null)
            parts.Add("drives " + string.Join(", ", hardware.Drives.Select(DescribeDrive)));

        return string.Join("; ", parts);
    }

    /// <summary>
    /// Works as a multiset difference: each previous item removes one equal entry from a copy of
    /// the current list. Unmatched previous items become "removed" and leftovers become "added", so
    /// reordering yields nothing, while two identical GPUs dropping to one yields one "removed".
    /// </summary>
    private static void AddListChanges(List<string> changes, string kind, IEnumerable<string> previous, IEnumerable<string> current)
    {
        var currentLeft = current.ToList();
        foreach (var item in previous)
            if (!currentLeft.Remove(item))
                changes.Add($"{kind} removed: {item}");
        changes.AddRange(currentLeft.Select(item => $"{kind} added: {item}"));
    }

    /// <summary>
    /// Joins the non-blank parts; when both manufacturer and model are blank it falls back to
    /// "unknown".
    /// </summary>
    private static string DescribeComputer(RigComputer computer) =>
        string.Join(" ", new[] { computer.Manufacturer, computer.Model }.Where(part => !string.IsNullOrWhiteSpace(part))) is { Length: > 0 } model
            ? model
            : "unknown";

    private static string DescribeCpu(RigHardware hardware) =>
        hardware.CpuName is null ? "unknown" : $"{hardware.CpuName} ({hardware.CpuCores} cores)";

    private static string DescribeMemory(RigHardware hardware) =>
        hardware.MemoryBytes is not { } bytes ? "unknown"
        : hardware.MemoryModules is not { } modules ? $"{HardwareSpecs.ToGb(bytes)} GB"
        : $"{HardwareSpecs.ToGb(bytes)} GB ({modules} modules)";

    /// <summary>
    /// The serial number is part of the text, so a swapped disk of the same model and size shows as
    /// removed plus added.
    /// </summary>
    private static string DescribeDisk(RigPhysicalDisk disk) =>
        $"{disk.Model} {HardwareSpecs.ToGb(disk.SizeBytes)} GB {disk.MediaType} {disk.BusType}{(string.IsNullOrEmpty(disk.SerialNumber) ? string.Empty : " S/N " + disk.SerialNumber)}";

    private static string DescribeDrive(RigDrive drive) =>
        $"{drive.Letter} {HardwareSpecs.ToGb(drive.SizeBytes)} GB{(drive.Removable ? " removable" : string.Empty)}";
}
