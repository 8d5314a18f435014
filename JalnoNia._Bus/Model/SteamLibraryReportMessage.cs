/*
 * Lists a rig's Steam apps: id, optional name, size on disk in bytes, and whether each app is
 * fully installed.
 */
namespace JalnoNia._Bus.Model;

public class SteamLibraryReportMessage: StatusMessage, IMessage
{
    public List<RigSteamApp> Apps { get; set; } = new();
}

public sealed class RigSteamApp
{
    public required string AppId { get; set; }
    public string? Name { get; set; }
    public long SizeOnDiskBytes { get; set; }
    public bool FullyInstalled { get; set; }
}
