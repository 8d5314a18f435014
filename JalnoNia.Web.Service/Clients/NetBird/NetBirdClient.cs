using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalnoNia._Common.Exceptions;
using JalnoNia._Common.Options;
using JalnoNia.Web.Service.Clients.NetBird.Models;
using Microsoft.Extensions.Options;
using NetBirdApi = JalnoNia._Common.Constants.Constants.NetBird;

namespace JalnoNia.Web.Service.Clients.NetBird;

/// <summary>
/// NetBird's management REST API (groups, setup keys, policies, peers), as a typed HttpClient (AddNetBirdClient).
/// Every non-2xx answer throws a <see cref="NetBirdApiException"/> with the status code.
/// </summary>
public class NetBirdClient
{
    /// <summary>
    /// Snake-case names match the API's field names, and the web defaults make reading
    /// case-insensitive. Null members are left out of request bodies, so an unset optional field is
    /// omitted rather than sent as null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly HttpClient _httpClient;

    public NetBirdClient(HttpClient httpClient, IOptions<NetBirdOptions> options)
    {
        _httpClient = httpClient;
        // The trailing slash is trimmed so the suffix is never doubled. A base address with or
        // without a final '/' gives the same URI.
        _httpClient.BaseAddress = new Uri(options.Value.BaseAddress.TrimEnd('/') + NetBirdApi.ApiPathSuffix);
        _httpClient.Timeout = TimeSpan.FromSeconds(NetBirdApi.HttpTimeoutSeconds);
        // Set once on the typed client's HttpClient, so every request carries the token.
        _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Token", options.Value.Token);
    }

    /// <summary>The group, or null when NetBird doesn't know it (404).</summary>
    public async Task<NetBirdGroup?> GetGroupAsync(string groupId, CancellationToken cancellationToken)
    {
        try
        {
            return await SendAsync<NetBirdGroup>(HttpMethod.Get, NetBirdApi.Groups.ByIdPath(groupId), null, cancellationToken);
        }
        catch (NetBirdApiException ex) when (ex.StatusCode == (int)HttpStatusCode.NotFound)
        {
            // Only a 404 becomes null; every other failure still throws.
            return null;
        }
    }

    public Task<NetBirdGroup> CreateGroupAsync(string name, IEnumerable<string>? peers, CancellationToken cancellationToken) =>
        SendAsync<NetBirdGroup>(HttpMethod.Post, NetBirdApi.Groups.BasePath,
            new { name, peers = peers ?? [] }, cancellationToken);

    public Task DeleteGroupAsync(string groupId, CancellationToken cancellationToken) =>
        SendAsync<object>(HttpMethod.Delete, NetBirdApi.Groups.ByIdPath(groupId), null, cancellationToken);

    public Task<NetBirdSetupKey> CreateSetupKeyAsync(string name, IEnumerable<string> autoGroups, string type,
        int expiresIn, int usageLimit, bool ephemeral, CancellationToken cancellationToken) =>
        SendAsync<NetBirdSetupKey>(HttpMethod.Post, NetBirdApi.SetupKeys.BasePath, new
        {
            name,
            type,
            expires_in = expiresIn,
            auto_groups = autoGroups,
            usage_limit = usageLimit,
            ephemeral
        }, cancellationToken);

    public Task DeleteSetupKeyAsync(string setupKeyId, CancellationToken cancellationToken) =>
        SendAsync<object>(HttpMethod.Delete, NetBirdApi.SetupKeys.ByIdPath(setupKeyId), null, cancellationToken);

    /// <summary>Creates the policy; a rule without a protocol allows all protocols.</summary>
    public Task<NetBirdPolicy> CreatePolicyAsync(NetBirdPolicyCreateRequest request, CancellationToken cancellationToken) =>
        SendAsync<NetBirdPolicy>(HttpMethod.Post, NetBirdApi.Policies.BasePath, new
        {
            name = request.Name,
            enabled = request.Enabled,
            rules = request.Rules.Select(rule => new
            {
                name = rule.Name,
                enabled = true,
                action = NetBirdApi.Policies.DefaultAction,
                protocol = rule.Protocol ?? NetBirdApi.Policies.DefaultProtocol,
                bidirectional = rule.Bidirectional,
                sources = rule.Sources,
                destinations = rule.Destinations
            })
        }, cancellationToken);

    public Task DeletePolicyAsync(string policyId, CancellationToken cancellationToken) =>
        SendAsync<object>(HttpMethod.Delete, NetBirdApi.Policies.ByIdPath(policyId), null, cancellationToken);

    public Task<List<NetBirdPeer>> ListPeersAsync(CancellationToken cancellationToken) =>
        SendAsync<List<NetBirdPeer>>(HttpMethod.Get, NetBirdApi.Peers.BasePath, null, cancellationToken);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body != null)
        {
            request.Content = JsonContent.Create(body, options: Json);
        }

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // The body is read before the status check so that a failure's response text goes into the
        // exception.
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new NetBirdApiException((int)response.StatusCode,
                $"NetBird {method} {path} answered {(int)response.StatusCode}.", content);
        }

        // Calls typed as object, and any empty or whitespace body, return default (null), even
        // when the declared result type is non-nullable.
        return typeof(T) == typeof(object) || string.IsNullOrWhiteSpace(content)
            ? default!
            : JsonSerializer.Deserialize<T>(content, Json)!;
    }
}
