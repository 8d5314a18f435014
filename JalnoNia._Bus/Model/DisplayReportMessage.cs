namespace JalnoNia._Bus.Model;

public enum DisplayReportTrigger
{
    Startup,
    DeviceChange,
    Poll
}

public sealed class DisplayDeviceEvent
{
    public DateTime At { get; set; }
    public bool Arrival { get; set; }
    public string? DeviceInterface { get; set; }
}

public class DisplayReportMessage : StatusMessage, IMessage
{
    /// <summary>
    /// DateTime.MinValue if never set.
    /// </summary>
    public DateTime DetectedAt { get; set; }
    public DisplayReportTrigger Trigger { get; set; }
    /// <summary>
    /// Both lists start empty, so an omitted list reads as empty rather than null.
    /// </summary>
    public List<DisplayDeviceEvent> DeviceEvents { get; set; } = new();
    public List<RigDisplay> Displays { get; set; } = new();

    /// <summary>The agent's own physical-display ledger (max-ever monitor
    /// count) from before this transition, used here to spot adapter swaps.
    /// Null on the very first report an agent sends.</summary>
    public int? PreviousPhysicalCount { get; set; }

    /// <summary>Whether a physical monitor has ever been seen this boot.</summary>
    public bool PhysicalSeenSinceBoot { get; set; }
}
