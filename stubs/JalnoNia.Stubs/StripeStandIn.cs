// Stand-in for Stripe's API: customers and payment intents (create, search), as Stripe.net calls them (form-encoded
// requests, Stripe's search query language, Stripe's JSON objects). It keeps what it is sent in memory. A payment intent
// stays unpaid (requires_payment_method): only Pay, called by a test itself, marks one succeeded and gives the
// payment_intent.succeeded event that Stripe would post to the webhook, for the test to post to the confirm job.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Stubs;

public sealed class StripeStandIn : IAsyncDisposable
{
    private readonly WebApplication app;
    private readonly object gate = new();
    private readonly Dictionary<string, List<JsonObject>> objects = new() { ["customers"] = [], ["payment_intents"] = [] };
    private string apiVersion = "2025-01-27.acacia";

    private StripeStandIn(WebApplication app) => this.app = app;

    /// <summary>Address of the API (for Stripe.net's api base).</summary>
    public string Url => app.Urls.First();

    /// <summary>Starts the stand-in on a free port of 127.0.0.1.</summary>
    public static async Task<StripeStandIn> StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        var standIn = new StripeStandIn(builder.Build());
        foreach (var (path, kind) in new[] { ("customers", "customer"), ("payment_intents", "payment_intent") })
        {
            standIn.app.MapPost($"/v1/{path}", context => standIn.Answer(context, async () => standIn.Create(path, kind, await context.Request.ReadFormAsync())));
            standIn.app.MapGet($"/v1/{path}/search", context => standIn.Answer(context, () => Task.FromResult(standIn.Search(path, context.Request.Query))));
        }
        await standIn.app.StartAsync();
        return standIn;
    }

    /// <summary>The payment intents as they are now.</summary>
    public IReadOnlyList<JsonObject> PaymentIntents
    {
        get { lock (gate) return objects["payment_intents"].Select(o => o.DeepClone().AsObject()).ToList(); }
    }

    /// <summary>
    /// The payer pays the intent: it is marked succeeded, and the payment_intent.succeeded event Stripe would post to
    /// the webhook is returned (JSON).
    /// </summary>
    public string Pay(string paymentIntentId)
    {
        lock (gate)
        {
            var intent = objects["payment_intents"].SingleOrDefault(o => (string?)o["id"] == paymentIntentId)
                ?? throw new InvalidOperationException($"No such payment_intent: '{paymentIntentId}'");
            if ((string?)intent["status"] is "succeeded" or "canceled")
            {
                throw new InvalidOperationException($"The payment intent is already {intent["status"]}.");
            }

            intent["status"] = "succeeded";
            intent["amount_received"] = (long)intent["amount"]!;
            return new JsonObject
            {
                ["id"] = NewId("evt"),
                ["object"] = "event",
                ["api_version"] = apiVersion,
                ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["livemode"] = false,
                ["pending_webhooks"] = 1,
                ["type"] = "payment_intent.succeeded",
                ["data"] = new JsonObject { ["object"] = intent.DeepClone() },
            }.ToJsonString();
        }
    }

    public ValueTask DisposeAsync() => app.DisposeAsync();

    private async Task Answer(HttpContext context, Func<Task<JsonObject>> work)
    {
        var authorization = context.Request.Headers.Authorization.ToString();
        // Any non-empty Bearer key is accepted here; Stripe rejects an unknown key with 401.
        if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal) || authorization.Length == "Bearer ".Length)
        {
            await Error(context, 401, "You did not provide an API key.");
            return;
        }

        if (context.Request.Headers.TryGetValue("Stripe-Version", out var version))
        {
            apiVersion = version.ToString();
        }

        try
        {
            var result = await work();
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(result.ToJsonString());
        }
        catch (BadRequest error)
        {
            await Error(context, 400, error.Message, error.Param);
        }
    }

    private static Task Error(HttpContext context, int status, string message, string? param = null)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        return context.Response.WriteAsync(new JsonObject
        {
            ["error"] = new JsonObject { ["type"] = "invalid_request_error", ["message"] = message, ["param"] = param }
        }.ToJsonString());
    }

    private JsonObject Create(string path, string kind, IFormCollection form)
    {
        var created = new JsonObject { ["id"] = NewId(kind == "customer" ? "cus" : "pi"), ["object"] = kind };
        created["metadata"] = new JsonObject();
        // Every form field is taken in, known or not, while Stripe answers 400 to an unknown
        // parameter. An indexed list such as payment_method_types[0]=card becomes the object
        // {"0":"card"} here, where Stripe returns an array.
        foreach (var (key, value) in form)
        {
            // Stripe's form encoding: metadata[gamerId]=..., automatic_payment_methods[enabled]=true
            var names = key.Replace("]", "").Split('[');
            var target = created;
            foreach (var name in names[..^1])
            {
                target = (target[name] as JsonObject) ?? (JsonObject)(target[name] = new JsonObject());
            }

            target[names[^1]] = value.ToString() is "true" or "false" && names.Length > 1 && names[0] != "metadata"
                ? bool.Parse(value.ToString())
                : value.ToString();
        }

        if (kind == "payment_intent")
        {
            // Any amount of 1 or more is taken; Stripe also rejects amounts below the minimum
            // charge for the currency.
            if (!long.TryParse((string?)created["amount"], out var amount) || amount < 1)
            {
                throw new BadRequest("Missing required param: amount.", "amount");
            }

            if (string.IsNullOrEmpty((string?)created["currency"]))
            {
                throw new BadRequest("Missing required param: currency.", "currency");
            }

            created["amount"] = amount;
            created["amount_received"] = 0;
            created["currency"] = ((string)created["currency"]!).ToLowerInvariant();
            created["status"] = "requires_payment_method";
            created["client_secret"] = $"{created["id"]}_secret_{NewId("")[1..]}";
            created["livemode"] = false;
        }

        created["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        lock (gate)
        {
            objects[path].Add(created);
            return created.DeepClone().AsObject();
        }
    }

    private JsonObject Search(string path, IQueryCollection query)
    {
        var matches = Query.Parse(query["query"].ToString());
        var limit = int.TryParse(query["limit"], out var l) ? Math.Clamp(l, 1, 100) : 10;
        lock (gate)
        {
            // New objects are searchable at once here, while Stripe's search index can lag behind
            // new writes.
            var found = objects[path].AsEnumerable().Reverse().Where(matches).ToList();
            // next_page is always null and no page parameter is read, so results past limit can't
            // be reached; Stripe gives a cursor in next_page when has_more is true.
            return new JsonObject
            {
                ["object"] = "search_result",
                ["url"] = $"/v1/{path}/search",
                ["has_more"] = found.Count > limit,
                ["next_page"] = null,
                ["data"] = new JsonArray(found.Take(limit).Select(o => (JsonNode)o.DeepClone()).ToArray()),
            };
        }
    }

    private static string NewId(string prefix) =>
        prefix + "_" + RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 24);

    private sealed class BadRequest(string message, string? param = null) : Exception(message)
    {
        public string? Param { get; } = param;
    }

    /// <summary>Stripe's search query language: clauses field:'value' (negated with -), metadata['key']:'value', joined by AND or OR.</summary>
    private static class Query
    {
        /// <summary>
        /// Only the ':' match is understood; Stripe's query language also has comparisons such as
        /// amount&gt;1000, which fail to parse here and give 400.
        /// </summary>
        private static readonly Regex Clause = new(
            @"\G\s*(?<not>-)?(?<field>\w+)(\[(?<q>['""])(?<key>.*?)\k<q>\])?:(?:(?<vq>['""])(?<value>(?:\\.|(?!\k<vq>).)*)\k<vq>|(?<value>[^\s]+))\s*(?<join>AND|OR)?",
            RegexOptions.ExplicitCapture);

        public static Func<JsonObject, bool> Parse(string query)
        {
            var clauses = new List<Func<JsonObject, bool>>();
            var joins = new HashSet<string>();
            var position = 0;
            query = query.Trim();
            while (position < query.Length)
            {
                var match = Clause.Match(query, position);
                if (!match.Success || match.Length == 0)
                {
                    throw new BadRequest($"Invalid search query at position {position}: {query}", "query");
                }

                clauses.Add(Matches(match.Groups["field"].Value, match.Groups["key"].Success ? match.Groups["key"].Value : null,
                    Regex.Replace(match.Groups["value"].Value, @"\\(.)", "$1"), match.Groups["not"].Success));
                if (match.Groups["join"].Success)
                {
                    joins.Add(match.Groups["join"].Value);
                }

                position = match.Index + match.Length;
            }

            if (clauses.Count == 0 || joins.Count > 1)
            {
                throw new BadRequest("A search query needs clauses joined by either AND or OR.", "query");
            }

            return joins.Contains("OR") ? o => clauses.Any(c => c(o)) : o => clauses.All(c => c(o));
        }

        private static Func<JsonObject, bool> Matches(string field, string? key, string value, bool not) => o =>
        {
            var node = key == null ? o[field] : (o[field] as JsonObject)?[key];
            var equal = node is JsonValue v && (
                decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var number) && v.TryGetValue<long>(out var actual)
                    ? actual == number
                    : string.Equals(v.ToString(), value, StringComparison.OrdinalIgnoreCase));
            return equal != not;
        };
    }
}
