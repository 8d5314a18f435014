// Stand-in for NetBird's management REST API (https://docs.netbird.io/api): groups, setup keys, policies and peers,
// kept in memory, each call checked against the personal access token ("Authorization: Token ..."). Peers join the
// way a NetBird client does, by logging in with a setup key (EnrollPeer): they get the key's auto groups, an address
// in 100.64.0.0/10 and the public address they came from. Started by the tests on a free 127.0.0.1 port.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Stubs;

public sealed class NetBirdStandIn : IAsyncDisposable
{
    public record Group(string Id, string Name);
    public record SetupKey(string Id, string Key, string Name, string Type, DateTime? Expires, string[] AutoGroups, int UsageLimit, bool Ephemeral)
    {
        public int UsedTimes { get; set; }
    }
    public record Rule(string Name, bool Enabled, string Action, string Protocol, bool Bidirectional, string[] Sources, string[] Destinations);
    public record Policy(string Id, string Name, bool Enabled, Rule[] Rules);
    public record Peer(string Id, string Name, string Ip, string ConnectionIp, bool Ephemeral, DateTime LastSeen)
    {
        public List<string> Groups { get; } = [];
        /// <summary>
        /// Nothing in this stub's API changes Connected or LastSeen after enrollment, so a peer
        /// stays connected with its enroll time as last_seen; in NetBird both follow the client's
        /// contact with the management service.
        /// </summary>
        public bool Connected { get; set; } = true;
    }

    private record GroupRequest(string? Name, string[]? Peers);
    private record SetupKeyRequest(string? Name, string? Type, int ExpiresIn, string[]? AutoGroups, int UsageLimit, bool Ephemeral);
    private record RuleRequest(string? Name, bool Enabled, string? Action, string? Protocol, bool Bidirectional, string[]? Sources, string[]? Destinations);
    /// <summary>
    /// RuleRequest has no ports field, so ports sent with a tcp or udp rule are dropped and never
    /// returned; NetBird keeps a rule's ports.
    /// </summary>
    private record PolicyRequest(string? Name, bool Enabled, RuleRequest[]? Rules);

    private readonly object gate = new();
    private readonly Dictionary<string, Group> groups = [];
    private readonly Dictionary<string, SetupKey> setupKeys = [];
    private readonly Dictionary<string, Policy> policies = [];
    private readonly Dictionary<string, Peer> peers = [];
    private readonly string token;
    private WebApplication app = null!;
    private int nextPeerAddress = 1;

    private NetBirdStandIn(string token)
    {
        this.token = token;
        AllGroupId = CreateGroup("All");
    }

    /// <summary>The base address (without /api).</summary>
    public string BaseAddress { get; private set; } = string.Empty;

    /// <summary>NetBird's built-in group every peer is in.</summary>
    public string AllGroupId { get; }

    public static async Task<NetBirdStandIn> StartAsync(string token)
    {
        var standIn = new NetBirdStandIn(token);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        standIn.app = builder.Build();
        standIn.Map(standIn.app);
        await standIn.app.StartAsync();
        standIn.BaseAddress = standIn.app.Urls.First();
        return standIn;
    }

    public ValueTask DisposeAsync() => app.DisposeAsync();

    /// <summary>A group made by the network's admin (as in NetBird's dashboard).</summary>
    public string CreateGroup(string name)
    {
        lock (gate)
        {
            var group = new Group(NewId(), name);
            groups[group.Id] = group;
            return group.Id;
        }
    }

    /// <summary>A NetBird client logs in with a setup key from a public address: the peer it becomes.</summary>
    public Peer EnrollPeer(string setupKey, string connectionIp, string name = "peer")
    {
        lock (gate)
        {
            var key = setupKeys.Values.SingleOrDefault(k => k.Key == setupKey)
                      ?? throw new InvalidOperationException("invalid setup key");
            if (key.Expires < DateTime.UtcNow || (key.UsageLimit > 0 && key.UsedTimes >= key.UsageLimit))
            {
                throw new InvalidOperationException("setup key is no longer valid");
            }

            key.UsedTimes++;
            var peer = new Peer(NewId(), name, $"100.64.{nextPeerAddress / 256}.{nextPeerAddress++ % 256}", connectionIp,
                key.Ephemeral, DateTime.UtcNow);
            peer.Groups.Add(AllGroupId);
            peer.Groups.AddRange(key.AutoGroups.Where(groups.ContainsKey));
            peers[peer.Id] = peer;
            return peer;
        }
    }

