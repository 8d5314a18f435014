/*
 * Agent result carrying a host system report: whether Hyper-V is enabled, drives, GPUs, RAM, CPU
 * entries and a Windows section. Every nested object and array defaults to an empty instance
 * rather than null, so a report that lacks sections can still be walked without null checks.
 */
namespace JalnoNia._Common.CommandResults.System_Report
{
    public class SystemReportAgentCommandResult : AgentCommandResult
    {
        public SystemReportData SystemReportData { get; set; } = new SystemReportData();
    }

    public class SystemReportData
    {
        public HypervInfo Hyperv { get; set; } = new HypervInfo();
        public StorageInfo[] Storage { get; set; } = [];
        public Gpu[] Gpus { get; set; } = [];
        public WindowsInfo Windows { get; set; } = new WindowsInfo();
        public RamInfo Ram { get; set; } = new RamInfo();
        public CpuInfo[] Cpu { get; set; } = [];
    }

    public class HypervInfo
    {
        public bool Enabled { get; set; }
    }

    public class StorageInfo
    {
        /// <summary>
        /// Size and SizeRemaining share one unit, so their difference is the used space.
        /// </summary>
        public long Size { get; set; }
        public long SizeRemaining { get; set; }
        public string DriveLetter { get; set; } = string.Empty;
    }
    public class Gpu
    {
        public string InstanceId { get; set; } = string.Empty;
        public string LocationPath { get; set; } = string.Empty;
    }

    public class RamInfo
    {
        /// <summary>
        /// Doubles, so a fractional figure such as 15.9 survives.
        /// </summary>
        public double TotalGB { get; set; }
        public double AvailableGB { get; set; }
    }

    /// <summary>
    /// This class has no members, so it serializes as an empty JSON object.
    /// </summary>
    public class WindowsInfo
    {
    }

    public class CpuInfo
    {
    }
}
