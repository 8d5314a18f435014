using System.Text.RegularExpressions;
using JalnoNia._Bus.Model;

namespace JalnoNia.Web.Service.Services.BareMetalReports;

/// <summary>
/// Derives the GamingRig columns that describe the hardware -- CpuType, CpuCores, MemoryGB
/// and GpuType -- from what the bare metal agent reports.
///
/// The agent detects these at startup, so its report is the source of truth: the fields are
/// kept up to date from it rather than maintained by hand.
/// </summary>
public sealed partial record HardwareSpecs(string? CpuType, int? CpuCores, int? MemoryGB, string? GpuType)
{
    /// <summary>
    /// These are binary gigabytes (2^30 bytes).
    /// </summary>
    private const double BytesPerGb = 1024D * 1024 * 1024;

    /// <summary>
    /// Zero or negative counts and sizes become null rather than a misleading 0. Memory rounds to
    /// whole GB, so 17179869184 bytes gives 16.
    /// </summary>
    public static HardwareSpecs From(RigHardware hardware) =>
        new(
            CpuType: string.IsNullOrWhiteSpace(hardware.CpuName) ? null : ShortCpuName(hardware.CpuName),
            CpuCores: hardware.CpuCores is > 0 ? hardware.CpuCores : null,
            MemoryGB: hardware.MemoryBytes is > 0 ? (int)Math.Round(hardware.MemoryBytes.Value / BytesPerGb) : null,
            GpuType: PrimaryGpu(hardware.Gpus) is { } gpu ? ShortGpuName(gpu.Name) : null);

    /// <summary>
    /// One decimal place is kept. HardwareChanges compares at this precision, so changing it
    /// changes what counts as a memory change.
    /// </summary>
    public static double ToGb(long bytes) => Math.Round(bytes / BytesPerGb, 1);

    /// <summary>
    /// The size of the system disk -- the disk Windows is installed on. The Win32_LogicalDisk
    /// partition size excludes the partition table, MSR and recovery partition, so the
    /// physical disk size is preferred whenever the report carries it.
    /// </summary>
    public static int? SystemDiskGB(RigHardware hardware)
    {
        // Drive letters match case-insensitively. Without a matching system drive the size is
        // unknown and the result is null.
        var systemDrive = hardware.Drives?.FirstOrDefault(drive =>
            string.Equals(drive.Letter, hardware.SystemDrive, StringComparison.OrdinalIgnoreCase));
        if (systemDrive is null)
            return null;

        var physicalDisk = hardware.PhysicalDisks?.FirstOrDefault(disk => disk.Number == systemDrive.DiskNumber);
        // Falls back to the partition size when the disk is not listed or reports zero bytes.
        var sizeBytes = physicalDisk?.SizeBytes is > 0 ? physicalDisk.SizeBytes : systemDrive.SizeBytes;
        return (int)Math.Round(sizeBytes / BytesPerGb);
    }

    /// <summary>
    /// The CPU name without the marketing noise -- core counts, trademark signs and product suffixes.
    /// </summary>
    public static string ShortCpuName(string name) =>
        CollapseSpaces(Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(Regex.Replace(TrademarkRegex().Replace(name, string.Empty),
                    @"\s+\d+-Cores?(\s+Processor)?", string.Empty),
                    @"\s+(Processor|CPU\b)", string.Empty),
                    @"\s+@.*$", string.Empty),
                    @"\s+w(ith|/)\s+Radeon.*$", string.Empty),
                    @"^AMD Ryzen \d+ ", "AMD "),
                    @"^AMD Ryzen Threadripper", "AMD Threadripper"),
                    @"^Intel Core ", "Intel "));

    /// <summary>
    /// The GPU name without the trademark signs, the redundant "Graphics" suffix of Intel Arc
    /// cards and the family names: "NVIDIA GeForce ..." becomes "Nvidia ..." and
    /// "AMD Radeon RX/Pro ..." becomes "AMD RX/Pro ...".
    /// </summary>
    public static string ShortGpuName(string name) =>
        CollapseSpaces(Regex.Replace(Regex.Replace(Regex.Replace(TrademarkRegex().Replace(name, string.Empty),
                    @"^(Intel Arc .+?)\s+Graphics$", "$1"),
                    @"^NVIDIA (GeForce )?", "Nvidia "),
                    @"^AMD Radeon (?=(RX|Pro) )", "AMD "));

    /// <summary>
    /// The graphics processors built into the CPU -- Intel HD/UHD/Iris and the AMD Radeon
    /// block of Ryzen and APU silicon.
    /// </summary>
    public static bool IsIntegratedGpu(string name) =>
        Regex.IsMatch(name, @"^AMD Radeon(\(TM\))?( \d{3}M)? Graphics") ||
        Regex.IsMatch(name, @"^Intel(\(R\))? (U?HD |Iris|Graphics)");

    /// <summary>
    /// The discrete card graphics are rendered with, if there is one.
    /// </summary>
    private static RigGpu? PrimaryGpu(List<RigGpu>? gpus) =>
        gpus?.FirstOrDefault(gpu => !IsIntegratedGpu(gpu.Name)) ?? gpus?.FirstOrDefault();

    /// <summary>
    /// The earlier removals leave doubled and trailing spaces, so collapsing must run last.
    /// </summary>
    private static string CollapseSpaces(string value) => MultipleSpacesRegex().Replace(value, " ").Trim();

    /// <summary>
    /// Only "(R)" and "(TM)" are matched, case-sensitively; a bare ® or ™ sign is left in place.
    /// </summary>
    [GeneratedRegex(@"\((R|TM)\)")]
    private static partial Regex TrademarkRegex();

    [GeneratedRegex(@"\s{2,}")]
    private static partial Regex MultipleSpacesRegex();
}
