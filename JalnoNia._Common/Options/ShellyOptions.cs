/*
 * Holds an auth key and server, each defaulting to empty rather than null.
 */
namespace JalnoNia._Common.Options
{
    public class ShellyOptions
    {
        public string AuthKey { get; set; } = string.Empty;
        public string Server { get; set; } = string.Empty;
    }
}
