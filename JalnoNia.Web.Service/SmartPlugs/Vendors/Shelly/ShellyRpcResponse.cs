/*
 * Turns a raw JSON-RPC answer into a result or an error message: an "error" object wins, otherwise
 * "result" is taken, or null when absent.
 */
using System.Text.Json;

namespace JalnoNia.Web.Service.SmartPlugs.Vendors.Shelly;

/// <summary>One answer to a Shelly JSON-RPC call: its <c>result</c> (as raw JSON) or its <c>error</c> message.</summary>
public sealed record ShellyRpcResponse(JsonElement? Result, string? Error)
{
    public static ShellyRpcResponse Failure(string error) => new(null, error);

    public static ShellyRpcResponse From(JsonElement answer)
    {
        if (answer.TryGetProperty("error", out var error))
        {
            // A missing code shows as "?", so an error with only a message reads "(?): message".
            var code = error.TryGetProperty("code", out var c) ? c.ToString() : "?";
            var message = error.TryGetProperty("message", out var m) ? m.ToString() : string.Empty;
            return Failure("The plug refused the call (" + code + "): " + message);
        }
        return new ShellyRpcResponse(answer.TryGetProperty("result", out var result) ? result : null, null);
    }
}
