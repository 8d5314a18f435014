namespace JalnoNia.Web.Service.PhysicalDisplays;

/// <summary>
/// An operator action on a rig's physical displays.
/// </summary>
/// <param name="Description">Describes the action.</param>
/// <param name="DuringSession">Whether the action applies while the rig is in a session.</param>
public record PhysicalDisplayAction(string Description, bool DuringSession);