    public Group? FindGroup(string id) { lock (gate) return groups.GetValueOrDefault(id); }
    public SetupKey? FindSetupKey(string id) { lock (gate) return setupKeys.GetValueOrDefault(id); }
    public Policy? FindPolicy(string id) { lock (gate) return policies.GetValueOrDefault(id); }

    private void Map(WebApplication web)
    {
        web.Use(async (context, next) =>
        {
            if (context.Request.Headers.Authorization.ToString() != $"Token {token}")
            {
                await Error(401, "token invalid").ExecuteAsync(context);
                return;
            }

            await next(context);
        });

        var api = web.MapGroup("/api");

        api.MapGet("/groups", () => Locked(() => Results.Ok(groups.Values.Select(GroupJson))));
        api.MapGet("/groups/{id}", (string id) => Locked(() =>
            groups.TryGetValue(id, out var group) ? Results.Ok(GroupJson(group)) : Error(404, "group not found")));
        api.MapPost("/groups", (GroupRequest request) => Locked(() =>
        {
            if (string.IsNullOrWhiteSpace(request.Name))
                return Error(422, "group name shouldn't be empty");
            if (groups.Values.Any(g => g.Name == request.Name))
                return Error(422, $"group with name {request.Name} already exists");
            var unknownPeer = request.Peers?.FirstOrDefault(p => !peers.ContainsKey(p));
            if (unknownPeer != null)
                return Error(422, $"peer {unknownPeer} not found");
            var group = new Group(NewId(), request.Name);
            groups[group.Id] = group;
            foreach (var peerId in request.Peers ?? [])
                peers[peerId].Groups.Add(group.Id);
            return Results.Ok(GroupJson(group));
        }));
        api.MapDelete("/groups/{id}", (string id) => Locked(() =>
        {
            if (!groups.ContainsKey(id))
                return Error(404, "group not found");
            if (id == AllGroupId)
                return Error(422, "deleting group ALL is not allowed");
            var key = setupKeys.Values.FirstOrDefault(k => k.AutoGroups.Contains(id));
            if (key != null)
                return Error(412, $"group has been linked to setup key: {key.Name}");
            var policy = policies.Values.FirstOrDefault(p => p.Rules.Any(r => r.Sources.Contains(id) || r.Destinations.Contains(id)));
            if (policy != null)
                return Error(412, $"group has been linked to policy: {policy.Name}");
            groups.Remove(id);
            foreach (var peer in peers.Values)
                peer.Groups.Remove(id);
            return Results.Ok(new { });
        }));

        api.MapPost("/setup-keys", (SetupKeyRequest request) => Locked(() =>
        {
            if (string.IsNullOrWhiteSpace(request.Name))
                return Error(422, "setup key name shouldn't be empty");
            if (request.Type is not ("reusable" or "one-off"))
                return Error(422, $"invalid setup key type: {request.Type}");
            if (request.ExpiresIn < 0 || request.UsageLimit < 0)
                return Error(422, "expires_in and usage_limit can't be negative");
            var unknownGroup = request.AutoGroups?.FirstOrDefault(g => !groups.ContainsKey(g));
            if (unknownGroup != null)
                return Error(422, $"group {unknownGroup} not found");
            var key = new SetupKey(NewId(), Guid.NewGuid().ToString().ToUpperInvariant(), request.Name, request.Type,
                request.ExpiresIn == 0 ? null : DateTime.UtcNow.AddSeconds(request.ExpiresIn), request.AutoGroups ?? [],
                request.Type == "one-off" ? 1 : request.UsageLimit, request.Ephemeral);
            setupKeys[key.Id] = key;
            return Results.Ok(SetupKeyJson(key, key.Key));
        }));
        api.MapGet("/setup-keys/{id}", (string id) => Locked(() =>
            setupKeys.TryGetValue(id, out var key) ? Results.Ok(SetupKeyJson(key, key.Key[..5] + "****")) : Error(404, "setup key not found")));
        api.MapDelete("/setup-keys/{id}", (string id) => Locked(() =>
            setupKeys.Remove(id) ? Results.Ok(new { }) : Error(404, "setup key not found")));

        api.MapPost("/policies", (PolicyRequest request) => Locked(() =>
        {
            if (string.IsNullOrWhiteSpace(request.Name))
                return Error(422, "policy name shouldn't be empty");
            if (request.Rules is not { Length: > 0 })
                return Error(422, "policy should have at least one rule");
            var rules = new List<Rule>();
            foreach (var rule in request.Rules)
            {
                if (rule.Action is not ("accept" or "drop"))
                    return Error(422, $"unknown action type: {rule.Action}");
                if (rule.Protocol is not ("all" or "tcp" or "udp" or "icmp"))
                    return Error(422, $"unknown protocol type: {rule.Protocol}");
                if (rule.Protocol is "all" or "icmp" && !rule.Bidirectional)
                    return Error(422, "for ALL or ICMP protocol type flow can be only bi-directional");
                var unknownGroup = (rule.Sources ?? []).Concat(rule.Destinations ?? []).FirstOrDefault(g => !groups.ContainsKey(g));
                if (unknownGroup != null)
                    return Error(422, $"group {unknownGroup} not found");
                rules.Add(new Rule(rule.Name ?? string.Empty, rule.Enabled, rule.Action, rule.Protocol, rule.Bidirectional,
                    rule.Sources ?? [], rule.Destinations ?? []));
            }

            var policy = new Policy(NewId(), request.Name, request.Enabled, [.. rules]);
            policies[policy.Id] = policy;
            return Results.Ok(PolicyJson(policy));
        }));
        api.MapGet("/policies/{id}", (string id) => Locked(() =>
            policies.TryGetValue(id, out var policy) ? Results.Ok(PolicyJson(policy)) : Error(404, "policy not found")));
        api.MapDelete("/policies/{id}", (string id) => Locked(() =>
            policies.Remove(id) ? Results.Ok(new { }) : Error(404, "policy not found")));

        api.MapGet("/peers", () => Locked(() => Results.Ok(peers.Values.Select(PeerJson))));
        api.MapGet("/peers/{id}", (string id) => Locked(() =>
            peers.TryGetValue(id, out var peer) ? Results.Ok(PeerJson(peer)) : Error(404, "peer not found")));
        api.MapDelete("/peers/{id}", (string id) => Locked(() =>
            peers.Remove(id) ? Results.Ok(new { }) : Error(404, "peer not found")));
    }

