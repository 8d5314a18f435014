// Stand-in for SendGrid's mail send API (POST /v3/mail/send, as the SendGrid client calls it): it checks the request
// as SendGrid does (API key, sender, recipients, subject, content), keeps each accepted mail for the test to read and
// answers 202 Accepted; a mail it can't accept gets SendGrid's 400 with the errors.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace JalnoNia.Stubs;

/// <summary>A mail SendGrid accepted: one per recipient.</summary>
public record SendGridMail(string From, string? FromName, string To, string Subject, string? Text, string? Html);

public sealed class SendGridStandIn : IAsyncDisposable
{
    private readonly WebApplication app;
    private readonly List<SendGridMail> mails = [];

    private SendGridStandIn(WebApplication app) => this.app = app;

    /// <summary>Address of the API (for SendGridClientOptions.Host).</summary>
    public string Url => app.Urls.First();

    /// <summary>The mails accepted so far.</summary>
    public IReadOnlyList<SendGridMail> Mails
    {
        get { lock (mails) return mails.ToList(); }
    }

    /// <summary>Starts the stand-in on a free port of 127.0.0.1.</summary>
    public static async Task<SendGridStandIn> StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        var standIn = new SendGridStandIn(builder.Build());
        standIn.app.MapPost("/v3/mail/send", standIn.Send);
        await standIn.app.StartAsync();
        return standIn;
    }

    public ValueTask DisposeAsync() => app.DisposeAsync();

    private async Task Send(HttpContext context)
    {
        var authorization = context.Request.Headers.Authorization.ToString();
        // Any non-empty Bearer value passes here; SendGrid answers 401 to a key it does not know.
        if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal) || authorization.Length == "Bearer ".Length)
        {
            await Errors(context, 401, ("authorization", "The provided authorization grant is invalid, expired, or revoked"));
            return;
        }

        JsonObject? message;
        try
        {
            message = await System.Text.Json.JsonSerializer.DeserializeAsync<JsonObject>(context.Request.Body);
        }
        catch (System.Text.Json.JsonException)
        {
            message = null;
        }

        if (message == null)
        {
            await Errors(context, 400, (null, "Bad Request"));
            return;
        }

        var errors = new List<(string?, string)>();
        var from = (string?)message["from"]?["email"];
        if (string.IsNullOrEmpty(from)) errors.Add(("from.email", "The from object must be provided for every email send."));
        var personalizations = (message["personalizations"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        if (personalizations.Count == 0) errors.Add(("personalizations", "The personalizations field is required and must have at least one personalization."));
        var content = (message["content"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        if (content.Count == 0 || content.Any(c => string.IsNullOrEmpty((string?)c["value"])))
            errors.Add(("content", "Unless a valid template_id is provided, the content parameter is required."));

        var accepted = new List<SendGridMail>();
        foreach (var personalization in personalizations)
        {
            var subject = (string?)personalization["subject"] ?? (string?)message["subject"];
            if (string.IsNullOrEmpty(subject)) errors.Add(("subject", "The subject is required."));
            // Only the to addresses of a personalization are read and recorded; cc and bcc, which
            // SendGrid also delivers to, are ignored.
            var to = (personalization["to"] as JsonArray)?.Select(t => (string?)t?["email"]).ToList() ?? [];
            if (to.Count == 0 || to.Any(t => string.IsNullOrEmpty(t) || !t.Contains('@')))
                errors.Add(("personalizations.to", "Each personalization needs valid recipient email addresses."));
            accepted.AddRange(to.Select(t => new SendGridMail(from ?? "", (string?)message["from"]?["name"], t ?? "", subject ?? "",
                (string?)content.FirstOrDefault(c => (string?)c["type"] == "text/plain")?["value"],
                (string?)content.FirstOrDefault(c => (string?)c["type"] == "text/html")?["value"])));
        }

        if (errors.Count > 0)
        {
            await Errors(context, 400, errors.ToArray());
            return;
        }

        lock (mails) mails.AddRange(accepted);
        context.Response.StatusCode = 202;
        context.Response.Headers["X-Message-Id"] = RandomNumberGenerator.GetHexString(22, true);
    }

    private static Task Errors(HttpContext context, int status, params (string? Field, string Message)[] errors)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        return context.Response.WriteAsync(new JsonObject
        {
            ["errors"] = new JsonArray(errors.Select(e => (JsonNode)new JsonObject
                { ["message"] = e.Message, ["field"] = e.Field, ["help"] = null }).ToArray())
        }.ToJsonString());
    }
}
