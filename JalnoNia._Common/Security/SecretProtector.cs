using System.Security.Cryptography;
using System.Text;

namespace JalnoNia._Common.Security;

/// <summary>
/// Encrypts the secrets handed to an agent (AES-256-CBC, random IV, base64 of IV and cipher text) with the key the
/// agents share, set once at the start from the setting Bus:SecretKey.
/// </summary>
public static class SecretProtector
{
    /// <summary>
    /// Aes accepts 16, 24 or 32 bytes here, and 32 gives AES-256. Any other length makes Encrypt
    /// throw.
    /// </summary>
    public static byte[] Key { get; set; } = [];

    public static string Encrypt(string? secret)
    {
        // A null secret gives an empty string. An empty secret is still encrypted, into one padded
        // block.
        if (secret == null)
        {
            return string.Empty;
        }

        using var aes = Aes.Create();
        aes.Key = Key;
        aes.GenerateIV();
        // The result is the 16-byte IV followed by the PKCS7-padded cipher text: a 5-byte secret
        // gives 16 + 16 = 32 bytes, or 44 base64 characters.
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(secret), aes.IV);
        return Convert.ToBase64String([.. aes.IV, .. cipher]);
    }
}
