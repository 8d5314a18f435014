/*
 * Maps smart-plug operations onto Shelly JSON-RPC calls made through the shared ShellyRpcClient,
 * and reads plug presence from messages whose routing key ends in ".online". Each call addresses
 * the plug by the account username built from the plug's GamingPCId. The device-info,
 * configuration and power-cycle calls wait up to the shared delivery retry interval, while
 * GetPowerAsync uses the caller's timeout.
 */
using JalnoNia.Web.Domain;
using JalnoNia.Web.Domain.Enums;
using JalnoNia._Common.Constants;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using Constants = JalnoNia._Common.Constants.Constants;

namespace JalnoNia.Web.Service.SmartPlugs.Vendors.Shelly;

/// <summary>
/// Talks to Shelly plugs over MQTT, following
/// <see href="https://shelly-api-docs.shelly.cloud/integrator/#/plug-s-gen3/0-shelly"/>: every command is a JSON-RPC
/// call sent through <see cref="ShellyRpcClient"/>, and <c>{user}/online</c> carries the plug's presence as
/// <c>true</c> or <c>false</c>.
/// </summary>
public class ShellyMqttDriver : ISmartPlugDriver
{
    /// <summary>
    /// Separates the username from the presence routing key, so "abc.online" yields the user "abc".
    /// </summary>
    private const string PresenceSuffix = ".online";

    private ShellyRpcClient broker;

    public ShellyMqttDriver(ShellyRpcClient rpc)
    {
        broker = rpc;
        SharedSubscriptions = [ "shellies.command" ];
    }

    public SmartPlugVendor Vendor => SmartPlugVendor.SHELLY;

    /// <inheritdoc/>
    public string PresenceBindingKey => "*" + PresenceSuffix;

    /// <inheritdoc/>
    public IReadOnlyList<string> SharedSubscriptions { get; }

    /// <inheritdoc/>
    public bool TryReadPresence(string routingKey, ReadOnlySpan<byte> body, out string username, out bool online)
    {
        // A key without the suffix leaves username empty, which makes the method return false.
        username = routingKey.EndsWith(PresenceSuffix, StringComparison.Ordinal)
            ? routingKey[..^PresenceSuffix.Length]
            : string.Empty;
        var payload = Encoding.UTF8.GetString(body).Trim();
        online = payload == "true";
        // Only a trimmed payload of exactly "true" or "false" counts, so " true\n" is accepted and
        // "1" is not; online is false whenever the payload is not "true".
        return username.Length > 0 && (online || payload == "false");
    }

    public async Task<SmartPlugCommandResult> PowerCycleAsync(SmartPlug plug, TimeSpan offFor, CancellationToken cancellationToken)
    {
        // Turns switch 0 off and sets toggle_after to whole seconds of offFor, truncated, so 4.9 s
        // becomes 4.
        var response = await broker.CallAsync(
            SmartPlugAccount.Username(plug.GamingPCId), "Switch.Set",
            new { id = 0, on = false, toggle_after = (int)offFor.TotalSeconds },
            Constants.SmartPlug.DeliveryRetryInterval, cancellationToken);
        // Any error text, whether from the broker, a timeout or the plug, becomes a failure; a
        // reply without a result still counts as success.
        return response.Error is null ? SmartPlugCommandResult.Success : SmartPlugCommandResult.Failure(response.Error);
    }

    public async Task<SmartPlugDeviceInfo?> GetDeviceInfoAsync(SmartPlug plug, CancellationToken cancellationToken)
    {
        var response = await broker.CallAsync(
            SmartPlugAccount.Username(plug.GamingPCId), "Shelly.GetDeviceInfo", parameters: null,
            Constants.SmartPlug.DeliveryRetryInterval, cancellationToken);
        // A failed call, a timeout or a result that is not a JSON object all give null.
        if (response.Result is not { ValueKind: JsonValueKind.Object } info)
            return null;
        // The MAC is lowercased; a missing or non-string field becomes null rather than failing.
        return new SmartPlugDeviceInfo(Read(info, "mac")?.ToLowerInvariant(), Read(info, "model"), Read(info, "ver"));
    }

    /// <summary>
    /// Asks the plug for the configuration of switch 0 (it must come back on after a power cut) and for its MQTT
    /// configuration (MQTT control must be off), and lists the settings that differ. Null when the plug did not answer.
    /// </summary>
    public async Task<IReadOnlyList<string>?> GetConfigIssuesAsync(SmartPlug plug, CancellationToken cancellationToken)
    {
        var username = SmartPlugAccount.Username(plug.GamingPCId);
        var timeout = Constants.SmartPlug.DeliveryRetryInterval;

        // Switch config is asked first; if it fails, MQTT config is never requested, and null
        // means "no answer" as opposed to an empty list.
        if ((await broker.CallAsync(username, "Switch.GetConfig", new { id = 0 }, timeout, cancellationToken)).Result
            is not { ValueKind: JsonValueKind.Object } switchConfig)
            return null;

        if ((await broker.CallAsync(username, "MQTT.GetConfig", null, timeout, cancellationToken)).Result
            is not { ValueKind: JsonValueKind.Object } mqtt)
            return null;

        var issues = new List<string>();
        // A missing or non-string initial_state also counts as an issue.
        if (Read(switchConfig, "initial_state") != "on")
            issues.Add("POWER_ON_STATE");
        // Only an explicit JSON true flags MQTT control; a missing or false value is no issue.
        if (mqtt.TryGetProperty("enable_control", out var enableControl) && enableControl.ValueKind == JsonValueKind.True)
            issues.Add("MQTT_CONTROL");
        return issues;
    }

    public async Task<SmartPlugPowerReading?> GetPowerAsync(SmartPlug plug, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var response = await broker.CallAsync(
            SmartPlugAccount.Username(plug.GamingPCId), "Switch.GetStatus", new { id = 0 }, timeout, cancellationToken);
        if (response.Result is not { ValueKind: JsonValueKind.Object } status
            || !status.TryGetProperty("output", out var output))
            return null;
        // The switch state must be a JSON boolean, otherwise the reading is discarded.
        if (output.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return null;

        // Power is optional: when apower is absent or not a number the reading keeps the switch
        // state with null watts.
        var online = status.TryGetProperty("apower", out var apower) && apower.TryGetDouble(out var watts)
            ? (double?)watts
            : null;
        return new SmartPlugPowerReading(output.GetBoolean(), online);
    }

    /// <summary>
    /// Yields a value only for string properties; numbers, null or missing names give null.
    /// </summary>
    private static string? Read(JsonElement info, string property)
        => info.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
