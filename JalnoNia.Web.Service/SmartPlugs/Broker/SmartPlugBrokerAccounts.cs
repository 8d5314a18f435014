using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using JalnoNia.Web.Domain;
using JalnoNia.Web.Infrastructure;
using JalnoNia.Web.Infrastructure.Repositories;
using Microsoft.Extensions.Options;
using RabbitMQ.Client;
using Constants = JalnoNia._Common.Constants.Constants;

namespace JalnoNia.Web.Service.SmartPlugs.Broker;

/// <summary>
/// The plugs' accounts on the broker, kept through its management HTTP API: one user per plug in the smart-plugs
/// virtual host, which may publish and read only under its own topic prefix and read the driver's shared topics.
/// </summary>
public class SmartPlugBrokerAccounts(
    IHttpClientFactory httpClientFactory,
    IOptions<SmartPlugBrokerOptions> options,
    ISmartPlugDriver driver,
    IUnitOfWork unitOfWork,
    ILogger<SmartPlugBrokerAccounts> logger)
{
    /// <summary>The queues the broker's MQTT plugin declares for a client's subscriptions, and the topic exchange.</summary>
    private const string MqttResources = "^mqtt-subscription-.*|^amq\\.topic$";

    private static readonly string Vhost = Uri.EscapeDataString(Constants.SmartPlug.BrokerVhost);

    /// <summary>Creates the smart-plugs virtual host and gives the server's own user all rights in it.</summary>
    public async Task EnsureBrokerAsync(CancellationToken cancellationToken)
    {
        using var client = Client(out var admin);
        await PutAsync(client, $"api/vhosts/{Vhost}", new { description = "Smart plugs" }, cancellationToken);
        await PutAsync(client, $"api/permissions/{Vhost}/{Uri.EscapeDataString(admin)}",
            new { configure = ".*", write = ".*", read = ".*" }, cancellationToken);
    }

    /// <summary>Creates or updates the plug's broker user with its password and rights.</summary>
    public async Task EnsureAccountAsync(SmartPlug plug, CancellationToken cancellationToken)
    {
        var username = SmartPlugAccount.Username(plug.GamingPCId);
        var user = Uri.EscapeDataString(username);
        var own = "^" + Regex.Escape(username) + "\\.";
        var shared = string.Concat(driver.SharedSubscriptions.Select(topic => "|^" + Regex.Escape(topic) + "$"));

        using var client = Client(out _);
        await PutAsync(client, $"api/users/{user}", new { password = plug.MqttPassword, tags = "" }, cancellationToken);
        await PutAsync(client, $"api/permissions/{Vhost}/{user}",
            new { configure = MqttResources, write = MqttResources, read = MqttResources }, cancellationToken);
        await PutAsync(client, $"api/topic-permissions/{Vhost}/{user}",
            new { exchange = "amq.topic", write = own, read = own + shared }, cancellationToken);
    }

    /// <summary>Removes the plug's broker user; one that is not there is no error.</summary>
    public async Task DeleteAccountAsync(string gamingPCId, CancellationToken cancellationToken)
    {
        using var client = Client(out _);
        using var response = await client.DeleteAsync($"api/users/{Uri.EscapeDataString(SmartPlugAccount.Username(gamingPCId))}",
            cancellationToken);
        if (response.StatusCode != HttpStatusCode.NotFound)
            response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Brings the broker's users in line with the plugs in the database: the plug of a deleted gaming PC loses its
    /// user, every other plug that has a password gets its user and rights back as they should be.
    /// </summary>
    public async Task SyncAsync(CancellationToken cancellationToken)
    {
        var plugs = await unitOfWork.GetRepository<SmartPlugRepository>().GetPlugsWithMachinesAsync(cancellationToken);
        foreach (var plug in plugs)
        {
            if (plug.GamingPC.IsDeleted)
                await DeleteAccountAsync(plug.GamingPCId, cancellationToken);
            else if (!string.IsNullOrEmpty(plug.MqttPassword))
                await EnsureAccountAsync(plug, cancellationToken);
        }

        logger.LogInformation("Smart plug broker accounts synchronised for {Count} plugs", plugs.Count);
    }

    /// <summary>The usernames of the clients connected to the smart-plugs virtual host now.</summary>
    public async Task<HashSet<string>> GetConnectedUsernamesAsync(CancellationToken cancellationToken)
    {
        using var client = Client(out _);
        var connections = await client.GetFromJsonAsync<JsonElement>($"api/vhosts/{Vhost}/connections", cancellationToken);
        return connections.EnumerateArray()
            .Select(connection => connection.TryGetProperty("user", out var user) ? user.GetString() : null)
            .OfType<string>()
            .ToHashSet();
    }

    /// <summary>A client for the management API, signed in with the credentials of the server's AMQP address.</summary>
    private HttpClient Client(out string username)
    {
        var amqp = new ConnectionFactory { Uri = new Uri(options.Value.AmqpUri) };
        username = amqp.UserName;

        var client = httpClientFactory.CreateClient(nameof(SmartPlugBrokerAccounts));
        client.BaseAddress = new Uri(options.Value.ManagementUrl.TrimEnd('/') + "/");
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(amqp.UserName + ":" + amqp.Password)));
        return client;
    }

    private static async Task PutAsync(HttpClient client, string path, object body, CancellationToken cancellationToken)
    {
        using var response = await client.PutAsJsonAsync(path, body, cancellationToken);
        response.EnsureSuccessStatusCode();
    }
}
