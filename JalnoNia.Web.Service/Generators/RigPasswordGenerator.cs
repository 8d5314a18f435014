/*
 * Makes 8-character rig passwords with RandomNumberGenerator.GetString, drawing each character
 * from a 64-symbol alphabet of letters, digits, underscore and hyphen.
 */
using System.Security.Cryptography;

namespace JalnoNia.Web.Service.Generators;

public static class RigPasswordGenerator
{
    private const string Alphabet = "_-0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";

    private const int PasswordLength = 8;

    public static string GenerateRandomPassword() =>
        RandomNumberGenerator.GetString(Alphabet, PasswordLength);
}
