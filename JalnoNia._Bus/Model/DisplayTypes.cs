namespace JalnoNia._Bus.Model;

/// <summary>
/// Everything the agent could learn about one display directly from the
/// OS, as opposed to what the server later decides about it (that's
/// <see cref="DisplayReportMessage"/>'s business, not this type's). One
/// entry per active desktop monitor on the rig.
/// </summary>
public sealed class RigDisplay
{
    /// <summary>The monitor's own PnP instance id (e.g.
    /// <c>DISPLAY\PHL0963\4&amp;...#{e6f07b5f-...}</c>) — stable per
    /// physical/software display across reports.
    /// This is NOT the GPU adapter's own id; see
    /// <see cref="AdapterInstanceId"/>.</summary>
    public required string InstanceId { get; set; }

    /// <summary>The GPU (or virtual display driver) driving this monitor,
    /// by PnP instance id. Null when the agent couldn't resolve the
    /// adapter for this monitor.</summary>
    public string? AdapterInstanceId { get; set; }
    public string? AdapterName { get; set; }

    public bool Physical { get; set; }
    /// <summary>
    /// Null means not known, and Classify then falls back to the inverse of Physical.
    /// </summary>
    public bool? Parsec { get; set; }
    public bool? Active { get; set; }

    /// <summary>The raw DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY value for
    /// this monitor's connection type. Null when DisplayConfig was
    /// unavailable or didn't find a matching path.
    /// See VideoOutputTechnology below for the human-readable form.</summary>
    public long? VideoOutputTechnology { get; set; }

    /// <summary>Human-readable EDID identification, parsed best-effort from
    /// the display's EDID blob. Null here means "not read" or "not in the
    /// EDID", never "definitely absent".</summary>
    public string? Manufacturer { get; set; }
    public string? ProductCode { get; set; }
    public string? SerialNumber { get; set; }
    public string? Model { get; set; }
    public int? YearOfManufacture { get; set; }
}

public enum DisplayKind
{
    Parsec,
    Virtual,
    Physical
}

public static class DisplayAdapter
{
    /// <summary>
    /// Only software adapters can be Parsec or Virtual. A null adapter id counts as Physical, so an
    /// unresolved adapter never classifies as software.
    /// </summary>
    public static DisplayKind Classify(RigDisplay display)
    {
        if (!IsSoftware(display.AdapterInstanceId))
        {
            return DisplayKind.Physical;
        }

        // An explicit Parsec flag wins. Example: an SWD adapter with Parsec null and Physical
        // false gives Parsec, and with Physical true gives Virtual.
        return (display.Parsec ?? !display.Physical)
            ? DisplayKind.Parsec
            : DisplayKind.Virtual;
    }

    /// <summary>
    /// The prefix check ignores case, and a null id is never software.
    /// </summary>
    public static bool IsSoftware(string? adapterInstanceId) =>
        adapterInstanceId is not null &&
        (adapterInstanceId.StartsWith("ROOT\\", StringComparison.OrdinalIgnoreCase) ||
         adapterInstanceId.StartsWith("SWD\\", StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// DisplayConfig video output technology values (WinGdi.h
/// DISPLAYCONFIG_VIDEO_OUTPUT_TECHNOLOGY).
/// </summary>
public static class VideoOutputTechnology
{
    /// <summary>
    /// 7 has no name here and falls through to the default, giving "code 7". 2147483648
    /// (0x80000000) is above int range, which is one reason the value is long.
    /// </summary>
    public static string Describe(long? value) => value switch
    {
        null => "unknown",
        -2 => "uninitialized",
        -1 => "other",
        0 => "VGA",
        1 => "S-Video",
        2 => "composite",
        3 => "component",
        4 => "DVI",
        5 => "HDMI",
        6 => "LVDS",
        8 => "D-JPN",
        9 => "SDI",
        10 => "DisplayPort",
        11 => "embedded DisplayPort",
        12 => "UDI",
        13 => "embedded UDI",
        14 => "SDTV dongle",
        15 => "Miracast",
        16 => "indirect wired (USB)",
        17 => "indirect virtual",
        18 => "DisplayPort over USB-C",
        2147483648 => "internal",
        _ => $"code {value.Value}",
    };
}
