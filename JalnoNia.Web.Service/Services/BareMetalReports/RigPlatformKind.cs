namespace JalnoNia.Web.Service.Services.BareMetalReports;

/// <summary>
/// What kind of machine a rig's hardware report shows, see <see cref="RigPlatform"/>.
/// </summary>
public enum RigPlatformKind
{
    /// <summary>
    /// This is the first member, so default values and unset fields read as UNKNOWN.
    /// </summary>
    UNKNOWN,
    PHYSICAL,
    VIRTUAL_MACHINE,
    NO_GRAPHICS_CARD
}
