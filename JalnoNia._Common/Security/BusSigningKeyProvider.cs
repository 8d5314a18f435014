using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;

namespace JalnoNia._Common.Security;

/// <summary>The RSA key that signs the agents' bus tokens, read as PEM from the setting Bus:SigningKey.</summary>
public class BusSigningKeyProvider(IConfiguration configuration)
{
    /// <summary>
    /// The PEM is read and parsed on the first GetRsa call, not at construction. A missing or bad
    /// key throws there, and Lazy caches that exception for later calls.
    /// </summary>
    private readonly Lazy<RSA> rsa = new(() =>
    {
        var key = RSA.Create();
        key.ImportFromPem(configuration["Bus:SigningKey"]);
        return key;
    });

    /// <summary>
    /// Every call returns the same RSA instance.
    /// </summary>
    public RSA GetRsa() => rsa.Value;
}
