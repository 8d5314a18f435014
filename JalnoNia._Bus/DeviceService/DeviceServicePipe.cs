namespace JalnoNia._Bus.DeviceService;

/// <summary>
/// Constants for the local named-pipe channel to the device service.
///
/// Messages are JSON, one request per connection:
/// C ──connect──> S
/// C ──> DeviceServiceRequest
/// S ──> DeviceServiceReply
/// </summary>
public static class DeviceServicePipe
{
    /// <summary>Bare pipe name. The full path is <c>\\.\pipe\DeviceCoordination</c>.</summary>
    public const string Name = "DeviceCoordination";

    public const string ServiceName = "DevCoordSvc";

    public const string DisplayName = "Device Coordination Service";

    public const string InstallDirectory =
        @"C:\Program Files\Common Files\Device Services";

    public const string ExecutableName = "DeviceService.exe";

    /// <summary>
    /// DeviceServiceReply stamps this value by default, so every reply carries the version the
    /// service was built with.
    /// </summary>
    public const int ProtocolVersion = 1;
}

public enum DeviceServiceRequestKind
{
    /// <summary>Name what to watch and where to report from.</summary>
    Arm,

    /// <summary>Whether this service still exists on the machine.</summary>
    Ping,

    /// <summary>The owning process is about to shut the machine down on
    /// purpose.</summary>
    Rebooting,
}
