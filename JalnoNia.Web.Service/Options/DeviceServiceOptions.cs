using JalnoNia._Common.Dto;

namespace JalnoNia.Web.Service.Options;

/// <summary>
/// Per-PC settings for the device service.
/// </summary>
public class DeviceServiceOptions
{
    /// <summary>
    /// DryRun is the default when the setting is absent.
    /// </summary>
    public DeviceServiceMode Mode { get; set; } = DeviceServiceMode.DryRun;

    public bool Required { get; set; }

    public bool CriticalProcess { get; set; }
}
