using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;

namespace JalnoNia.Web.Service.SmartPlugs;

/// <summary>
/// A vendor's way of talking to its smart plugs through the broker.
/// </summary>
public interface ISmartPlugDriver
{
    SmartPlugVendor Vendor { get; }

    /// <summary>The broker binding key on which the plugs announce their presence.</summary>
    string PresenceBindingKey { get; }

    /// <summary>Topics every plug of the vendor may read besides its own.</summary>
    IReadOnlyList<string> SharedSubscriptions { get; }

    /// <summary>Reads a presence message: the plug's broker username and whether it is online.</summary>
    bool TryReadPresence(string routingKey, ReadOnlySpan<byte> body, out string username, out bool online);

    /// <summary>Switches the plug off and, after <paramref name="offFor"/>, on again.</summary>
    Task<SmartPlugCommandResult> PowerCycleAsync(SmartPlug plug, TimeSpan offFor, CancellationToken cancellationToken);

    /// <summary>The plug's identity, or null when it did not answer.</summary>
    Task<SmartPlugDeviceInfo?> GetDeviceInfoAsync(SmartPlug plug, CancellationToken cancellationToken);

    /// <summary>The codes of <see cref="SmartPlugConfigIssues"/> the plug's settings fail, or null when it did not answer.</summary>
    Task<IReadOnlyList<string>?> GetConfigIssuesAsync(SmartPlug plug, CancellationToken cancellationToken);

    /// <summary>The relay's state and the power drawn through it, or null when the plug did not answer in time.</summary>
    Task<SmartPlugPowerReading?> GetPowerAsync(SmartPlug plug, TimeSpan timeout, CancellationToken cancellationToken);
}
