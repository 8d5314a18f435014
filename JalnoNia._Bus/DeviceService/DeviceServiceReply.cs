/*
 * Pipe reply: a success flag, optional error text, and a protocol version that defaults to the
 * current one.
 */
namespace JalnoNia._Bus.DeviceService;

public sealed class DeviceServiceReply
{
    public int ProtocolVersion { get; set; } = DeviceServicePipe.ProtocolVersion;
    public bool Ok { get; set; }
    public string? Error { get; set; }
}
