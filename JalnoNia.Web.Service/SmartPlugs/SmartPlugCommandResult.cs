namespace JalnoNia.Web.Service.SmartPlugs;

/// <summary>The outcome of a command sent to a smart plug.</summary>
public sealed record SmartPlugCommandResult(bool Succeeded, string? Error)
{
    public static SmartPlugCommandResult Success { get; } = new(true, null);

    public static SmartPlugCommandResult Failure(string error) => new(false, error);
}

/// <summary>What a smart plug says about itself.</summary>
public sealed record SmartPlugDeviceInfo(string? Mac, string? Model, string? Firmware);

/// <summary>A smart plug's relay state and the power drawn through it (null when the plug does not measure it).</summary>
public sealed record SmartPlugPowerReading(bool Output, double? Watts);