    private IResult Locked(Func<IResult> answer)
    {
        lock (gate) return answer();
    }

    private object GroupRef(string id) => new { id, name = groups[id].Name, peers_count = peers.Values.Count(p => p.Groups.Contains(id)) };

    private object GroupJson(Group group) => new
    {
        id = group.Id,
        name = group.Name,
        peers_count = peers.Values.Count(p => p.Groups.Contains(group.Id)),
        peers = peers.Values.Where(p => p.Groups.Contains(group.Id)).Select(p => new { id = p.Id, name = p.Name }),
        issued = "api"
    };

    /// <summary>
    /// valid here looks only at the expiry, and revoked is always false because this stub has no
    /// update endpoint; NetBird also marks a key invalid once it is revoked or its usage limit is
    /// reached, so a used-up one-off key shows valid here though EnrollPeer rejects it.
    /// </summary>
    private static object SetupKeyJson(SetupKey key, string shownKey) => new
    {
        id = key.Id,
        key = shownKey,
        name = key.Name,
        type = key.Type,
        expires = key.Expires,
        valid = key.Expires is null || key.Expires > DateTime.UtcNow,
        revoked = false,
        used_times = key.UsedTimes,
        auto_groups = key.AutoGroups,
        usage_limit = key.UsageLimit,
        ephemeral = key.Ephemeral
    };

    private object PolicyJson(Policy policy) => new
    {
        id = policy.Id,
        name = policy.Name,
        enabled = policy.Enabled,
        rules = policy.Rules.Select(r => new
        {
            name = r.Name,
            enabled = r.Enabled,
            action = r.Action,
            protocol = r.Protocol,
            bidirectional = r.Bidirectional,
            sources = r.Sources.Where(groups.ContainsKey).Select(GroupRef),
            destinations = r.Destinations.Where(groups.ContainsKey).Select(GroupRef)
        })
    };

    /// <summary>
    /// Only these fields are given; NetBird's peer objects also carry fields such as os, version
    /// and dns_label, which this stub leaves out.
    /// </summary>
    private object PeerJson(Peer peer) => new
    {
        id = peer.Id,
        name = peer.Name,
        ip = peer.Ip,
        connection_ip = peer.ConnectionIp,
        connected = peer.Connected,
        last_seen = peer.LastSeen.ToString("O"),
        ephemeral = peer.Ephemeral,
        groups = peer.Groups.Select(GroupRef)
    };

    private static IResult Error(int code, string message) => Results.Json(new { message, code }, statusCode: code);

    private static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(10)).ToLowerInvariant();
}
