namespace JalnoNia.Web.Service.Commands;

/// <summary>
/// What detected a terms-of-service violation on a rig.
/// </summary>
public enum ViolationDetector
{
    Wdac,
    Wazuh,
    /// <summary>
    /// The last two mark a monitoring service going down rather than a detected action.
    /// </summary>
    AgentServiceStopped,
    WazuhStopped
}
