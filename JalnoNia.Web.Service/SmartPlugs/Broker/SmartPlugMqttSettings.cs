namespace JalnoNia.Web.Service.SmartPlugs.Broker;

/// <summary>
/// What a plug needs to connect to the broker: its MQTT server (host:port), username (with the smart-plugs virtual
/// host in front, <c>vhost:user</c>, as the broker's MQTT plugin reads it) and password.
/// </summary>
public sealed record SmartPlugMqttSettings(string Server, string Username, string Password);
