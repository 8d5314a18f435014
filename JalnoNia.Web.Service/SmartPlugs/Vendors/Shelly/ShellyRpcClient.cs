using JalnoNia.Web.Service.SmartPlugs.Broker;
using JalnoNia.Web.Service.SmartPlugs.Vendors.Shelly;
using Microsoft.Extensions.Logging;
using NanoidDotNet;
using System.Collections.Concurrent;
using System.Text.Json;

namespace JalnoNia.Web.Service.SmartPlugs.Vendors.Shelly;

/// <summary>
/// Sends Shelly JSON-RPC calls over the broker and waits for their answers. Each call names
/// <c>{username}/{replyTag}</c> as its source, so the plug answers on <c>{username}/{replyTag}/rpc</c>; one
/// subscription to all such topics carries every answer, and an answer counts only on the topic of the plug the call
/// was sent to.
/// </summary>
public sealed class ShellyRpcClient : IAsyncDisposable
{
    /// <summary>
    /// A fresh tag per instance keeps this client's answer topics apart from other clients'. The
    /// alphabet is lowercase letters and digits, so the tag never adds a "." or "/" to a topic.
    /// </summary>
    private readonly string replyTag = "torraria-" + Nanoid.Generate("0123456789abcdefghijklmnopqrstuvwxyz", 10);

    /// <summary>Pending calls by JSON-RPC identifier, answered from <see cref="OnAnswerAsync"/>.</summary>
    private readonly ConcurrentDictionary<long, PendingCall> pending = new();
    private readonly SemaphoreSlim subscribeGate = new(1, 1);
    private SmartPlugBrokerConnection broker;
    private ILogger<ShellyRpcClient> logger;
    private IAsyncDisposable? replies;
    private long lastId;

    public ShellyRpcClient(SmartPlugBrokerConnection broker, ILogger<ShellyRpcClient> logger)
    {
        this.broker = broker;
        this.logger = logger;
    }

    /// <summary>
    /// Publishes one JSON-RPC call and waits for its answer, giving up after <paramref name="timeout"/>.
    /// </summary>
    public async Task<ShellyRpcResponse> CallAsync(string username, string method, object? parameters, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        try
        {
            await SubscribeAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return ShellyRpcResponse.Failure("The broker could not be reached: " + exception.Message);
        }

        var id = Interlocked.Increment(ref lastId);
        // Continuations run asynchronously, so completing the call from OnAnswerAsync does not run
        // the caller's code on the broker's delivery path.
        var call = new PendingCall(username, new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously));
        // The call is registered before publishing, so an answer that arrives at once still finds
        // it.
        pending[id] = call;
        try
        {
            var message = new Dictionary<string, object?> { ["id"] = id, ["src"] = username + "/" + replyTag, ["method"] = method };
            if (parameters is not null)
                message["params"] = parameters;

            await broker.PublishAsync(username + ".rpc", JsonSerializer.SerializeToUtf8Bytes(message), timeout, cancellationToken);
            return ShellyRpcResponse.From(await call.Answer.Task.WaitAsync(timeout, cancellationToken));
        }
        catch (TimeoutException)
        {
            return ShellyRpcResponse.Failure($"The plug did not answer {method} within {timeout.TotalSeconds:0} s.");
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return ShellyRpcResponse.Failure("The broker could not be reached: " + exception.Message);
        }
        finally
        {
            // Removing the entry on every exit keeps the dictionary from growing. A late answer
            // then finds nothing and is dropped.
            pending.TryRemove(id, out _);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (replies is not null)
            await replies.DisposeAsync();
        subscribeGate.Dispose();
    }

    /// <summary>
    /// Subscribes on first use, waiting until the broker has accepted the subscription: a call announces its answer
    /// topic as soon as it is sent, and an answer published before the queue is bound is dropped.
    /// </summary>
    private async Task SubscribeAsync(CancellationToken cancellationToken)
    {
        // Once subscribed, this skips the gate.
        if (replies is not null)
            return;

        await subscribeGate.WaitAsync(cancellationToken);
        try
        {
            // ??= repeats the check under the gate, so concurrent first calls subscribe only once.
            replies ??= await broker.SubscribeAsync("*." + replyTag + ".rpc", OnAnswerAsync, cancellationToken);
        }
        finally
        {
            subscribeGate.Release();
        }
    }

    private Task OnAnswerAsync(string routingKey, ReadOnlyMemory<byte> body)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(body);
        }
        catch (JsonException exception)
        {
            logger.LogWarning(exception, "An unreadable answer arrived on {RoutingKey}; ignored.", routingKey);
            return Task.CompletedTask;
        }

        using (document)
        {
            if (!document.RootElement.TryGetProperty("id", out var id) || !id.TryGetInt64(out var callId)
                || !pending.TryGetValue(callId, out var call))
                return Task.CompletedTask;

            // Identifiers are sequential and shared by all plugs, so another plug's answer could
            // carry a matching id. The topic must also belong to the plug that was called.
            if (routingKey != call.Username + "." + replyTag + ".rpc")
            {
                logger.LogWarning("An answer to call {Id} for {Username} arrived on {RoutingKey}, outside that plug's prefix; ignored.",
                    callId, call.Username, routingKey);
                return Task.CompletedTask;
            }

            // The element is cloned because the document, and every element read from it, is
            // disposed when this block ends.
            call.Answer.TrySetResult(document.RootElement.Clone());
            return Task.CompletedTask;
        }
    }

    private sealed record PendingCall(string Username, TaskCompletionSource<JsonElement> Answer);
}
