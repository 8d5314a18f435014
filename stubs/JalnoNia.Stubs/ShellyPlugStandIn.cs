// Stand-in for a Shelly plug (Gen2+ RPC over MQTT) on the smart-plugs broker: it connects to the broker's MQTT
// plugin with its plug account, publishes `{prefix}/online` = true (retained; its last will says false), and answers
// the Shelly RPC calls on `{prefix}/rpc` from its own relay and settings: Switch.Set (toggle_after turns the relay
// back after that many seconds), Switch.GetStatus, Switch.GetConfig, MQTT.GetConfig, Shelly.GetDeviceInfo.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;

namespace JalnoNia.Stubs;

public sealed class ShellyPlugStandIn : IAsyncDisposable
{
    private readonly IMqttClient client = new MqttClientFactory().CreateMqttClient();
    private readonly MqttClientOptions options;
    private readonly string server;
    private readonly string username;
    private long toggleGeneration;

    /// <param name="server">The broker's MQTT address, host:port.</param>
    /// <param name="username">The plug account, <c>vhost:user</c>; the user is the topic prefix.</param>
    public ShellyPlugStandIn(string server, string username, string password, string mac)
    {
        this.server = server;
        this.username = username;
        Prefix = username.Split(':')[^1];
        Mac = mac.ToUpperInvariant();

        var (host, port) = (server.Split(':')[0], int.Parse(server.Split(':')[1]));
        options = new MqttClientOptionsBuilder()
            .WithTcpServer(host, port)
            .WithProtocolVersion(MqttProtocolVersion.V311)
            .WithClientId(Prefix)
            .WithCredentials(username, password)
            .WithCleanSession()
            .WithWillTopic(Prefix + "/online")
            .WithWillPayload("false")
            .WithWillRetain()
            .WithWillQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
            .Build();
        client.ApplicationMessageReceivedAsync += OnMessageAsync;
    }

    public string Prefix { get; }
    public string Mac { get; }

    /// <summary>The relay: on powers the machine.</summary>
    public bool Output { get; private set; } = true;

    /// <summary>What the relay does when power comes back (Switch.GetConfig initial_state): on, off or restore_last.</summary>
    public string InitialState { get; set; } = "off";

    /// <summary>MQTT control (MQTT.GetConfig enable_control).</summary>
    public bool MqttControl { get; set; }

    /// <summary>What the machine behind the plug draws while the relay is on.</summary>
    public double LoadWatts { get; set; } = 120;

    /// <summary>How many times the relay came back on after a timed switch-off.</summary>
    public int PowerCycles { get; private set; }

    /// <summary>The RPC methods called, in order.</summary>
    public ConcurrentQueue<string> Calls { get; } = new();

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await client.ConnectAsync(options, cancellationToken);
        await client.SubscribeAsync(new MqttClientSubscribeOptionsBuilder()
            .WithTopicFilter(Prefix + "/rpc", MqttQualityOfServiceLevel.AtLeastOnce)
            .WithTopicFilter("shellies/command", MqttQualityOfServiceLevel.AtLeastOnce)
            .Build(), cancellationToken);
        await PublishAsync(Prefix + "/online", "true", retain: true);
    }

    /// <summary>The plug loses its power: the connection drops without a goodbye, so the broker sends the last will.</summary>
    public void PowerLoss() => client.Dispose();

    /// <summary>Someone presses the plug's button.</summary>
    public void Press() => Output = !Output;

    public async ValueTask DisposeAsync()
    {
        if (client.IsConnected)
            await client.DisconnectAsync();
        client.Dispose();
    }

    private async Task OnMessageAsync(MqttApplicationMessageReceivedEventArgs e)
    {
        if (e.ApplicationMessage.Topic != Prefix + "/rpc")
            return;

        JsonNode request;
        try
        {
            request = JsonNode.Parse(e.ApplicationMessage.ConvertPayloadToString())!;
        }
        catch (JsonException)
        {
            return;
        }

        var id = request["id"]?.GetValue<long>() ?? 0;
        var source = request["src"]?.GetValue<string>();
        var method = request["method"]?.GetValue<string>() ?? string.Empty;
        if (source is null)
            return;
        Calls.Enqueue(method);

        var answer = new JsonObject { ["id"] = id, ["src"] = Prefix, ["dst"] = source };
        var (result, error) = Handle(method, request["params"] as JsonObject);
        if (error is not null)
            answer["error"] = new JsonObject { ["code"] = error.Value.Code, ["message"] = error.Value.Message };
        else
            answer["result"] = result;

        await PublishAsync(source + "/rpc", answer.ToJsonString(), retain: false);
    }

    private (JsonNode? Result, (int Code, string Message)? Error) Handle(string method, JsonObject? parameters)
    {
        if (method.StartsWith("Switch.", StringComparison.Ordinal) && (parameters?["id"]?.GetValue<int>() ?? -1) != 0)
            return (null, (-103, $"Argument 'id', value {parameters?["id"]} not found!"));

        switch (method)
        {
            case "Switch.Set":
                if (parameters!["on"] is not JsonValue onValue || !onValue.TryGetValue<bool>(out var on))
                    return (null, (-103, "Missing required argument 'on'!"));
                var wasOn = Output;
                Output = on;
                var generation = Interlocked.Increment(ref toggleGeneration);
                if (parameters["toggle_after"]?.GetValue<double>() is { } seconds)
                    _ = ToggleAfterAsync(generation, !on, TimeSpan.FromSeconds(seconds));
                return (new JsonObject { ["was_on"] = wasOn }, null);

            case "Switch.GetStatus":
                return (new JsonObject
                {
                    ["id"] = 0, ["source"] = "init", ["output"] = Output,
                    ["apower"] = Output ? LoadWatts : 0.0, ["voltage"] = 230.0,
                    ["current"] = Output ? Math.Round(LoadWatts / 230.0, 3) : 0.0
                }, null);

            case "Switch.GetConfig":
                return (new JsonObject
                {
                    ["id"] = 0, ["name"] = null, ["initial_state"] = InitialState,
                    ["auto_on"] = false, ["auto_off"] = false, ["power_limit"] = 2500
                }, null);

            case "MQTT.GetConfig":
                return (new JsonObject
                {
                    ["enable"] = true, ["server"] = server, ["client_id"] = Prefix, ["user"] = username,
                    ["topic_prefix"] = Prefix, ["rpc_ntf"] = true, ["status_ntf"] = false,
                    ["enable_rpc"] = true, ["enable_control"] = MqttControl
                }, null);

            case "Shelly.GetDeviceInfo":
                return (new JsonObject
                {
                    ["id"] = "shellyplugsg3-" + Mac.ToLowerInvariant(), ["mac"] = Mac, ["model"] = "S3PL-00112EU",
                    ["gen"] = 3, ["ver"] = "1.4.4", ["app"] = "PlugSG3", ["auth_en"] = false
                }, null);

            default:
                return (null, (404, $"No handler for {method}"));
        }
    }

    /// <summary>Turns the relay to <paramref name="on"/> after the delay, unless another switch came in between.</summary>
    private async Task ToggleAfterAsync(long generation, bool on, TimeSpan after)
    {
        await Task.Delay(after);
        if (Interlocked.Read(ref toggleGeneration) != generation)
            return;
        Output = on;
        if (on)
            PowerCycles++;
    }

    private Task PublishAsync(string topic, string payload, bool retain) =>
        client.PublishAsync(new MqttApplicationMessageBuilder()
            .WithTopic(topic)
            .WithPayload(Encoding.UTF8.GetBytes(payload))
            .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
            .WithRetainFlag(retain)
            .Build());
}
