using System.Text.Json;
using JalnoNia._Bus.Model;
using JalnoNia.Web.Domain;

namespace JalnoNia.Web.Service.Games;

/// <summary>
/// Disk space helpers for games on a gaming rig's system drive, and reading the hardware report
/// the agents send so that every caller reads it the same way.
/// </summary>
public static class GameDiskSpace
{
    /// <summary>
    /// The L suffixes keep the arithmetic in long, because 50 GB would overflow int. A GB here is
    /// 1,073,741,824 bytes, so UnknownGameBytes is 53,687,091,200 and ReservedBytes is
    /// 107,374,182,400. ToGb(1,610,612,736) returns 1.5, and TotalBytes for three unknown games
    /// with UnknownGameBytes returns 150 GB.
    /// </summary>
    private const long BytesPerGb = 1024L * 1024L * 1024L;

    /// <summary>The assumption for a game whose size is unknown.</summary>
    public const long UnknownGameBytes = 50L * BytesPerGb;

    /// <summary>Free space a rig keeps on its C: drive at all times.</summary>
    public const long ReservedBytes = 100L * BytesPerGb;

    /// <summary>
    /// The system drive, or null when there is no report, it has no drives, or the system drive is
    /// not in it.
    /// </summary>
    public static RigDrive? SystemDrive(RigHardware? hardware) =>
        hardware?.Drives?.FirstOrDefault(drive => string.Equals(
            drive.Letter, hardware.SystemDrive, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The bytes a set of games takes, with <paramref name="unknownBytes"/> in place of any size
    /// that is not known.
    /// </summary>
    public static long TotalBytes(IEnumerable<Game> games, long unknownBytes) =>
        games.Sum(game => game.SizeBytes ?? unknownBytes);

    /// <summary>The report, read the way the agents and the UI write it.</summary>
    public static RigHardware? Deserialize(JsonDocument? hardwareReport) =>
        hardwareReport is null ? null : JsonSerializer.Deserialize<RigHardware>(hardwareReport);

    /// <summary>GB, one decimal, for messages.</summary>
    public static double ToGb(long bytes) => Math.Round(bytes / (double)BytesPerGb, 1);
}
