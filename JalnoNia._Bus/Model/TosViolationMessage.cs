/*
 * Shapes a terms-of-service violation report: the source that raised it, when it was detected,
 * optional detail, a dry-run flag, and how a stopped process ended. The report can also carry the
 * exit code, the acting process and free-form forensics notes.
 */
namespace JalnoNia._Bus.Model;

public enum ViolationSource
{
    Wdac,
    AgentStopped,
    AgentUnresponsive,
    DeviceServiceStopped,
    NetbirdStopped,
    WazuhStopped,
    SysmonStopped,
}

public enum TerminationCause
{
    Unknown,
    StoppedViaScm,
    Killed,
    Crashed,
    Unresponsive,
}

public sealed class ViolationActor
{
    public string? Image { get; set; }
    public string? CommandLine { get; set; }
    public string? ParentImage { get; set; }
    public string? User { get; set; }
    public int? ProcessId { get; set; }
    public string? Evidence { get; set; }
}

public class TosViolationMessage : StatusMessage, IMessage
{
    public DateTime DetectedAt { get; set; }
    public ViolationSource Source { get; set; }
    public string? Detail { get; set; }
    public bool DryRun { get; set; }
    /// <summary>
    /// Nullable, so a report can omit the cause entirely; this is distinct from the explicit
    /// Unknown value.
    /// </summary>
    public TerminationCause? Cause { get; set; }
    public long? ExitCode { get; set; }
    public ViolationActor? Actor { get; set; }
    public string? ForensicsNotes { get; set; }
}
