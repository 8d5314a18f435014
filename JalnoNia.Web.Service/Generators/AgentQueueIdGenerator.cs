/*
 * Builds 21-character random agent queue ids from a 64-symbol URL-safe alphabet, drawing on the
 * process-wide shared Random.
 */
using NanoidDotNet;

namespace JalnoNia.Web.Service.Generators;

internal class AgentQueueIdGenerator
{
    private static Random random = Random.Shared;

    public static string GenerateRandomQueueId()
    {
        return Nanoid.Generate(random,
            "_-0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ",
            21);
    }
}
