/*
 * Carries a rig's hardware inventory in one report: CPU, memory, GPUs, logical drives, physical
 * disks, computer and BIOS/board identity, and page files. HardwareReportMessage wraps a required
 * RigHardware. Most scalar fields are nullable, so any of them may be absent from a report.
 */
namespace JalnoNia._Bus.Model;

public class HardwareReportMessage: StatusMessage, IMessage
{
    public required RigHardware Hardware { get; set; }

}

public sealed class RigHardware
{
    public string? CpuName { get; set; }
    public int? CpuCores { get; set; }
    public int? CpuThreads { get; set; }
    public long? MemoryBytes { get; set; }
    public int? MemoryModules { get; set; }
    public int? MemorySpeedMts { get; set; }
    /// <summary>
    /// None of these list properties has an initializer, so each is null unless it is set or
    /// present in the JSON; check before iterating.
    /// </summary>
    public List<RigGpu> Gpus { get; set; }
    public List<RigDrive> Drives { get; set; }
    public List<RigPhysicalDisk> PhysicalDisks { get; set; }
    public string? SystemDrive { get; set; }
    public RigComputer? Computer { get; set; }
    public List<RigPageFile> PageFiles { get; set; }
}

public sealed class RigPageFile
{
    public required string Path { get; set; }
    /// <summary>
    /// Page-file sizes are in megabytes, while the drive and disk sizes in this file are in bytes.
    /// </summary>
    public long AllocatedMb { get; set; }
    public long PeakUsageMb { get; set; }
}

public sealed class RigComputer
{
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public string? BiosManufacturer { get; set; }
    public string? BiosVersion { get; set; }
    public string? BoardManufacturer { get; set; }
    public string? BoardProduct { get; set; }
}

public sealed class RigGpu
{
    public required string Name { get; set; }
    public string? DriverVersion { get; set; }
}

public sealed class RigDrive
{
    public required string Letter { get; set; }
    public string? Label { get; set; }
    public string? FileSystem { get; set; }
    public bool Removable { get; set; }
    public long SizeBytes { get; set; }
    public long FreeBytes { get; set; }
    /// <summary>
    /// Nullable, so a drive may carry no disk number.
    /// </summary>
    public int? DiskNumber { get; set; }
}

public sealed class RigPhysicalDisk
{
    public int Number { get; set; }
    public string? Model { get; set; }
    public string? SerialNumber { get; set; }
    public string? MediaType { get; set; }
    public string? BusType { get; set; }
    public long SizeBytes { get; set; }
}
