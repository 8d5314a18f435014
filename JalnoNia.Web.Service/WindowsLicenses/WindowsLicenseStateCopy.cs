namespace JalnoNia.Web.Service.WindowsLicenses;

/// <summary>
/// How a rig's Windows evaluation looks to the management plane.
/// </summary>
public enum WindowsLicenseState
{
    /// <summary>No telemetry on record.</summary>
    Unknown,
    /// <summary>Not an evaluation licence.</summary>
    NotEvaluation,
    /// <summary>The evaluation grace period is over.</summary>
    Expired,
    /// <summary>The evaluation is due for a rearm.</summary>
    RearmDue,
    /// <summary>The evaluation is still valid.</summary>
    Valid
}
