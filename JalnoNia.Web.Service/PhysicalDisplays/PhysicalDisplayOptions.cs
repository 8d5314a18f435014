namespace JalnoNia.Web.Service.PhysicalDisplays;

/// <summary>
/// Settings for reacting to a display other than Parsec's on a gaming rig. Both default to off.
/// </summary>
public class PhysicalDisplayOptions
{
    /// <summary>
    /// Takes an Available rig out of the offer when a monitor or a virtual display that is not
    /// Parsec's is found, and restarts it once the display is gone.
    /// </summary>
    public bool DelistRigs { get; set; }

    /// <summary>
    /// Ends the gaming session when a physical monitor is found while one is in progress, then
    /// restarts the rig. Off, the session keeps running and only the record is kept. A virtual
    /// display never ends a session.
    /// </summary>
    public bool EndSessions { get; set; }
}
