namespace JalnoNia._Bus.Model;

/// <summary>
/// Published after the smart plug service completes a setup operation.
/// Enables the UI to show success or failure without polling.
/// </summary>
public class SmartPlugSetupStatusMessage : StatusMessage, IMessage
{
    /// <summary>True if the plug was successfully discovered and configured.</summary>
    public bool   Succeeded    { get; set; }

    /// <summary>True if no device was found at the target address.</summary>
    public bool   NotFound     { get; set; }

    /// <summary>The plug address that was targeted (for display purposes).</summary>
    public string PlugAddress  { get; set; }

    /// <summary>Human-readable description of the outcome (success or failure reason).</summary>
    public string Detail       { get; set; }
}
