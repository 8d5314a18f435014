/*
 * Makes 8-character random gaming rig passwords from a 64-symbol alphabet, using Nanoid's default
 * random source.
 */
using NanoidDotNet;

namespace JalnoNia.Web.Service.Generators;

public static class GamingRigPasswordGenerator
{
    public static string GenerateRandomPassword()
    {
        return Nanoid.Generate(
            "_-0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ",
            8);
    }
}
