namespace JalnoNia._Common.Dto;

/// <summary>
/// Keys for the maintenance command parameters a power-off verification travels on,
/// so that another Hoster's agent, which has no reference to this project, reads
/// exactly the names the sender wrote.
/// </summary>
public static class SmartPlugMaintenanceParams
{
    /// <summary>
    /// JSON-serialised <c>SmartPlugVerification[]</c>: which plugs the command should
    /// verify and where each one stood before the turn-off. Absent when there is
    /// nothing to verify, so an agent that predates this never sees one.
    /// </summary>
    public const string Verify = "SmartPlugVerify";
}
